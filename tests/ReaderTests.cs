using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Security.Cryptography;
using System.Windows.Forms;
using Xunit;

namespace AcademyOffline.Tests {
    public class ReaderTests : IDisposable {
        private readonly string data = Path.Combine(Path.GetTempPath(), "ago-" + Guid.NewGuid().ToString("N"));

        static ReaderTests() {
            // As Main does: the WebView2 assemblies are served from the exe's resources.
            AppDomain.CurrentDomain.AssemblyResolve += (ResolveEventHandler)Delegate.CreateDelegate(typeof(ResolveEventHandler), typeof(Program).GetMethod("Resolve", BindingFlags.NonPublic | BindingFlags.Static));
        }

        public void Dispose() { Directory.Delete(data, true); }

        private string Prepare() {
            // Invokes the private PreparePayload with the data folder and returns the payload
            // folder path it reports.
            return (string)typeof(Program).GetMethod("PreparePayload", BindingFlags.NonPublic | BindingFlags.Static).Invoke(null, new object[] { data });
        }

        private int SelfTest(string dataDir, string result) {
            // The child reads its data folder from AGO_DATA_DIR and writes its JSON report to the
            // path given after --self-test; only its exit code comes back.
            ProcessStartInfo start = new ProcessStartInfo("mono", "\"" + Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "AcademyOffline.exe") + "\" --self-test \"" + result + "\"") { UseShellExecute = false };
            start.EnvironmentVariables["AGO_DATA_DIR"] = dataDir;
            using (Process p = Process.Start(start)) { p.WaitForExit(); return p.ExitCode; }
        }

        private ReaderForm Show() {
            ReaderForm form = new ReaderForm(Prepare(), Path.Combine(data, "Profile"));
            // DoEvents handles the queued window messages once, so work posted while showing is
            // done before the test reads the controls.
            form.Show(); Application.DoEvents();
            return form;
        }

        // Posts a message as the page's script would; a box that opens meanwhile is answered by answer.
        private static string Post(Form form, object core, string json, Func<Form, IButtonControl> answer) {
            string seen = null;
            using (Timer timer = new Timer { Interval = 100 }) {
                timer.Tick += delegate {
                    // Any open form other than the reader is taken to be the box this message
                    // opened.
                    Form box = Application.OpenForms.Cast<Form>().FirstOrDefault(f => f != form);
                    if (box == null) return;
                    // The timer stops first so the box is answered once. Clicking the chosen
                    // button closes the box and lets the posted message's handler return.
                    timer.Stop(); seen = box.Text; answer(box).PerformClick();
                };
                timer.Start();
                ((dynamic)core).PostMessageFromPage(json);
            }
            return seen;
        }

        [Fact]
        public void SelfTestReportsTheUnpackedPayloadOrTheError() {
            string result = Path.Combine(data, "result.json");
            // On success the exit code is 0 and the report counts the files in the single unpacked
            // version folder's web directory.
            Assert.Equal(0, SelfTest(data, result));
            string web = Path.Combine(Directory.GetDirectories(Path.Combine(data, "App")).Single(), "web");
            Assert.Equal("{\"payload_ready\":true,\"web_files\":" + Directory.GetFiles(web).Length + ",\"version\":\"0.2.1\"}", File.ReadAllText(result));
            // Passing the result file itself as the data folder makes the run fail, so it exits
            // with 1 and replaces the report with an error object.
            Assert.Equal(1, SelfTest(result, result));
            Assert.StartsWith("{\"error\":", File.ReadAllText(result));
        }

        [Fact]
        public void UnpackingNamesTheFolderByHashAndRewritesOnlyWhatChanged() {
            string hash;
            using (Stream bundle = typeof(Program).Assembly.GetManifestResourceStream("academy-payload.zip"))
            using (SHA256 sha = SHA256.Create()) hash = BitConverter.ToString(sha.ComputeHash(bundle)).Replace("-", "").Substring(0, 20);
            string payload = Prepare();
            Assert.Equal(Path.Combine(data, "App", "0.2.1-" + hash), payload);
            string index = Path.Combine(payload, "web", "index.html"), text = File.ReadAllText(index);
            DateTime written = new DateTime(2001, 1, 1, 0, 0, 0, DateTimeKind.Utc);
            // An unchanged file must keep this old timestamp through a second Prepare, which shows
            // it was not rewritten.
            File.SetLastWriteTimeUtc(index, written);
            Prepare();
            Assert.Equal(written, File.GetLastWriteTimeUtc(index));
            // Changed content must be restored from the bundle on the next Prepare.
            File.WriteAllText(index, "changed");
            Prepare();
            Assert.Equal(text, File.ReadAllText(index));
        }

        [Fact]
        public void ReaderShowsTheLessonAndStaysOnItsHost() {
            using (ReaderForm form = Show()) {
                Control web = form.Controls[0];
                string index = File.ReadAllText(Path.Combine(Prepare(), "web", "index.html"));
                Assert.Equal("Академия Гражданской Обороны СССР", form.Text);
                Assert.Equal(index, web.Text);
                // Both addresses must leave the shown text as it was, because an uncancelled
                // navigation would replace it.
                foreach (string uri in new[] { "https://example.org/index.html", "http://offline.academy.local/" }) {
                    ((dynamic)web).CoreWebView2.Navigate(uri);
                    Assert.Equal(index, web.Text);
                }
            }
        }

        [Fact]
        public void SavePackWritesTheDecodedBytesWhereTheDialogSays() {
            string target = Path.Combine(data, "lesson-1.agopack");
            using (ReaderForm form = Show()) {
                // "AAEC/w==" is Base64 for bytes 0, 1, 2, 255. The dialog's name box starts with
                // the suggested file name, and the test swaps in the full target path.
                string title = Post(form, (object)((dynamic)form.Controls[0]).CoreWebView2, "{\"type\":\"savePack\",\"filename\":\"lesson-1.agopack\",\"data\":\"AAEC/w==\"}", dialog => {
                    ComboBox name = dialog.Controls.OfType<ComboBox>().Single(c => c.Text == "lesson-1.agopack");
                    name.Text = target;
                    return dialog.AcceptButton;
                });
                Assert.Equal("Сохранить блок для передачи", title);
            }
            Assert.Equal(new byte[] { 0, 1, 2, 255 }, File.ReadAllBytes(target));
        }

        [Fact]
        public void SavePackIgnoresBadNamesAndOtherOriginsAndWarnsOnBadData() {
            using (ReaderForm form = Show()) {
                object core = ((dynamic)form.Controls[0]).CoreWebView2;
                // The cancel button is used where the box has one, and otherwise its accept
                // button, as in a message box with only OK.
                Func<Form, IButtonControl> cancel = box => box.CancelButton ?? box.AcceptButton;
                // A null title means no box opened, so a name that climbs out with ../ is dropped
                // silently.
                Assert.Null(Post(form, core, "{\"type\":\"savePack\",\"filename\":\"../x.agopack\",\"data\":\"AAEC\"}", cancel));
                // "%%" is not valid Base64, so a warning box opens instead of a save dialog.
                Assert.Equal("Передача курса", Post(form, core, "{\"type\":\"savePack\",\"filename\":\"x.agopack\",\"data\":\"%%\"}", cancel));
                // A document from another host, as if its navigation had not been cancelled.
                core.GetType().GetField("NavigationStarting", BindingFlags.NonPublic | BindingFlags.Instance).SetValue(core, null);
                ((dynamic)core).Navigate("https://example.org/index.html");
                // The page's Source is now the other host, so the message must be ignored without
                // any box.
                Assert.Null(Post(form, core, "{\"type\":\"savePack\",\"filename\":\"x.agopack\",\"data\":\"AAEC\"}", cancel));
            }
            // None of the three messages may have written a pack anywhere under the data folder.
            Assert.Empty(Directory.GetFiles(data, "*.agopack", SearchOption.AllDirectories));
        }
    }
}
