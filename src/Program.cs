/*
 * Unpacks an embedded zip of web content into a per-user folder and shows it in a WebView2 window
 * that stays offline. Main picks the data root and registers Resolve so the two WebView2 managed
 * assemblies load from embedded resources. It then calls PreparePayload to extract into a folder
 * named by the payload hash and loads the native loader from there. After that it either writes a
 * self-test report or hands the folder and a Profile directory to ReaderForm through Run.
 * ReaderForm serves the extracted web folder under a virtual https host, refuses navigations and
 * requests outside that host, and answers one page message, savePack, with a save dialog.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;
using System.Collections.Generic;
using System.Text.RegularExpressions;
using System.Web.Script.Serialization;

namespace AcademyOffline {
    internal static class Program {
        [System.Runtime.InteropServices.DllImport("kernel32.dll", SetLastError = true, CharSet = System.Runtime.InteropServices.CharSet.Unicode)]
        private static extern IntPtr LoadLibraryEx(string path, IntPtr file, uint flags);

        [STAThread]
        private static void Main(string[] args) {
            try {
                // Attached before anything touches WebView2 types, because those assemblies are
                // only available as embedded resources.
                AppDomain.CurrentDomain.AssemblyResolve += Resolve;
                // AGO_DATA_DIR overrides the data root; when it is unset or empty, an
                // AGOCivilDefense folder under the user's local application data is used instead.
                string dataRoot = Environment.GetEnvironmentVariable("AGO_DATA_DIR");
                if (String.IsNullOrEmpty(dataRoot)) dataRoot = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "AGOCivilDefense");
                Directory.CreateDirectory(dataRoot);
                string payload = PreparePayload(dataRoot);
                // The loader is loaded by full path from inside the extracted payload. A zero
                // handle means failure and is turned into an exception so the catch below reports
                // it.
                if (LoadLibraryEx(Path.Combine(payload, "WebView2Loader.dll"), IntPtr.Zero, 0x1100) == IntPtr.Zero) throw new Exception("Не удалось загрузить компонент Microsoft WebView2.");
                // Self-test mode needs exactly two arguments, the flag and an output path. It runs
                // after extraction and loader loading, so a written report shows both succeeded,
                // and it never opens a window.
                if (args.Length == 2 && args[0] == "--self-test") {
                    // Counts only files directly inside web, not in subfolders. The version
                    // literal matches the one in PreparePayload's folder name.
                    string result = "{\"payload_ready\":true,\"web_files\":" + Directory.GetFiles(Path.Combine(payload, "web")).Length + ",\"version\":\"0.2.1\"}";
                    File.WriteAllText(args[1], result, System.Text.Encoding.UTF8);
                    return;
                }
                Run(payload, Path.Combine(dataRoot, "Profile"));
            } catch (Exception e) {
                // In self-test mode a failure is written to the output file as JSON holding the
                // serialized exception text, with exit code 1, instead of showing a message box.
                if (args.Length == 2 && args[0] == "--self-test") { File.WriteAllText(args[1], "{\"error\":" + new JavaScriptSerializer().Serialize(e.ToString()) + "}"); Environment.ExitCode = 1; return; }
                MessageBox.Show("Не удалось открыть Академию.\n\n" + e.Message, "Академия Гражданской Обороны СССР", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        /// <summary>
        /// Serves only the two WebView2 assemblies, from manifest resources named after them plus
        /// ".dll". Any other name, or a missing resource, returns null so normal resolution
        /// continues.
        /// </summary>
        private static Assembly Resolve(object sender, ResolveEventArgs args) {
            string name = new AssemblyName(args.Name).Name;
            if (name != "Microsoft.Web.WebView2.Core" && name != "Microsoft.Web.WebView2.WinForms") return null;
            using (Stream s = Assembly.GetExecutingAssembly().GetManifestResourceStream(name + ".dll")) {
                if (s == null) return null;
                using (MemoryStream m = new MemoryStream()) { s.CopyTo(m); return Assembly.Load(m.ToArray()); }
            }
        }

        private static string PreparePayload(string dataRoot) {
            byte[] bytes;
            using (Stream s = Assembly.GetExecutingAssembly().GetManifestResourceStream("academy-payload.zip")) {
                using (MemoryStream m = new MemoryStream()) { s.CopyTo(m); bytes = m.ToArray(); }
            }
            byte[] hash;
            using (System.Security.Cryptography.SHA256 sha = System.Security.Cryptography.SHA256.Create()) hash = sha.ComputeHash(bytes);
            // The folder suffix is the first 20 hex characters of the SHA-256 of the whole zip. A
            // changed payload therefore extracts into a new folder, while an unchanged one reuses
            // the existing folder.
            string version = BitConverter.ToString(hash).Replace("-", "").Substring(0, 20);
            string target = Path.Combine(dataRoot, "App", "0.2.1-" + version);
            Directory.CreateDirectory(target);
            // The trailing separator makes the prefix check reject sibling folders whose names
            // merely begin with the same text.
            string targetPrefix = Path.GetFullPath(target) + Path.DirectorySeparatorChar;
            using (MemoryStream m = new MemoryStream(bytes))
            using (ZipArchive zip = new ZipArchive(m, ZipArchiveMode.Read)) {
                foreach (ZipArchiveEntry entry in zip.Entries) {
                    // Entry names are resolved to full paths, so an entry that escapes the target,
                    // such as "../x", fails the check below and aborts extraction.
                    string path = Path.GetFullPath(Path.Combine(target, entry.FullName.Replace('/', Path.DirectorySeparatorChar)));
                    if (!path.StartsWith(targetPrefix, StringComparison.OrdinalIgnoreCase)) throw new Exception("Некорректный путь ресурса.");
                    Directory.CreateDirectory(Path.GetDirectoryName(path));
                    byte[] wanted; using (Stream es = entry.Open()) using (MemoryStream tmp = new MemoryStream()) { es.CopyTo(tmp); wanted = tmp.ToArray(); }
                    bool same = false;
                    // An existing file is compared by hash with the entry content. Identical files
                    // are left untouched, so repeat launches rewrite only changed or missing
                    // files.
                    if (File.Exists(path)) using (System.Security.Cryptography.SHA256 sha = System.Security.Cryptography.SHA256.Create()) same = Convert.ToBase64String(sha.ComputeHash(File.ReadAllBytes(path))) == Convert.ToBase64String(sha.ComputeHash(wanted));
                    if (!same) File.WriteAllBytes(path, wanted);
                }
            }
            return target;
        }

        /// <summary>
        /// Kept out of line so the WebView2-using ReaderForm is reached only after Main has
        /// attached Resolve.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private static void Run(string payload, string profile) {
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            Application.Run(new ReaderForm(payload, profile));
        }
    }

    internal sealed class ReaderForm : Form {
        /// <summary>
        /// The virtual host name the web folder is served under; navigation, request and message
        /// checks all compare against it.
        /// </summary>
        private const string Host = "offline.academy.local";
        private readonly string payload, profile;
        private readonly WebView2 web = new WebView2();

        public ReaderForm(string payloadDirectory, string profileDirectory) {
            payload = payloadDirectory; profile = profileDirectory;
            Text = "Академия Гражданской Обороны СССР";
            Icon = System.Drawing.Icon.ExtractAssociatedIcon(Assembly.GetExecutingAssembly().Location);
            Width = 1300; Height = 900; MinimumSize = new System.Drawing.Size(680, 520); StartPosition = FormStartPosition.CenterScreen;
            web.Dock = DockStyle.Fill; Controls.Add(web);
            // WebView2 setup is deferred to Shown, so the async initialization starts once the
            // window is displayed.
            Shown += Start;
            FormClosed += delegate { web.Dispose(); };
        }

        private async void Start(object sender, EventArgs args) {
            try {
                // Called for its side effect: it throws WebView2RuntimeNotFoundException when no
                // runtime is installed, which the first catch turns into install instructions.
                CoreWebView2Environment.GetAvailableBrowserVersionString();
                CoreWebView2EnvironmentOptions options = new CoreWebView2EnvironmentOptions(
                    "--disable-background-networking --disable-component-update --disable-sync");
                // The Profile directory becomes the browser's user data folder; a null browser
                // folder means the installed runtime is used.
                CoreWebView2Environment env = await CoreWebView2Environment.CreateAsync(null, profile, options);
                await web.EnsureCoreWebView2Async(env);
                web.CoreWebView2.SetVirtualHostNameToFolderMapping(Host, Path.Combine(payload, "web"), CoreWebView2HostResourceAccessKind.DenyCors);
                web.CoreWebView2.Settings.AreDevToolsEnabled = false;
                web.CoreWebView2.Settings.IsStatusBarEnabled = false;
                web.CoreWebView2.Settings.AreHostObjectsAllowed = false;
                web.CoreWebView2.Settings.IsPasswordAutosaveEnabled = false;
                web.CoreWebView2.Settings.IsGeneralAutofillEnabled = false;
                web.CoreWebView2.NavigationStarting += delegate(object source, CoreWebView2NavigationStartingEventArgs e) {
                    Uri uri; if (!Uri.TryCreate(e.Uri, UriKind.Absolute, out uri) || uri.Scheme != "https" || uri.Host != Host) e.Cancel = true;
                };
                // Marked handled without supplying a window, so popups and new-window requests
                // open nothing.
                web.CoreWebView2.NewWindowRequested += delegate(object source, CoreWebView2NewWindowRequestedEventArgs e) { e.Handled = true; };
                // The filter covers every URL and resource context, so the handler below sees all
                // requests.
                web.CoreWebView2.AddWebResourceRequestedFilter("*", CoreWebView2WebResourceContext.All);
                web.CoreWebView2.WebResourceRequested += delegate(object source, CoreWebView2WebResourceRequestedEventArgs e) {
                    // Off-host requests get an empty 403 reply. On-host requests are given no
                    // response here and so fall through to the folder mapping.
                    Uri uri; if (!Uri.TryCreate(e.Request.Uri, UriKind.Absolute, out uri) || uri.Scheme != "https" || uri.Host != Host) e.Response = env.CreateWebResourceResponse(new MemoryStream(new byte[0]), 403, "Offline only", "Content-Type: text/plain");
                };
                web.CoreWebView2.WebMessageReceived += Receive;
                // Registered before navigation, so the flag exists before any page script runs.
                await web.CoreWebView2.AddScriptToExecuteOnDocumentCreatedAsync("window.ACADEMY_NATIVE='windows';");
                web.CoreWebView2.Navigate("https://" + Host + "/index.html");
            } catch (WebView2RuntimeNotFoundException) {
                MessageBox.Show("Для первого запуска нужен Microsoft Edge WebView2.\n\nУстановите MicrosoftEdgeWebView2RuntimeInstallerX64.exe из автономного комплекта, затем снова откройте Академию. Интернет для этого не нужен.", "Компонент первого запуска", MessageBoxButtons.OK, MessageBoxIcon.Information);
                Close();
            } catch (Exception e) {
                MessageBox.Show("Не удалось открыть библиотеку.\n\n" + e.Message, "Академия Гражданской Обороны СССР", MessageBoxButtons.OK, MessageBoxIcon.Error);
                Close();
            }
        }

        /// <summary>
        /// Only a savePack message from a page on Host leads to any action; messages from other
        /// sources are ignored.
        /// </summary>
        private void Receive(object sender, CoreWebView2WebMessageReceivedEventArgs args) {
            try {
                Uri source; if (!Uri.TryCreate(args.Source, UriKind.Absolute, out source) || source.Scheme != "https" || source.Host != Host) return;
                // The JSON limit sits a little above the 45,000,000-character data limit, leaving
                // room for the other fields.
                JavaScriptSerializer serializer = new JavaScriptSerializer() { MaxJsonLength = 46000000 };
                Dictionary<string, object> message = serializer.Deserialize<Dictionary<string, object>>(args.WebMessageAsJson);
                if (!message.ContainsKey("type") || (string)message["type"] != "savePack") return;
                // A missing or non-string field throws here; the catch below shows it as a
                // warning.
                string filename = (string)message["filename"]; string data = (string)message["data"];
                // The filename must be 1 to 150 letters, digits, underscores or hyphens followed
                // by ".agopack": "course_1.agopack" passes, "../a.agopack" does not. Rejected
                // messages are dropped silently. At most 45,000,000 base64 characters decode to at
                // most 33,750,000 bytes.
                if (!Regex.IsMatch(filename, "^[A-Za-z0-9_-]{1,150}\\.agopack$") || data.Length > 45000000) return;
                byte[] bytes = Convert.FromBase64String(data);
                using (SaveFileDialog dialog = new SaveFileDialog()) {
                    dialog.Title = "Сохранить блок для передачи"; dialog.Filter = "Блоки Академии (*.agopack)|*.agopack";
                    dialog.FileName = filename; dialog.AddExtension = true; dialog.DefaultExt = "agopack";
                    // The bytes are written only after the user confirms, to whatever path the
                    // user chooses in the dialog.
                    if (dialog.ShowDialog(this) == DialogResult.OK) File.WriteAllBytes(dialog.FileName, bytes);
                }
            } catch (Exception e) { MessageBox.Show("Не удалось сохранить блок.\n\n" + e.Message, "Передача курса", MessageBoxButtons.OK, MessageBoxIcon.Warning); }
        }
    }
}
