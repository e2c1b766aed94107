// Stand-in for the WebView2 browser control (Microsoft.Web.WebView2.*), whose runtime cannot start
// under Mono: a plain control that "navigates" by recording and showing the address it is given.
// There is no page, so scripts return JSON null, and no download ever starts.
using System;
using System.Drawing;
using System.Threading.Tasks;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;

namespace Microsoft.Web.WebView2.WinForms
{
    public class WebView2 : Control
    {
        public Color DefaultBackgroundColor { get => BackColor; set => BackColor = value; }
        public CoreWebView2 CoreWebView2 { get; private set; }
        public Uri Source => CoreWebView2?.Source == null ? null : new Uri(CoreWebView2.Source);

        public Task EnsureCoreWebView2Async(CoreWebView2Environment environment)
        {
            if (CoreWebView2 == null) { CoreWebView2 = new CoreWebView2(this); }
            return Task.CompletedTask;
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            base.OnPaint(e);
            TextRenderer.DrawText(e.Graphics, CoreWebView2?.Source ?? "", Font, ClientRectangle, ForeColor, TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter);
        }
    }
}

namespace Microsoft.Web.WebView2.Core
{
    public class CoreWebView2Environment
    {
        public string UserDataFolder { get; private set; }
        public static Task<CoreWebView2Environment> CreateAsync(string browserExecutableFolder, string userDataFolder, object options)
            => Task.FromResult(new CoreWebView2Environment { UserDataFolder = userDataFolder });
    }

    public class CoreWebView2Settings
    {
        public bool AreDefaultContextMenusEnabled { get; set; } = true;
        public bool IsStatusBarEnabled { get; set; } = true;
        public bool AreDevToolsEnabled { get; set; } = true;
        public string UserAgent { get; set; }
    }

    public class CoreWebView2CookieManager
    {
        public void DeleteAllCookies() { }
    }

    public class CoreWebView2
    {
        private readonly Control owner;
        internal CoreWebView2(Control owner) { this.owner = owner; }
        public CoreWebView2Settings Settings { get; } = new CoreWebView2Settings();
        public CoreWebView2CookieManager CookieManager { get; } = new CoreWebView2CookieManager();
        public string Source { get; private set; }
        public event EventHandler<CoreWebView2DownloadStartingEventArgs> DownloadStarting;
        public event EventHandler<CoreWebView2NewWindowRequestedEventArgs> NewWindowRequested;
        public event EventHandler<CoreWebView2NavigationCompletedEventArgs> NavigationCompleted;
        public event EventHandler<CoreWebView2WebResourceResponseReceivedEventArgs> WebResourceResponseReceived;

        /// <summary>Records the address, repaints and reports the navigation as completed.</summary>
        public void Navigate(string uri)
        {
            Source = uri;
            owner.Invalidate();
            NavigationCompleted?.Invoke(this, new CoreWebView2NavigationCompletedEventArgs(true));
        }

        public void Reload() => Navigate(Source);

        public Task<string> ExecuteScriptAsync(string script) => Task.FromResult("null");
    }

    public class CoreWebView2EnvironmentOptions
    {
        public CoreWebView2EnvironmentOptions(string additionalBrowserArguments) { AdditionalBrowserArguments = additionalBrowserArguments; }
        public string AdditionalBrowserArguments { get; }
    }

    public enum CoreWebView2DownloadState { InProgress, Interrupted, Completed }

    public class CoreWebView2DownloadOperation
    {
        public CoreWebView2DownloadState State { get; internal set; }
        public string ResultFilePath { get; internal set; }
        public event EventHandler<object> StateChanged;
    }

    public class CoreWebView2DownloadStartingEventArgs : EventArgs
    {
        public CoreWebView2DownloadOperation DownloadOperation { get; } = new CoreWebView2DownloadOperation();
        public string ResultFilePath { get; set; }
        public bool Handled { get; set; }
        public bool Cancel { get; set; }
    }

    public class CoreWebView2NewWindowRequestedEventArgs : EventArgs
    {
        public string Uri { get; set; }
        public bool Handled { get; set; }
    }

    public class CoreWebView2NavigationCompletedEventArgs : EventArgs
    {
        public CoreWebView2NavigationCompletedEventArgs(bool success) { IsSuccess = success; }
        public bool IsSuccess { get; }
    }

    public class CoreWebView2WebResourceRequest
    {
        public string Uri { get; set; }
    }

    public class CoreWebView2WebResourceResponseReceivedEventArgs : EventArgs
    {
        public CoreWebView2WebResourceRequest Request { get; set; }
    }
}
