/*
 * Verifies backend connection settings by building an authentication worker for the chosen
 * authentication type and running it through a throttler against a new or existing web context.
 * The worker picked by the five-argument VerifySettings is kept in a field and reused by
 * IsConnected, TryRestoreSession, FlushStorage and SignOut, so those return false or do nothing
 * until a verification has set it. Every attempt ends in the private VerifySettings, which stores
 * the resulting Connection and runs any callback registered through OnAuthComplete. Until
 * disposed, the verifier also listens for the web client's unauthorized event and re-verifies in
 * the background when it fires.
 */
using System;
using System.Net;
using System.Threading;
using CoreData.Common;
using CoreData.Common.Authentication;
using CoreData.Common.Config;
using CoreData.Common.Extensions;
using CoreData.Rest.Exceptions;
using CoreData.Rest.Services.Authentication;
using log4net;
using CoreData.Common.WebView;
using AuthenticationType = CoreData.Common.Authentication.AuthenticationType;

namespace CoreData.Rest.Backend
{
    public class BackendVerifier : IBackendVerifier, IDisposable
    {
        private readonly IConfiguration _configuration;
        private readonly ICoreDataBackend _backend;
        private readonly IWebViewOperations _webViewOperations;
        /// <summary>
        /// Replaced on each call of the five-argument VerifySettings; ValidateAuthMethod uses its
        /// own local worker and leaves this one untouched.
        /// </summary>
        private IAuthenticationWorker _authWorker;
        private readonly AuthenticationThrottler _authThrottler;
        private readonly IAuthenticationStateService _authenticationStateService;
        private static readonly ILog Log = LogExtensions.GetCurrentClassLogger();
        private string UserAgent => Client.Client?.UserAgent;
        /// <summary>
        /// A new source is created for each verification, and only the Native worker receives its
        /// token, so CancelAuthAttempt cancels just the most recent attempt.
        /// </summary>
        private CancellationTokenSource _cancellationTokenSource;
        private Action _authCallbackAction;
        private bool _enabled = true;

        public BackendVerifier(IConfiguration config, ICoreDataBackend backend, IAuthenticationService authenticationService, IWebViewOperations webViewOperations, IWebClient client, IAuthenticationStateService authenticationStateService)
        {
            _configuration = config;
            _backend = backend;
            _webViewOperations = webViewOperations;
            Client = client;
            // This subscription stays in place until Dispose removes it.
            Client.UnauthorizedExceptionOccurs += Client_UnauthorizedExceptionOccurs;
            _authThrottler = new AuthenticationThrottler(config, authenticationService);
            _authenticationStateService = authenticationStateService;            
        }

        public IWebClient Client { get; }

        /// <summary>
        /// Disabling cleans the current connection's context and drops Connection; re-enabling does
        /// not bring it back, and while disabled the private VerifySettings returns status None
        /// without reaching the throttler.
        /// </summary>
        public bool Enabled
        {
            get => _enabled;
            set
            {
                if (_enabled == value)
                {
                    return;
                }

                _enabled = value;
                if (!_enabled)
                {
                    Connection?.Context?.Clean();
                    Connection = null;
                }
            }
        }

        public bool IsAuthAttemptInProgress => _authenticationStateService.IsAuthAttemptInProgress;

        public BackendConnection Connection { get; private set; }

        public CookieCollection CachedCookies { get; set; }

        public BackendVerifyResult VerifySettings(IConfiguration configuration, EAuthenticationAttemptSource attemptSource)
        {
            // The promotion from Basic to Sso is written back into the passed configuration
            // object, so it persists for later readers of that object.
            if (configuration.Sso && configuration.AuthenticationType == AuthenticationType.Basic)
            {
                configuration.AuthenticationType = AuthenticationType.Sso;
            }

            return VerifySettings(configuration.Url, configuration.AuthenticationType, configuration.Username,
                configuration.Password, attemptSource);
        }

        public BackendVerifyResult VerifySettings(string url, AuthenticationType authenticationType, string user, string pwd, EAuthenticationAttemptSource attemptSource)
        {
            var baseUrl = UrlHelper.BaseURI(url);
            var isNtlmAuth = false;

            // Created before the switch so the Native worker can be handed its token.
            _cancellationTokenSource = new CancellationTokenSource();

            switch (authenticationType)
            {
                case AuthenticationType.Basic:
                    _authWorker = AuthenticationDetails.BasicAuth(_backend, baseUrl, user, pwd, _authenticationStateService);
                    break;
                case AuthenticationType.Sso:
                    _authWorker = AuthenticationDetails.SSO(_backend, baseUrl, _authenticationStateService);
                    break;
                case AuthenticationType.Browser:
                    _authWorker = AuthenticationDetails.Browser(_backend, _webViewOperations, baseUrl, _authenticationStateService);
                    // isNtlmAuth is passed to CreateWebContext as needCachedCookies, so only
                    // Browser authentication starts with the cached cookies; Basic, for example,
                    // gets a context with none.
                    isNtlmAuth = true;
                    break;
                case AuthenticationType.Native:
                {
                    _authWorker = AuthenticationDetails.NativeBrowser(_backend, baseUrl, _configuration, _authenticationStateService, _cancellationTokenSource.Token);
                    break;
                }
                default:
                    throw new ArgumentOutOfRangeException(nameof(authenticationType));
            }
            
            var result = VerifySettings(CreateWebContext(isNtlmAuth), attemptSource);
            // A null result while no attempt is in progress is returned unchanged to the caller.
            if (_authWorker.IsAuthAttemptInProgress && result == null)
            {
                //if validation is deferred to async execution, it's usually has been already successfully validated
                return new BackendVerifyResult(BackendVerifyResultStatus.AuthNotPerformed, _backend);
            }
            return result;
        }

        /// <summary>
        /// Only Sso is accepted; the check runs on a throwaway worker with a cookie-free context,
        /// so neither the stored worker nor Connection changes.
        /// </summary>
        public bool ValidateAuthMethod(string url, AuthenticationType authenticationType)
        {
            var baseUrl = UrlHelper.BaseURI(url);
            bool result = false;
            if (authenticationType == AuthenticationType.Sso)
            {
                var authWorker = AuthenticationDetails.SSO(_backend, baseUrl, _authenticationStateService);
                BackendVerifyResultStatus res = authWorker.ValidateAuthMethod(CreateWebContext(false), baseUrl);
                result = res == BackendVerifyResultStatus.Validated;
            }
            else
            {
                throw new NotSupportedException("authenticationType method does not need to be validated");
            }

            return result;
        }

        public BackendVerifyResult VerifySettings(EAuthenticationAttemptSource attemptSource)
        {
            // With no current context, a new one is built with the default needCachedCookies of
            // true, so cached cookies are included whatever the authentication type.
            if (Connection?.Context == null)
            {                
                Log.Info("VerifySettings reset current WebContext");
                return VerifySettings(CreateWebContext(), attemptSource);
            }
            return VerifySettings(Connection.Context, attemptSource);
        }

        public bool IsConnected()
        {
            if (IsAuthAttemptInProgress)
            {
                return false;
            }
            // The fallback context gets cached cookies only when the stored worker is
            // browser-based, matching the choice made at verification; a null worker makes the
            // comparison false.
            var context = Connection?.Context ?? CreateWebContext(_authWorker is BrowserAuthenticationWorker);
            return _authWorker?.IsAuthenticated(context) == BackendVerifyResultStatus.Authenticated;
        }

        public bool TryRestoreSession()
        {
            var context = Connection?.Context ?? CreateWebContext(_authWorker is BrowserAuthenticationWorker);
            return _authWorker?.TryRestoreSession(context) ?? false;
        }

        public void FlushStorage()
        {
            if (_authWorker == null)
            {
                return;
            }

            _authWorker.FlushStorage();
        }

        public void CancelAuthAttempt()
        {
            // Cancellation is skipped unless the state service reports an attempt in progress; any
            // exception thrown by Cancel, such as one from a registered callback, is swallowed.
            if (!IsAuthAttemptInProgress) return;

            try
            {
                _cancellationTokenSource?.Cancel();
            }
            catch (Exception)
            {
                // ignored
            }
        }

        public void OnAuthComplete(Action callbackAction)
        {
            // Only one callback is held, so a later registration replaces an earlier one; it runs
            // after every enabled verification, successful or not, including background ones.
            _authCallbackAction = callbackAction;
        }

        public void SignOut(string baseUri)
        {
            // Signs out using the backend's own context rather than Connection's.
            _authWorker?.SignOut(baseUri, _backend?.Context);
        }

        private BackendVerifyResult VerifySettings(WebContext context, EAuthenticationAttemptSource attemptSource)
        {
            if (!Enabled)
            {
                return new BackendVerifyResult(BackendVerifyResultStatus.None, null);
            }
            
            // The throttler decides whether the worker actually runs; Connection is overwritten
            // with whatever the attempt returns, even null.
            var attemptResult = _authThrottler.Try(_authWorker, context, attemptSource);            

            Connection = attemptResult.Connection;

            if (_authCallbackAction != null)
            {
                Log.Info("BackendVerifier: performing auth callback action...");
                try
                {
                    // A failing callback is logged and does not stop the verify result from being
                    // returned.
                    _authCallbackAction();
                }
                catch (Exception e)
                {
                    Log.Error("BackendVerifier: OnAuthComplete callback failed", e);
                }
            }

            return attemptResult.VerifyResult;
        }

        private void Client_UnauthorizedExceptionOccurs(object sender, UnauthorizedExceptionEventArgs e)
        {
            Log.Warn("Client is unauthorized");
            // Re-verifying with the event's configuration may also promote its Basic type to Sso;
            // the handler reports back through the event args rather than a return value.
            var verifyResult = VerifySettings(e.Configuration, EAuthenticationAttemptSource.Background);
            e.WebContext = Connection?.Context;
            // When the verifier is disabled, Connection is already null and the status comes back
            // as None.
            e.Status = verifyResult?.Status ?? BackendVerifyResultStatus.None;
        }

        private WebContext CreateWebContext(bool needCachedCookies = true)
        {
            // The user agent is read from the injected client at creation time and is null if that
            // client has none.
            var context = new WebContext(UserAgent);
            if (CachedCookies != null & needCachedCookies)
            {
                context.Cookies.Add(CachedCookies);
            }

            return context;
        }
        
        #region IDisposable Support
        private bool _disposedValue; // To detect redundant calls

        protected virtual void Dispose(bool disposing)
        {
            if (!_disposedValue)
            {
                // The flag is set before unsubscribing, so a second Dispose call does nothing; the
                // disposing argument is not consulted.
                _disposedValue = true;
                Client.UnauthorizedExceptionOccurs -= Client_UnauthorizedExceptionOccurs;
            }
        }
        
        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }
        #endregion
    }
}
