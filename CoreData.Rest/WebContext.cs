using System.Net;

namespace CoreData.Rest
{
    /// <summary>
    /// The session of one sign-in: the cookies and headers sent with each request. Users lock the
    /// instance while they read or change it.
    /// </summary>
    public class WebContext
    {
        public WebContext(string userAgent)
        {
            UserAgent = userAgent;
        }

        public string UserAgent { get; }

        public CookieCollection Cookies { get; private set; } = new CookieCollection();

        public WebHeaderCollection Headers { get; } = new WebHeaderCollection();

        /// <summary>
        /// Forgets the session: all cookies and headers.
        /// </summary>
        public void Clean()
        {
            lock (this)
            {
                Cookies = new CookieCollection();
                Headers.Clear();
            }
        }
    }
}
