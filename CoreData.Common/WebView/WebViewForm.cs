/*
 * Modal WinForms window that hosts a WebView2 control and runs an interactive sign-in. Browse
 * stores the target URL and shows the dialog. On Shown, EnsureEnvironment builds the WebView2
 * environment in EnvFolderPath once, cached cookies are injected, and the URL is loaded. The
 * navigation handlers watch for a home-page URL on the same host; OnAuthCompleted then reads that
 * URL's cookies, passes them to the constructor's callback and ends the dialog with OK. When the
 * recreation flag is set, StartSession gives each session its own GUID-named subfolder, which
 * ClearEnvironment later deletes.
 */
using log4net;
using Microsoft.Web.WebView2.Core;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace CoreData.Common.WebView
{
    public partial class WebViewForm : Form
    {
        #region vars

        private string _coredataUrl;

        private readonly IWebViewOperations _webViewOperations;
        /// <summary>
        /// Receives the cookie list each time OnAuthCompleted runs, which can happen from either
        /// navigation handler.
        /// </summary>
        private readonly Action<List<CoreWebView2Cookie>> _onAuthComplete;
        /// <summary>
        /// When true, each StartSession moves the form into a fresh per-session profile folder
        /// instead of the base environment folder.
        /// </summary>
        private bool _shouldReCreateEnvironment;

        private Guid? _sessionId;
        private string EnvFolderPath
        {
            get
            {
                // With base path X, the flag on and session id g, this gives X\g; it falls back to
                // X when the flag is off or no session has started yet.
                return _sessionId == null || !_shouldReCreateEnvironment ? _webViewOperations.WebViewEnvironmentPath
                    : Path.Combine(_webViewOperations.WebViewEnvironmentPath, _sessionId.Value.ToString());
            }
        }

        /// <summary>
        /// Makes EnsureEnvironment build the environment only once per folder; StartSession clears
        /// it so the next Shown builds one in the new session folder.
        /// </summary>
        private bool _environmentSet;

        /// <summary>
        /// Once set, NavigationStarting can finish sign-in as soon as a later navigation to the
        /// home page starts, without waiting for it to complete.
        /// </summary>
        private bool _authCompleted;

        private List<Uri> _navigationHistory;

        /// <summary>
        /// Thread id recorded by the first IsMainThread call that is not check-only; null until
        /// then.
        /// </summary>
        private int? _UIThreadId;

        /// <summary>
        /// Cookies from the on-disk cache that are injected into WebView2 on Shown; null means
        /// there is nothing to inject.
        /// </summary>
        private CookieCollection _existingCookies;
        #endregion

        #region constructors

        public WebViewForm(IWebViewOperations webViewOperations, Action<List<CoreWebView2Cookie>> onAuthComplete)
        {
            _webViewOperations = webViewOperations;
            _onAuthComplete = onAuthComplete;
            _shouldReCreateEnvironment = false;

            // Returns null when no cookie file has been read successfully.
            _existingCookies = webViewOperations.LoadCachedCookies();
            _navigationHistory = new List<Uri>();

            _sessionId = null;

            // Creates the webView control that EnsureEnvironment binds the environment to.
            InitializeComponent();
        }

        #endregion

        #region public methods

        public void SetEnvironmentReCreationFlag(bool shouldReCreateEnvironment)
        {
            _shouldReCreateEnvironment = shouldReCreateEnvironment;
        }

        public Task InitEnvironment()
        {
            return EnsureEnvironment();
        }

        /// <summary>
        /// Does nothing unless the recreation flag is set; otherwise it retires the previous
        /// session folder and prepares a new one.
        /// </summary>
        public void StartSession()
        {
            if (_shouldReCreateEnvironment)
            {
                // Only a previous session is cleared: with no session id, EnvFolderPath is the
                // base folder and ClearEnvironment would delete all of it.
                if (_sessionId != null) {
                    try
                    {
                        ClearEnvironment();
                    }
                    catch (Exception) { }
                }

                _sessionId = Guid.NewGuid();

                // Forces EnsureEnvironment to create a new environment in the new folder on the
                // next Shown.
                _environmentSet = false;

                if (!System.IO.Directory.Exists(EnvFolderPath))
                {
                    System.IO.Directory.CreateDirectory(EnvFolderPath);
                }
            }
        }

        /// <summary>
        /// The first call without isCheckOnly records the current thread and returns true. A
        /// check-only call made before that returns false, because an int compared with a null int?
        /// is false.
        /// </summary>
        public bool IsMainThread(bool isCheckOnly = false)
        {
            if (this._UIThreadId == null && !isCheckOnly)
            {
                this._UIThreadId = Thread.CurrentThread.ManagedThreadId;
            }

            return Thread.CurrentThread.ManagedThreadId == _UIThreadId;
        }

        /// <summary>
        /// ShowDialog blocks until the form closes; the result is OK only when OnAuthCompleted set
        /// it, and closing the window otherwise gives Cancel.
        /// </summary>
        public DialogResult Browse(string coreDataUrl)
        {
            _coredataUrl = coreDataUrl;

            return this.ShowDialog();
        }

        /// <summary>
        /// Drops the cached cookies so the next Shown injects none, and resets the auth flag; the
        /// null-conditional calls tolerate a control whose WebView2 core has not been created.
        /// </summary>
        public void ClearCookies()
        {
            _existingCookies = null;
            _authCompleted = false;
            webView?.CoreWebView2?.CookieManager?.DeleteAllCookies();
        }

        #endregion

        #region helper methods

        private async Task EnsureEnvironment()
        {
            if (!_environmentSet)
            {
                if (!Directory.Exists(EnvFolderPath))
                {
                    Directory.CreateDirectory(EnvFolderPath);
                }

                // The environment allows single sign-on with the OS primary account and does not
                // claim exclusive access to the user data folder.
                var env = await CoreWebView2Environment.CreateAsync(null, EnvFolderPath, new CoreWebView2EnvironmentOptions()
                {
                    AllowSingleSignOnUsingOSPrimaryAccount = true,
                    ExclusiveUserDataFolderAccess = false,
                });
                await webView.EnsureCoreWebView2Async(env, null);
                _environmentSet = true;

                // Wipes cookies kept in the profile folder, which may have been copied from the
                // shared profile, so only the cookies injected in Shown are present.
                webView?.CoreWebView2?.CookieManager?.DeleteAllCookies();

                // Registers a script, not awaited, that runs in every new document and hides the
                // element with id outer-container once the window has loaded.
                webView.CoreWebView2.AddScriptToExecuteOnDocumentCreatedAsync("window.addEventListener('load', \n  function() { \n    document.getElementById('outer-container').style.visibility = 'hidden';\n  }, false\n);");
            }
        }

        public string GetEnvironmentPath()
        {
            return EnvFolderPath;
        }

        /// <summary>
        /// Deletes the current EnvFolderPath recursively; with recreation off this is the base
        /// environment folder itself. Directory.Delete throws if files are in use, so callers catch
        /// around it.
        /// </summary>
        public void ClearEnvironment()
        {
            if (System.IO.Directory.Exists(EnvFolderPath))
            {
                System.IO.Directory.Delete(EnvFolderPath, true);
            }
        }
        
        #endregion

        #region event handlers

        private async void webView_NavigationCompleted(object sender, CoreWebView2NavigationCompletedEventArgs e)
        {
            UpdateIcon(webView.CoreWebView2.FaviconUri);
            this.Text = webView.CoreWebView2.DocumentTitle;

            // Sign-in counts as finished only when a same-host home-page URL loads with HTTP 200.
            if (IsHomePageUrl(this.webView.Source) && e.HttpStatusCode == 200)
            {
                await OnAuthCompleted();
            }
        }

        private async void WebViewForm_Shown(object sender, EventArgs e)
        {
            // The environment must exist before the cookie manager is used, and the cookies are
            // added before Source is set so the first request carries them.
            await EnsureEnvironment();

            if (_existingCookies != null)
            {
                foreach (Cookie cookie in _existingCookies)
                {
                    webView.CoreWebView2.CookieManager.AddOrUpdateCookie(webView.CoreWebView2.CookieManager.CreateCookieWithSystemNetCookie(cookie));
                }
            }

            webView.Source = new Uri(_coredataUrl);
        }

        private void UpdateIcon(string url)
        {
            // The favicon is downloaded synchronously on the UI thread; a blank URL, or a favicon
            // that cannot be fetched or read, just hides the icon.
            if (string.IsNullOrWhiteSpace(url))
            {
                this.ShowIcon = false;
                return;
            }

            try
            {
                using (WebClient wc = new WebClient())
                {
                    Uri u = new Uri(url);
                    using (System.IO.Stream s = wc.OpenRead(url))
                    {
                        using (System.Drawing.Bitmap bm = new System.Drawing.Bitmap(s))
                        {
                            IntPtr ptr = bm.GetHicon();
                            System.Drawing.Icon icon = System.Drawing.Icon.FromHandle(ptr);
                            this.Icon = icon;
                            this.ShowIcon = true;
                            return;
                        }
                    }
                }
            }
            catch (Exception)
            {
                this.ShowIcon = false;
            }
        }

        private async void webView_NavigationStarting(object sender, CoreWebView2NavigationStartingEventArgs e)
        {
            // Every starting navigation is recorded in order.
            var nextUrl = new Uri(e.Uri);
            this._navigationHistory.Add(nextUrl);

            // Before the first completion this does nothing, so the first sign-in waits for a 200
            // in NavigationCompleted.
            if (IsHomePageUrl(nextUrl) && this._authCompleted)
            {
                await OnAuthCompleted();
            }
        }

        private async Task OnAuthCompleted()
        {
            // Reads cookies scoped to the sign-in URL, not to the page just loaded.
            var cookies = await webView.CoreWebView2.CookieManager.GetCookiesAsync(_coredataUrl);
            this._onAuthComplete(cookies);
            _authCompleted = true;

            // Setting DialogResult on a modal form closes it, which returns control to Browse.
            DialogResult = DialogResult.OK;
        }

        private bool IsHomePageUrl(Uri uri)
        {
            return (uri.PathAndQuery.StartsWith("/doc/") || uri.PathAndQuery.StartsWith("/external_login_success")) && UrlHelper.SameHostname(uri.AbsoluteUri, this._coredataUrl);
        }

        private void WebViewForm_Load(object sender, EventArgs e)
        {

        }

        #endregion

        private void KillWebView2Processes()
        {
            // Takes the process ids that belong to this WebView2 environment and kills each
            // matching system process, ignoring any that cannot be killed.
            IReadOnlyList<CoreWebView2ProcessInfo> processes = webView.CoreWebView2.Environment.GetProcessInfos();
            if (processes.Any())
            {
                Process[] procs = Process.GetProcesses();

                foreach (Process proc in procs)
                {
                    if (processes.Any(processInfo => processInfo.ProcessId == proc.Id))
                    {
                        try
                        {
                            proc.Kill();
                        }
                        catch (Exception)
                        {
                        }
                    }
                }
            }
        }

        private void WebViewForm_FormClosed(object sender, FormClosedEventArgs e)
        {
        }
    }
}
