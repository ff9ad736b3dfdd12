/*
 * Manages browser sign-in and the state it leaves on disk. Initialize builds the settings and
 * environment folders under ApplicationData from the company and product names, and seeds the
 * per-app WebView2 profile from the shared copy. SignInWithBrowser shows WebViewForm modally on
 * the thread that first launched it. The form's ReceiveWebViewCookies callback fills
 * _receivedCookies; on success these are written to cookies.json and the profile is copied back to
 * the shared folder, and on failure the in-memory and file caches are cleared. Initialize must run
 * before sign-in, because every path property combines fields that only it sets.
 */
using log4net;
using CoreData.Common.Config;
using CoreData.Common.Extensions;
using CoreData.Common.Reporters;
using static CoreData.Common.SystemInformation.Runtime;
using Microsoft.Web.WebView2.Core;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Management;
using System.Net;
using System.Reflection;
using System.Runtime;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace CoreData.Common.WebView
{
    public class WebViewOperations : IWebViewOperations, IDisposable
    {
        private const string WEB_VIEW_FOLDER_NAME = "WebView";
        private const string ENVIRONMENT_FOLDER_NAME = "env";
        private const string COOKIES_STORAGE_FILE_NAME = "cookies.json";

        protected static readonly ILog Log = LogExtensions.GetCurrentClassLogger();

        private readonly IConfiguration _configuration;

        /// <summary>
        /// Replaced with a fresh form on every sign-in when recreation is on.
        /// </summary>
        private WebViewForm _webBrowserForm;


        /// <summary>
        /// Filled by the form's callback and returned by SignInWithBrowser; null until a sign-in
        /// reports cookies.
        /// </summary>
        private CookieCollection _receivedCookies;
        /// <summary>
        /// In-memory copy of cookies.json; SaveCookies sets it to the received cookies.
        /// </summary>
        private CookieCollection _cachedCookies;
        private bool _cookiesLoaded = false;

        protected bool IsInitialized { get; private set; }

        private string _settingPath;
        private string _environmentPath;

        private bool _shouldRecreateWebViewEnvironment;

        private Balloon _unableToConnectBalloon;

        public string SettingsPath { get { return this._settingPath; } }

        public string WebViewEnvironmentPath { get { return Path.Combine(this._environmentPath, WEB_VIEW_FOLDER_NAME, ENVIRONMENT_FOLDER_NAME); } }

        public string CookiesFolderPath { get { return Path.Combine(this._settingPath, WEB_VIEW_FOLDER_NAME); } }

        public string CookiesFilePath { get { return Path.Combine(CookiesFolderPath, COOKIES_STORAGE_FILE_NAME); } }

        public string SharedEnvironmentPath { get { return Path.Combine(this._settingPath, WEB_VIEW_FOLDER_NAME, ENVIRONMENT_FOLDER_NAME); } }

        /// <summary>
        /// Static, so a running sign-in blocks new ones across every instance.
        /// </summary>
        private static bool _isWebFormRunning = false;

        public WebViewOperations(IConfiguration configuration)
        {
            Log.Info("WebViewOperations constructed");
            _configuration = configuration;
            // Initialize has not set the paths yet, so this form's cache read throws inside
            // LoadCachedCookiesAsync's try and the form starts with null cookies.
            _webBrowserForm = new WebViewForm(this, ReceiveWebViewCookies);
            _receivedCookies = null;

            // Goes through the setter, which clamps the value and writes it back to the
            // configuration.
            WaitTimeout = _configuration.CookieWaitTimeout;
            _unableToConnectBalloon = new Balloon("Connection", "Unable to connect to CoreData", ToolTipIcon.Warning, null, 10000);
        }

        public void Initialize()
        {
            Log.Info($"{nameof(Initialize)}(): start, Product='{App.Product}' IsInitialized={IsInitialized}");
            if (IsInitialized)
                return;

            var executingAssembly = Assembly.GetExecutingAssembly();
            var versionInfo = FileVersionInfo.GetVersionInfo(executingAssembly.Location);
            var company = versionInfo.CompanyName;
            // Strips the first matching suffix, ignoring case, and trims, e.g. "Example ehf."
            // becomes "Example"; "ehf" is tested first, but a trailing period stops it matching.
            string[] endings = { "ehf", "ehf." };
            foreach (var ending in endings)
            {
                if (company.EndsWith(ending, StringComparison.CurrentCultureIgnoreCase))
                {
                    company = company.Substring(0, company.Length - ending.Length).Trim();
                    break;
                }
            }
            var product = versionInfo.ProductName;

            // shared environment
            // The settings path uses the executing assembly's product name, while the environment
            // path uses App.Product. The shared profile therefore lives under one folder, e.g.
            // APPDATA\company\product\WebView\env, and each host app gets its own.
            this._settingPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), company, product);
            this._environmentPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), company, App.Product);

            // Recreation is turned on for this one App.Product value only; in that mode each
            // sign-in uses a throwaway per-session profile.
            if (App.Product == "CoreData Outlook Plugin")
                _shouldRecreateWebViewEnvironment = true;

            // The shared profile is copied in only when the per-app folder is first created and
            // recreation is off.
            if (!Directory.Exists(this.WebViewEnvironmentPath))
            {
                Directory.CreateDirectory(this.WebViewEnvironmentPath);

                if (!_shouldRecreateWebViewEnvironment)
                    CopyEnvironment(this.WebViewEnvironmentPath);
            }

            // cookies storage
            if (!Directory.Exists(this.CookiesFolderPath))
                Directory.CreateDirectory(this.CookiesFolderPath);

            _webBrowserForm.SetEnvironmentReCreationFlag(_shouldRecreateWebViewEnvironment);

            this.IsInitialized = true;
            Log.Info($"{nameof(Initialize)}(): end");
        }

        private void CopyEnvironment(string targetPath)
        {
            if (Directory.Exists(this.SharedEnvironmentPath))
            {
                GeneralExtensions.CopyDirectoryRecursively(this.SharedEnvironmentPath, targetPath);
            }
        }

        private int _waitTimeout = 5000;
        public int WaitTimeout
        {
            get { return _waitTimeout; }
            set
            {
                // Clamps to 1..60000, e.g. 0 becomes 1, 90000 becomes 60000 and 5000 stays; the
                // clamped value is persisted.
                _waitTimeout = Math.Min(60000, Math.Max(value, 1));
                _configuration.CookieWaitTimeout = _waitTimeout;
            }
        }

        private void ReceiveWebViewCookies(System.Collections.Generic.List<CoreWebView2Cookie> cookies)
        {
            // Each call replaces the collection rather than adding to the earlier one.
            _receivedCookies = new System.Net.CookieCollection();

            foreach (var cookie in cookies)
            {
                _receivedCookies.Add(cookie.ToSystemNetCookie());
            }
        }

        /// <summary>
        /// Replaces the shared profile with the form's current environment folder: a recursive
        /// delete, then a fresh copy.
        /// </summary>
        private void SaveWebViewEnvironment()
        {
            if (Directory.Exists(this.SharedEnvironmentPath))
            {
                Directory.Delete(this.SharedEnvironmentPath, true);
            }

            Directory.CreateDirectory(SharedEnvironmentPath);

            GeneralExtensions.CopyDirectoryRecursively(this._webBrowserForm.GetEnvironmentPath(), SharedEnvironmentPath);
        }

        public CookieCollection SignInWithBrowser(string url)
        {
            try
            {
                if (!_isWebFormRunning)
                {
                    _isWebFormRunning = true;
                    _receivedCookies = null;

                    // Each sign-in gets a new form whose StartSession creates a GUID-named folder,
                    // seeded from the shared profile.
                    if (_shouldRecreateWebViewEnvironment)
                    {
                        _webBrowserForm = new WebViewForm(this, ReceiveWebViewCookies);
                        _webBrowserForm.SetEnvironmentReCreationFlag(_shouldRecreateWebViewEnvironment);
                        _webBrowserForm.StartSession();
                        this.CopyEnvironment(_webBrowserForm.GetEnvironmentPath());
                    }

                    DialogResult state = DialogResult.None;

                    // The first call records this thread as the UI thread, and later calls from
                    // another thread get Cancel without showing anything.
                    if (_webBrowserForm.IsMainThread())
                    {
                        // From now on IsMainThread() asks the form instead of returning true.
                        isThreadLaunched = true;
                        state = _webBrowserForm.Browse(url);
                    }
                    else
                    {
                        state = DialogResult.Cancel;
                    }

                    Log.Info($"SignInWithBrowser(): DialogResult={state}");
                    // Any result other than OK clears the memory and file caches and returns null.
                    if (state != DialogResult.OK)
                    {
                        ClearCacheAndCookies();
                        ClearCookiesStorage();

                        _isWebFormRunning = false;
                        return null;
                    }

                    _isWebFormRunning = false;
                    // Cookies are saved first, then the profile is copied to the shared folder,
                    // and then the per-session folder is deleted, with any delete errors ignored.
                    SaveCookies();
                    SaveWebViewEnvironment();

                    try
                    {
                        if (_shouldRecreateWebViewEnvironment)
                            _webBrowserForm.ClearEnvironment();
                    }
                    catch (Exception)
                    { }
                }
            }
            catch (Exception ex)
            {
                Log.Error($"exception occured when trying to access webview2", ex);
                // The running flag is reset so a later call can try again before the exception is
                // rethrown.
                _isWebFormRunning = false;
                throw ex;
            }

            Log.Debug($"SignInWithBrowser(): ends, get global cookies");

            // If a sign-in was already running at entry, this returns whatever this instance last
            // received, possibly null.
            return this._receivedCookies;
        }

        private bool isThreadLaunched = false;

        public bool IsMainThread()
        {
            // Returns true until a sign-in has launched; after that it compares the current thread
            // with the one the form recorded.
            if (!isThreadLaunched)
                return true;

            if (this._webBrowserForm == null)
                return false;

            return this._webBrowserForm.IsMainThread(isCheckOnly: true);
        }

        /// <summary>
        /// Resets all in-memory cookie state and the static running flag, and clears the form's
        /// cookies; cookies.json is left to ClearCookiesStorage.
        /// </summary>
        public void ClearCacheAndCookies()
        {
            this._cachedCookies = null;
            this._cookiesLoaded = false;
            this._receivedCookies = null;
            _isWebFormRunning = false;

            _webBrowserForm.ClearCookies();
        }

        /// <summary>
        /// Completes synchronously. A missing file returns the current _cachedCookies unchanged,
        /// and a read or parse error is swallowed.
        /// </summary>
        public async Task<CookieCollection> LoadCachedCookiesAsync()
        {
            #region read cache from file
            try
            {
                if (File.Exists(CookiesFilePath))
                {
                    var fileContent = File.ReadAllText(CookiesFilePath);
                    var cookies = Newtonsoft.Json.JsonConvert.DeserializeObject<List<Cookie>>(fileContent);

                    _cachedCookies = new CookieCollection();

                    // If the file holds JSON null, cookies is null and the loop throws into the
                    // catch, so an empty collection is returned.
                    foreach (var cookie in cookies)
                    {
                        this._cachedCookies.Add(cookie);
                    }
                    _cookiesLoaded = true;
                }
            }
            catch (Exception)
            {

            }



            return _cachedCookies;

            #endregion
        }

        public CookieCollection LoadCachedCookies()
        {
            // Blocks on the task; the method has no awaits, so the task is already finished.
            return LoadCachedCookiesAsync().Result;
        }

        private void SaveCookies()
        {
            this._cachedCookies = this._receivedCookies;

            // The old file is removed before the new one is written.
            this.ClearCookiesStorage();

            File.WriteAllText(CookiesFilePath, Newtonsoft.Json.JsonConvert.SerializeObject(this._cachedCookies));
        }

        public void ClearCookiesStorage()
        {
            if (File.Exists(CookiesFilePath))
            {
                File.Delete(CookiesFilePath);
            }
        }

        #region IDisposable

        private bool _disposedValue;

        /// <summary>
        /// Deletes the form's current environment folder. With recreation off this is
        /// WebViewEnvironmentPath itself, so a later Initialize recreates it and seeds it from the
        /// shared copy; errors are only logged.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            if (!_disposedValue)
            {
                Log.Info($"{nameof(Dispose)}(): start, disposing={disposing}");
                try
                {
                    _webBrowserForm.ClearEnvironment();
                }
                catch(Exception ex)
                {
                    Log.Error($"{nameof(Dispose)}(): Exception was thrown", ex);
                }
                _disposedValue = true;
            }
        }

        ~WebViewOperations()
        {
            // Lets the finalizer delete the folder when Dispose was never called.
            Dispose(disposing: false);
        }

        public void Dispose()
        {
            Dispose(disposing: true);
            GC.SuppressFinalize(this);
        }

        #endregion
    }
}
