/*
 * Each factory builds a fresh AuthenticationContext for one sign-in method, pairs it with the
 * server address in a new AuthenticationDetails and hands both, with the backend and the state
 * service, to that method's worker. AuthenticationService later reads the worker's Details to
 * point the backend at Url and put Context on its client before Authenticate runs. Only the native
 * browser worker also receives the configuration and a cancellation token.
 */
using System.Threading;
using CoreData.Common.Authentication;
using CoreData.Common.Config;
using CoreData.Common.WebView;

namespace CoreData.Rest.Services.Authentication
{
    /// <summary>
    /// The server a sign-in goes to and how it authenticates; the factories build the worker for
    /// each sign-in method.
    /// </summary>
    public class AuthenticationDetails
    {
        /// <summary>
        /// Nothing is checked here: a null url, or one without the trailing slash, is kept as
        /// given.
        /// </summary>
        public AuthenticationDetails(string url, AuthenticationContext context)
        {
            Url = url;
            Context = context;
        }

        /// <summary>
        /// Base address of the server, ending with "/".
        /// </summary>
        public string Url { get; }

        public AuthenticationContext Context { get; }

        public static IAuthenticationWorker BasicAuth(ICoreDataBackend backend, string url, string user, string pwd, IAuthenticationStateService authenticationStateService)
        {
            // The credentials travel inside the context, which AuthenticationService puts on the
            // backend's client.
            var context = new AuthenticationContext { Protocol = CoreData.Common.Authentication.AuthenticationType.Basic, Username = user, Password = pwd };
            return new BasicAuthenticationWorker(backend, new AuthenticationDetails(url, context), authenticationStateService);
        }

        public static IAuthenticationWorker SSO(ICoreDataBackend backend, string url, IAuthenticationStateService authenticationStateService)
        {
            var context = new AuthenticationContext { Protocol = CoreData.Common.Authentication.AuthenticationType.Sso };
            return new SsoAuthenticationWorker(backend, new AuthenticationDetails(url, context), authenticationStateService);
        }

        public static IAuthenticationWorker Browser(ICoreDataBackend backend, IWebViewOperations webViewOperations, string url, IAuthenticationStateService authenticationStateService)
        {
            // Unlike the other factories, the context comes from CreateBrowserSignInContext rather
            // than from setting Protocol here.
            var details = new AuthenticationDetails(url, AuthenticationContext.CreateBrowserSignInContext());
            return new BrowserAuthenticationWorker(backend, webViewOperations, details, authenticationStateService);
        }

        public static IAuthenticationWorker NativeBrowser(ICoreDataBackend backend, string url, IConfiguration configuration, IAuthenticationStateService authenticationStateService, CancellationToken cancellationToken)
        {
            var context = new AuthenticationContext { Protocol = CoreData.Common.Authentication.AuthenticationType.Native };
            return new NativeBrowserAuthenticationWorker(configuration, backend, new AuthenticationDetails(url, context), authenticationStateService, cancellationToken);
        }
    }
}
