// Stand-in for the WebView2 cookie manager and cookie (Edge runtime not available under Mono): a CookieContainer the navigations send and fill.
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Threading.Tasks;

namespace Microsoft.Web.WebView2.Core
{
    public class CoreWebView2CookieManager
    {
        internal CookieContainer Container { get; private set; } = new CookieContainer();

        public void DeleteAllCookies()
        {
            Container = new CookieContainer();
        }

        public CoreWebView2Cookie CreateCookieWithSystemNetCookie(Cookie systemNetCookie)
        {
            return new CoreWebView2Cookie(CoreWebView2Cookie.Copy(systemNetCookie));
        }

        public void AddOrUpdateCookie(CoreWebView2Cookie cookie)
        {
            Container.Add(CoreWebView2Cookie.Copy(cookie.Cookie));
        }

        /// <summary>
        /// A null or empty uri throws here, whereas WebView2 then returns every cookie of the
        /// profile.
        /// </summary>
        public Task<List<CoreWebView2Cookie>> GetCookiesAsync(string uri)
        {
            var cookies = Container.GetCookies(new System.Uri(uri)).Cast<Cookie>();
            return Task.FromResult(cookies.Select(c => new CoreWebView2Cookie(CoreWebView2Cookie.Copy(c))).ToList());
        }
    }

    public class CoreWebView2Cookie
    {
        internal CoreWebView2Cookie(Cookie cookie) { Cookie = cookie; }

        internal Cookie Cookie { get; }

        public Cookie ToSystemNetCookie()
        {
            return Copy(Cookie);
        }

        internal static Cookie Copy(Cookie c)
        {
            return new Cookie(c.Name, c.Value, c.Path, c.Domain) { Expires = c.Expires, Secure = c.Secure, HttpOnly = c.HttpOnly };
        }
    }
}
