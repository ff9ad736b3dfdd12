// Stand-in for the WebView2 WinForms control (Edge runtime not available under Mono): only the members this program uses.
using System;
using System.ComponentModel;
using System.Drawing;
using System.Threading.Tasks;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;

namespace Microsoft.Web.WebView2.WinForms
{
    public class WebView2 : Control, ISupportInitialize
    {
        private Uri _source;

        public bool AllowExternalDrop { get; set; }
        public object CreationProperties { get; set; }
        public Color DefaultBackgroundColor { get; set; }
        public double ZoomFactor { get; set; } = 1D;
        public CoreWebView2 CoreWebView2 { get; private set; }

        public event EventHandler<CoreWebView2NavigationStartingEventArgs> NavigationStarting;
        public event EventHandler<CoreWebView2NavigationCompletedEventArgs> NavigationCompleted;

        /// <summary>Setting it navigates (initializing with a default environment if needed); it reads the last loaded URL.</summary>
        public Uri Source
        {
            get { return _source; }
            set
            {
                if (CoreWebView2 == null) CoreWebView2 = new CoreWebView2(this, new CoreWebView2Environment(null));
                CoreWebView2.Navigate(value.AbsoluteUri);
            }
        }

        public Task EnsureCoreWebView2Async(CoreWebView2Environment environment = null, object controllerOptions = null)
        {
            if (CoreWebView2 == null) CoreWebView2 = new CoreWebView2(this, environment ?? new CoreWebView2Environment(null));
            return Task.CompletedTask;
        }

        public Task<string> ExecuteScriptAsync(string script)
        {
            if (CoreWebView2 == null) throw new InvalidOperationException("CoreWebView2 is not initialized.");
            return CoreWebView2.ExecuteScriptAsync(script);
        }

        public void BeginInit() { }
        public void EndInit() { }

        internal void SetSource(Uri uri) { _source = uri; }

        internal void RaiseNavigationStarting(CoreWebView2NavigationStartingEventArgs e) { OnUiThread(() => NavigationStarting?.Invoke(this, e)); }

        internal void RaiseNavigationCompleted(CoreWebView2NavigationCompletedEventArgs e) { OnUiThread(() => NavigationCompleted?.Invoke(this, e)); }

        // On the control's thread when it has a handle, directly otherwise (tests without a message loop).
        private void OnUiThread(Action action)
        {
            if (IsDisposed) return;
            if (IsHandleCreated && InvokeRequired)
            {
                try { Invoke(action); } catch (ObjectDisposedException) { } catch (InvalidOperationException) { }
            }
            else action();
        }
    }
}
