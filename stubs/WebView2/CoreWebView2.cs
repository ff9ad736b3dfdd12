// Stand-in for CoreWebView2 (Edge runtime not available under Mono): navigates with plain HTTP, has its control show the
// page's forms as plain controls, and answers the element scripts this program runs.
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Threading;
using System.Threading.Tasks;
using HtmlAgilityPack;

namespace Microsoft.Web.WebView2.Core
{
    public class CoreWebView2
    {
        private const int MaxRedirects = 20;
        private readonly WinForms.WebView2 _owner;
        private HtmlDocument _document = new HtmlDocument();
        private int _navigationId;

        internal CoreWebView2(WinForms.WebView2 owner, CoreWebView2Environment environment)
        {
            _owner = owner;
            Environment = environment;
        }

        public CoreWebView2Environment Environment { get; }
        public CoreWebView2CookieManager CookieManager { get; } = new CoreWebView2CookieManager();
        public string DocumentTitle { get; private set; } = string.Empty;
        public string FaviconUri { get; private set; } = string.Empty;

        public void Navigate(string uri)
        {
            StartNavigation(new Uri(uri), "GET", null, null);
        }

        public void NavigateWithWebResourceRequest(CoreWebView2WebResourceRequest request)
        {
            byte[] body = null;
            if (request.Content != null)
            {
                using (var ms = new MemoryStream()) { request.Content.CopyTo(ms); body = ms.ToArray(); }
            }
            StartNavigation(new Uri(request.Uri), request.Method, body, request.HeaderText);
        }

        /// <summary>Kept only: this stand-in runs no page scripts.</summary>
        public Task<string> AddScriptToExecuteOnDocumentCreatedAsync(string javaScript)
        {
            return Task.FromResult(Guid.NewGuid().ToString());
        }

        public Task<string> ExecuteScriptAsync(string javaScript)
        {
            // The returned task is already complete, and a script that DomScript does not
            // recognize gives "null" without running, where WebView2 runs any JavaScript on the
            // page.
            string result = DomScript.Evaluate(_document, javaScript);
            _owner.FollowElements();
            return Task.FromResult(result);
        }

        // Like the browser, navigation runs in the background; a newer navigation supersedes an older one.
        internal void StartNavigation(Uri uri, string method, byte[] body, string headers)
        {
            int id = Interlocked.Increment(ref _navigationId);
            // RunNavigation, and the events it raises, run on a thread-pool thread, whereas
            // WebView2 raises NavigationStarting and NavigationCompleted on the UI thread.
            Task.Run(() => RunNavigation(id, uri, method, body, headers));
        }

        private void RunNavigation(int id, Uri uri, string method, byte[] body, string headers)
        {
            for (int hop = 0; ; hop++)
            {
                var starting = new CoreWebView2NavigationStartingEventArgs(uri.AbsoluteUri);
                _owner.RaiseNavigationStarting(starting);
                if (starting.Cancel || id != _navigationId) return;

                int status = 0;
                string html = string.Empty;
                Uri next = null;
                try
                {
                    using (var response = Send(uri, method, body, headers))
                    {
                        status = (int)response.StatusCode;
                        string location = response.Headers[HttpResponseHeader.Location];
                        if (status >= 300 && status < 400 && location != null && hop < MaxRedirects)
                        {
                            next = new Uri(uri, location);
                            if (status != 307 && status != 308) { method = "GET"; body = null; headers = null; }
                        }
                        else
                        {
                            using (var reader = new StreamReader(response.GetResponseStream(), EncodingOf(response), true)) html = reader.ReadToEnd();
                        }
                    }
                }
                catch (Exception)
                {
                    // No answer: status 0 and an empty page.
                }
                if (id != _navigationId) return;
                if (next != null) { uri = next; continue; }

                var document = new HtmlDocument();
                document.LoadHtml(html);
                _document = document;
                var title = document.DocumentNode.SelectSingleNode("//title");
                DocumentTitle = title != null ? HtmlEntity.DeEntitize(title.InnerText).Trim() : uri.AbsoluteUri;
                var icon = document.DocumentNode.Descendants("link").FirstOrDefault(n =>
                    n.GetAttributeValue("rel", "").Split(' ').Contains("icon", StringComparer.OrdinalIgnoreCase) && n.Attributes["href"] != null);
                FaviconUri = icon != null ? new Uri(uri, icon.Attributes["href"].DeEntitizeValue).AbsoluteUri : string.Empty;
                _owner.SetSource(uri);
                _owner.ShowForms(document, uri);
                _owner.RaiseNavigationCompleted(new CoreWebView2NavigationCompletedEventArgs(status));
                return;
            }
        }

        // One hop: no automatic redirects; cookies come from and go back to the cookie manager.
        private HttpWebResponse Send(Uri uri, string method, byte[] body, string headers)
        {
            var request = (HttpWebRequest)WebRequest.Create(uri);
            request.Method = method;
            request.AllowAutoRedirect = false;
            request.CookieContainer = CookieManager.Container;
            foreach (var line in (headers ?? string.Empty).Split(new[] { "\r\n", "\n" }, StringSplitOptions.RemoveEmptyEntries))
            {
                int colon = line.IndexOf(':');
                if (colon <= 0) continue;
                string name = line.Substring(0, colon).Trim(), value = line.Substring(colon + 1).Trim();
                switch (name.ToLowerInvariant())
                {
                    case "content-type": request.ContentType = value; break;
                    case "accept": request.Accept = value; break;
                    case "user-agent": request.UserAgent = value; break;
                    case "referer": request.Referer = value; break;
                    case "content-length": case "host": case "connection": break;
                    default: request.Headers[name] = value; break;
                }
            }
            if (body != null)
            {
                request.ContentLength = body.Length;
                using (var stream = request.GetRequestStream()) stream.Write(body, 0, body.Length);
            }
            try { return (HttpWebResponse)request.GetResponse(); }
            catch (WebException ex) when (ex.Response is HttpWebResponse response) { return response; }
        }

        private static System.Text.Encoding EncodingOf(HttpWebResponse response)
        {
            try { return string.IsNullOrEmpty(response.CharacterSet) ? System.Text.Encoding.UTF8 : System.Text.Encoding.GetEncoding(response.CharacterSet); }
            catch (ArgumentException) { return System.Text.Encoding.UTF8; }
        }
    }

    /// <summary>
    /// Lacks IsRedirected, IsUserInitiated, NavigationId and RequestHeaders, which WebView2's
    /// version of these args has.
    /// </summary>
    public class CoreWebView2NavigationStartingEventArgs : EventArgs
    {
        internal CoreWebView2NavigationStartingEventArgs(string uri) { Uri = uri; }
        public string Uri { get; }
        public bool Cancel { get; set; }
    }

    /// <summary>
    /// Carries only the HTTP status, and a failed request here reports status 0; WebView2's version
    /// also has IsSuccess, NavigationId and WebErrorStatus.
    /// </summary>
    public class CoreWebView2NavigationCompletedEventArgs : EventArgs
    {
        internal CoreWebView2NavigationCompletedEventArgs(int httpStatusCode) { HttpStatusCode = httpStatusCode; }
        public int HttpStatusCode { get; }
    }
}
