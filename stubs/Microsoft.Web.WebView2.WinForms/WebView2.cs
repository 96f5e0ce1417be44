// Stand-in for the WebView2 SDK's WinForms control, which hosts the Edge runtime on Windows. It
// shows the text of the document that its CoreWebView2 stand-in loads; nothing is rendered.
using System.Threading.Tasks;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;

namespace Microsoft.Web.WebView2.WinForms {
    public class WebView2 : Control {
        private readonly Label document = new Label { Dock = DockStyle.Fill, AutoSize = false };

        public WebView2() { Controls.Add(document); }

        public CoreWebView2 CoreWebView2 { get; private set; }

        public Task EnsureCoreWebView2Async(CoreWebView2Environment environment) {
            if (CoreWebView2 == null) CoreWebView2 = new CoreWebView2(text => document.Text = Text = text);
            return Task.FromResult(0);
        }
    }
}
