// Stand-in for the WebView2 control (Microsoft.Web.WebView2.WinForms), a browser renderer that cannot
// run under Mono; the launcher uses the real package when it is built on Windows. It loads the page over
// HTTP and shows its text, runs no JavaScript, and writes each address it loads and each script it is
// given as one line to standard output. The page's side comes from standard input, one line a message.
using System;
using System.Net;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;

namespace Microsoft.Web.WebView2.WinForms {
    public class WebView2 : Control {
        private Uri source;
        private SynchronizationContext interfaceThread;

        public CoreWebView2 CoreWebView2 { get; private set; }

        public double ZoomFactor { get; set; }

        public Uri Source {
            get { return source; }
            set {
                source = value;
                Navigate(value);
            }
        }

        public Task EnsureCoreWebView2Async(object environment) {
            if (CoreWebView2 == null) {
                CoreWebView2 = new CoreWebView2(this);
                interfaceThread = SynchronizationContext.Current;
                Thread reader = new Thread(ReadPageMessages);
                reader.IsBackground = true;
                reader.Start();
            }
            return Task.FromResult(true);
        }

        internal void Display(string text) {
            Text = text;
            Invalidate();
        }

        // Each line read from standard input is raised on the interface thread as the page's message.
        private void ReadPageMessages() {
            string line;
            while ((line = Console.In.ReadLine()) != null) {
                string message = line;
                interfaceThread.Post(delegate { CoreWebView2.RaisePageMessage(message); }, null);
            }
        }

        private async void Navigate(Uri address) {
            bool success = true;
            try {
                using (WebClient client = new WebClient()) {
                    Display(await client.DownloadStringTaskAsync(address));
                }
            } catch (WebException) {
                success = false;
            }
            Console.WriteLine("navigate " + address + " " + (success ? "succeeded" : "failed"));
            CoreWebView2.RaiseNavigationCompleted(success);
        }

        protected override void OnPaint(PaintEventArgs e) {
            base.OnPaint(e);
            TextRenderer.DrawText(e.Graphics, Text, Font, ClientRectangle, ForeColor, TextFormatFlags.WordBreak);
        }
    }
}
