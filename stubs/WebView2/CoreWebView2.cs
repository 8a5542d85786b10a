// Stand-in for WebView2's core types (Microsoft.Web.WebView2.Core), which cannot run under Mono: only
// the members that the launcher calls. WebView2.cs says what the stand-in does.
using System;
using System.Threading.Tasks;

namespace Microsoft.Web.WebView2.Core {
    public class CoreWebView2 {
        private readonly WinForms.WebView2 view;

        internal CoreWebView2(WinForms.WebView2 owner) {
            view = owner;
            Settings = new CoreWebView2Settings();
        }

        public CoreWebView2Settings Settings { get; private set; }

        public event EventHandler<CoreWebView2NewWindowRequestedEventArgs> NewWindowRequested;
        public event EventHandler<CoreWebView2WebMessageReceivedEventArgs> WebMessageReceived;
        public event EventHandler<CoreWebView2NavigationCompletedEventArgs> NavigationCompleted;

        // No JavaScript runs here: the script is shown and written out, and its result is null.
        public Task<string> ExecuteScriptAsync(string javaScript) {
            Console.WriteLine("script " + javaScript);
            view.Display(view.Text + Environment.NewLine + javaScript);
            return Task.FromResult("null");
        }

        // A line that is an absolute URI asks for a new window; any other line is a web message.
        internal void RaisePageMessage(string line) {
            Uri address;
            if (Uri.TryCreate(line, UriKind.Absolute, out address)) {
                if (NewWindowRequested != null) NewWindowRequested(this, new CoreWebView2NewWindowRequestedEventArgs(line));
            } else if (WebMessageReceived != null) {
                WebMessageReceived(this, new CoreWebView2WebMessageReceivedEventArgs(line));
            }
        }

        internal void RaiseNavigationCompleted(bool success) {
            if (NavigationCompleted != null) NavigationCompleted(this, new CoreWebView2NavigationCompletedEventArgs(success));
        }
    }

    public class CoreWebView2Settings {
        public bool AreDevToolsEnabled { get; set; }
        public bool AreDefaultContextMenusEnabled { get; set; }
        public bool IsZoomControlEnabled { get; set; }
    }

    public class CoreWebView2NewWindowRequestedEventArgs : EventArgs {
        internal CoreWebView2NewWindowRequestedEventArgs(string uri) {
            Uri = uri;
        }

        public string Uri { get; private set; }
        public bool Handled { get; set; }
    }

    public class CoreWebView2WebMessageReceivedEventArgs : EventArgs {
        private readonly string message;

        internal CoreWebView2WebMessageReceivedEventArgs(string line) {
            message = line;
        }

        public string TryGetWebMessageAsString() {
            return message;
        }
    }

    public class CoreWebView2NavigationCompletedEventArgs : EventArgs {
        internal CoreWebView2NavigationCompletedEventArgs(bool success) {
            IsSuccess = success;
        }

        public bool IsSuccess { get; private set; }
    }
}
