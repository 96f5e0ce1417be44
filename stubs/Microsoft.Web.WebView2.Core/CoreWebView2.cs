// Stand-in for the WebView2 SDK's Core assembly, which needs the Edge runtime and Windows. It has
// only the members that ReaderForm calls. Navigate reads the document from the folder mapped to
// its host and hands its text to the control; nothing is rendered and no script runs, so
// PostMessageFromPage stands for the page's window.chrome.webview.postMessage.
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.CompilerServices;
using System.Text.RegularExpressions;
using System.Threading.Tasks;

[assembly: InternalsVisibleTo("Microsoft.Web.WebView2.WinForms")]

namespace Microsoft.Web.WebView2.Core {
    public enum CoreWebView2HostResourceAccessKind { DenyCors }
    public enum CoreWebView2WebResourceContext { All }

    public class WebView2RuntimeNotFoundException : Exception { }

    public class CoreWebView2EnvironmentOptions {
        public CoreWebView2EnvironmentOptions(string additionalBrowserArguments) { }
    }

    public class CoreWebView2Environment {
        /// <summary>
        /// Returns a fixed string, unlike the SDK, which reports the version of the installed
        /// runtime.
        /// </summary>
        public static string GetAvailableBrowserVersionString() { return "0.0.0.0-stand-in"; }

        /// <summary>
        /// The browser folder and the options are ignored, while the SDK uses them to start its
        /// browser process.
        /// </summary>
        public static Task<CoreWebView2Environment> CreateAsync(string browserExecutableFolder, string userDataFolder, CoreWebView2EnvironmentOptions options) {
            Directory.CreateDirectory(userDataFolder);
            return Task.FromResult(new CoreWebView2Environment());
        }

        public CoreWebView2WebResourceResponse CreateWebResourceResponse(Stream content, int statusCode, string reasonPhrase, string headers) {
            return new CoreWebView2WebResourceResponse { Content = content, StatusCode = statusCode, ReasonPhrase = reasonPhrase, Headers = headers };
        }
    }

    public class CoreWebView2WebResourceResponse {
        public Stream Content { get; set; }
        public int StatusCode { get; set; }
        public string ReasonPhrase { get; set; }
        public string Headers { get; set; }
    }

    public class CoreWebView2WebResourceRequest {
        public string Uri { get; internal set; }
    }

    public class CoreWebView2WebResourceRequestedEventArgs : EventArgs {
        public CoreWebView2WebResourceRequest Request { get; internal set; }
        public CoreWebView2WebResourceResponse Response { get; set; }
    }

    public class CoreWebView2NavigationStartingEventArgs : EventArgs {
        public string Uri { get; internal set; }
        public bool Cancel { get; set; }
    }

    public class CoreWebView2NewWindowRequestedEventArgs : EventArgs {
        public bool Handled { get; set; }
    }

    public class CoreWebView2WebMessageReceivedEventArgs : EventArgs {
        public string Source { get; internal set; }
        public string WebMessageAsJson { get; internal set; }
    }

    public class CoreWebView2Settings {
        public bool AreDevToolsEnabled { get; set; }
        public bool IsStatusBarEnabled { get; set; }
        public bool AreHostObjectsAllowed { get; set; }
        public bool IsPasswordAutosaveEnabled { get; set; }
        public bool IsGeneralAutofillEnabled { get; set; }
    }

    public class CoreWebView2 {
        private readonly Action<string> show;
        private readonly Dictionary<string, string> folders = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        private readonly List<Regex> filters = new List<Regex>();
        private readonly List<string> scripts = new List<string>();

        internal CoreWebView2(Action<string> show) { this.show = show; Settings = new CoreWebView2Settings(); }

        public CoreWebView2Settings Settings { get; private set; }
        public string Source { get; private set; }
        public event EventHandler<CoreWebView2NavigationStartingEventArgs> NavigationStarting;
        public event EventHandler<CoreWebView2NewWindowRequestedEventArgs> NewWindowRequested;
        public event EventHandler<CoreWebView2WebResourceRequestedEventArgs> WebResourceRequested;
        public event EventHandler<CoreWebView2WebMessageReceivedEventArgs> WebMessageReceived;

        public void SetVirtualHostNameToFolderMapping(string hostName, string folderPath, CoreWebView2HostResourceAccessKind accessKind) { folders[hostName] = folderPath; }

        public void AddWebResourceRequestedFilter(string uri, CoreWebView2WebResourceContext resourceContext) {
            filters.Add(new Regex("^" + Regex.Escape(uri).Replace("\\*", ".*") + "$"));
        }

        /// <summary>
        /// Scripts are only stored and never run, unlike the SDK, which runs each one in every new
        /// document.
        /// </summary>
        public Task<string> AddScriptToExecuteOnDocumentCreatedAsync(string javaScript) {
            scripts.Add(javaScript);
            return Task.FromResult(scripts.Count.ToString());
        }

        /// <summary>
        /// The SDK navigates asynchronously, but here NavigationStarting, WebResourceRequested and
        /// the loaded text all happen before the call returns.
        /// </summary>
        public void Navigate(string uri) {
            CoreWebView2NavigationStartingEventArgs starting = new CoreWebView2NavigationStartingEventArgs { Uri = uri };
            if (NavigationStarting != null) NavigationStarting(this, starting);
            if (starting.Cancel) return;
            Stream content = null;
            if (filters.Exists(f => f.IsMatch(uri)) && WebResourceRequested != null) {
                CoreWebView2WebResourceRequestedEventArgs requested = new CoreWebView2WebResourceRequestedEventArgs { Request = new CoreWebView2WebResourceRequest { Uri = uri } };
                WebResourceRequested(this, requested);
                if (requested.Response != null) content = requested.Response.Content;
            }
            Uri parsed = new Uri(uri); string folder;
            if (content == null && folders.TryGetValue(parsed.Host, out folder)) content = File.OpenRead(Path.Combine(folder, System.Uri.UnescapeDataString(parsed.AbsolutePath.TrimStart('/'))));
            Source = uri;
            using (StreamReader reader = new StreamReader(content ?? Stream.Null)) show(reader.ReadToEnd());
        }

        /// <summary>What the shown page's window.chrome.webview.postMessage does with a message.</summary>
        public void PostMessageFromPage(string webMessageAsJson) {
            if (WebMessageReceived != null) WebMessageReceived(this, new CoreWebView2WebMessageReceivedEventArgs { Source = Source, WebMessageAsJson = webMessageAsJson });
        }
    }
}
