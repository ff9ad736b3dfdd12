/*
 * Signs in to the backend with a browser sign-in context, trying in turn the session already in
 * the web context, then either cookies cached by the web view or an interactive browser sign-in.
 * Which of the two is used depends on the thread: with no synchronization context or off the main
 * thread it uses only cached cookies, and on the main thread it opens the browser sign-in page.
 * Each step adds cookies to the context and calls ValidateSession, and any result other than
 * Authenticated is reported as NoAuthenticatedData.
 */
using CoreData.Common;
using CoreData.Common.Authentication;
using CoreData.Common.Config;
using CoreData.Common.WebView;
using CoreData.Rest.Services;
using log4net;
using System.Net;
using CoreData.Rest.Backend;
using CoreData.Common.Extensions;
using System.Threading;

namespace CoreData.Rest.Services.Authentication
{
    public class BrowserAuthenticationWorker : BaseAuthenticationWorker
    {
        /// <summary>
        /// The logger.
        /// </summary>
        private static readonly ILog Log = CoreData.Common.Extensions.LogExtensions.GetCurrentClassLogger();

        private readonly IWebViewOperations _webViewOperations;

        protected override bool CanPerformConcurrentAuthAttempt
        {
            get { return false; }
        }

        public BrowserAuthenticationWorker(ICoreDataBackend backend, IWebViewOperations webViewOperations, AuthenticationDetails authenticationDetails, IAuthenticationStateService authenticationStateService)
            : base(backend, authenticationDetails, authenticationStateService)
        {
            Log.Info("Create Browser Auth worker");
            _webViewOperations = webViewOperations;
        }

        private const string SignInTitle = "Sign in to your account";
        private const string WorkingTitle = "Working...";

        protected override string ValidateUrl { get { return "api/auth/validate/"; } }
        protected override bool ParseLoginForm { get { return false; } }

        protected override BackendVerifyResultStatus Authenticate(WebContext context, string baseUri)
        {
            // The client's authentication context is replaced before the first ValidateSession
            // call, so every validation below runs under the browser sign-in context.
            Backend.Client.Authentication = AuthenticationContext.CreateBrowserSignInContext();

            // A session already held by the context's cookies ends the method here, without
            // touching the web view.
            BackendVerifyResultStatus status = ValidateSession(context);
            if (status == BackendVerifyResultStatus.Authenticated)
                return status;

            // Interactive sign-in is only attempted when there is a synchronization context and
            // the web view reports the main thread; otherwise only cached cookies are tried.
            if (SynchronizationContext.Current == null || _webViewOperations.IsMainThread() == false)
            {
                context.Cookies.Add(_webViewOperations.LoadCachedCookies());
                status = ValidateSession(context);
                // Any status that is not Authenticated, such as AuthenticationFailed, is collapsed
                // into NoAuthenticatedData.
                return status == BackendVerifyResultStatus.Authenticated ? BackendVerifyResultStatus.Authenticated : BackendVerifyResultStatus.NoAuthenticatedData;
            }
            else
            {
                // A null result skips validation, and the check below then reports
                // NoAuthenticatedData.
                CookieCollection signinFormCookies = _webViewOperations.SignInWithBrowser(baseUri);
                if (signinFormCookies != null)
                {
                    context.Cookies.Add(signinFormCookies);
                    status = ValidateSession(context);
                }

                if (signinFormCookies == null || status != BackendVerifyResultStatus.Authenticated)
                    return BackendVerifyResultStatus.NoAuthenticatedData;

                return BackendVerifyResultStatus.Authenticated;
            }
        }


        protected override bool SetTokenAuthentication(WebContext context)
        {
            return base.SetTokenAuthentication(context);
        }

        protected override BackendVerifyResult PrepareTokenResult(WebContext context)
        {
            // Returns null when token authentication was set on the context, otherwise an
            // AuthenticationFailed result with a null payload.
            if (SetTokenAuthentication(context) == true)
                return null;

            return new BackendVerifyResult(BackendVerifyResultStatus.AuthenticationFailed, null);
        }
    }
}
