/*
 * Contract for browser-based sign-in. An implementation sets up its folders, shows a login browser
 * that yields cookies, caches those cookies on disk and clears them, and exposes the storage paths
 * it uses.
 */
using System.Net;
using System.Threading.Tasks;

namespace CoreData.Common.WebView
{
    public interface IWebViewOperations
    {
        void Initialize();
        int WaitTimeout { get; set; }
        string SettingsPath { get; }
        CookieCollection SignInWithBrowser(string url);
        bool IsMainThread();
        void ClearCacheAndCookies();
        Task<CookieCollection> LoadCachedCookiesAsync();
        CookieCollection LoadCachedCookies();
        void ClearCookiesStorage();
        string CookiesFolderPath { get; }
        string CookiesFilePath { get; }
        string SharedEnvironmentPath { get; }
        string WebViewEnvironmentPath { get; }
    }
}
