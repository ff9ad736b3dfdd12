/*
 * Signs a web session in against a server and checks whether the session is still signed in,
 * keeping the last outcome so later automatic attempts can be refused. The public Authenticate
 * marks the shared state service as busy, runs the overridable sign-in step (by default only a
 * session check), and records the status. PrepareResult turns that status into a result, fetching
 * an API token into the session's Authorization header when signed in. ValidateSession is the one
 * check behind sign-in, IsAuthenticated, TryRestoreSession and ValidateAuthMethod. It maps the
 * validation request to a status and records the user name the server reports.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using CoreData.Common;
using CoreData.Common.Authentication;
using CoreData.Common.Extensions;
using CoreData.Rest.Backend;
using HtmlAgilityPack;
using log4net;
using Newtonsoft.Json;

namespace CoreData.Rest.Services.Authentication
{
    /// <summary>
    /// Common sign-in steps. A session is valid when GET ValidateUrl answers 2xx (and, with
    /// ParseLoginForm, the answer is not a login page). After a successful sign-in the session
    /// gets an API token from api/v2/token/, sent as "Authorization: Token ..." with each request.
    /// </summary>
    public abstract class BaseAuthenticationWorker : IAuthenticationWorker
    {
        private static readonly ILog Log = LogExtensions.GetCurrentClassLogger();
        private const string TokenUrl = "api/v2/token/";

        private readonly IAuthenticationStateService _authenticationStateService;
        /// <summary>
        /// Holds the enum's default until the first Authenticate, and is read by
        /// CanPerformAutomaticAuthAttempt.
        /// </summary>
        private BackendVerifyResultStatus _lastStatus;
        /// <summary>
        /// Stays null until a validation answer carries a non-empty remote user name header; later
        /// answers without that header keep the earlier name.
        /// </summary>
        private string _remoteUserName;

        protected BaseAuthenticationWorker(ICoreDataBackend backend, AuthenticationDetails authenticationDetails, IAuthenticationStateService authenticationStateService)
        {
            Backend = backend;
            Details = authenticationDetails;
            _authenticationStateService = authenticationStateService;
        }

        protected ICoreDataBackend Backend { get; }

        public AuthenticationDetails Details { get; }

        public string AuthenticationUrl => Details.Url;

        public EAuthenticationAttemptSource AuthAttemptSource { get; private set; }

        /// <summary>
        /// The name the server reported for the session, else the one signed in with.
        /// </summary>
        public string Username => _remoteUserName ?? Details.Context.Username;

        public bool IsAuthAttemptInProgress => _authenticationStateService.IsAuthAttemptInProgress;

        /// <summary>
        /// After a cancelled, ignored or declined attempt only the user may start the next one.
        /// </summary>
        public bool CanPerformAutomaticAuthAttempt => _lastStatus != BackendVerifyResultStatus.Cancelled &&
                                                      _lastStatus != BackendVerifyResultStatus.Ignored &&
                                                      _lastStatus != BackendVerifyResultStatus.Declined;

        public bool ConcurrentAuthAllowed => CanPerformConcurrentAuthAttempt;

        /// <summary>
        /// Subclasses return false to refuse parallel sign-in attempts; ConcurrentAuthAllowed
        /// exposes this value.
        /// </summary>
        protected virtual bool CanPerformConcurrentAuthAttempt => true;

        protected virtual string ValidateUrl => "api/auth/validate/";

        /// <summary>
        /// When true, a validation answer that is an HTML login form counts as not signed in.
        /// </summary>
        protected virtual bool ParseLoginForm => false;

        public void SetAuthenticationAttemptSource(EAuthenticationAttemptSource attemptSource)
        {
            AuthAttemptSource = attemptSource;
        }

        public BackendVerifyResultStatus Authenticate(WebContext context)
        {
            // The busy flag goes up before the attempt and comes down in the finally, so an
            // exception cannot leave it set. CurrentAttemptSource is not reset afterwards.
            _authenticationStateService.IsAuthAttemptInProgress = true;
            _authenticationStateService.CurrentAttemptSource = AuthAttemptSource;
            try
            {
                // The status is stored before logging so CanPerformAutomaticAuthAttempt reflects
                // it even if the caller ignores the return value.
                _lastStatus = Authenticate(context, Details.Url);
                Log.Info($"Authenticate {Details.Url} ({Details.Context.Protocol}): {_lastStatus}");
                return _lastStatus;
            }
            finally
            {
                _authenticationStateService.IsAuthAttemptInProgress = false;
            }
        }

        /// <summary>
        /// Subclasses override this to perform the actual sign-in.
        /// </summary>
        protected virtual BackendVerifyResultStatus Authenticate(WebContext context, string baseUri)
        {
            return ValidateSession(context);
        }

        public BackendVerifyResult PrepareResult(WebContext context, BackendVerifyResultStatus status)
        {
            if (status != BackendVerifyResultStatus.Authenticated)
            {
                return new BackendVerifyResult(status, null);
            }

            // A null from PrepareTokenResult means the session is ready and the result carries
            // Backend. A failed token fetch yields AuthenticationFailed with no backend, even
            // though the session check passed.
            return PrepareTokenResult(context) ?? new BackendVerifyResult(status, Backend);
        }

        /// <summary>
        /// Null when the session is ready, otherwise the failed result.
        /// </summary>
        protected virtual BackendVerifyResult PrepareTokenResult(WebContext context)
        {
            return SetTokenAuthentication(context) ? null : new BackendVerifyResult(BackendVerifyResultStatus.AuthenticationFailed, null);
        }

        protected virtual bool SetTokenAuthentication(WebContext context)
        {
            try
            {
                // The token request goes through the same WebContext, so it is sent with the
                // session's cookies and headers.
                using (var response = Backend.Client.HttpRequest(HttpMethod.GET, Details.Url + TokenUrl, context, reprocessUnauthorizedException: false))
                using (var stream = response.GetResponseStream())
                using (var reader = new StreamReader(stream))
                {
                    // A body of JSON null deserializes to null. A missing "token" key or an empty
                    // value also fails. For example, {"token":"abc"} gives the header "Token abc".
                    var token = JsonConvert.DeserializeObject<Dictionary<string, string>>(reader.ReadToEnd());
                    if (token == null || string.IsNullOrEmpty(token.TryGetValue("token", out var value) ? value : null))
                    {
                        return false;
                    }

                    // The context is locked because other code reads and changes the same headers
                    // and cookies under that lock.
                    lock (context)
                    {
                        context.Headers[HttpRequestHeader.Authorization] = "Token " + value;
                    }
                    return true;
                }
            }
            catch (Exception e)
            {
                // Any failure, whether network, parse or a non-string JSON value, is logged and
                // reported as false rather than thrown.
                Log.Warn("Unable to get an API token from " + Details.Url, e);
                return false;
            }
        }

        /// <summary>
        /// Authenticated for a 2xx answer, AuthenticationFailed for 401/403, NoAuthenticatedData for
        /// a redirect or a login page, NoConnection when the server cannot be reached.
        /// </summary>
        protected BackendVerifyResultStatus ValidateSession(WebContext context)
        {
            try
            {
                using (var response = Backend.Client.HttpRequest(HttpMethod.GET, Details.Url + ValidateUrl, context, reprocessUnauthorizedException: false))
                {
                    // Only answers that arrive without an exception reach this point; 401 and 403
                    // are told apart in the catch below.
                    if (!response.StatusCode.Is2xx())
                    {
                        return BackendVerifyResultStatus.NoAuthenticatedData;
                    }

                    // IsLoginForm reads the response body, so it runs only for subclasses that
                    // enable ParseLoginForm.
                    if (ParseLoginForm && IsLoginForm(response))
                    {
                        return BackendVerifyResultStatus.NoAuthenticatedData;
                    }

                    var remoteUserName = response.Headers.Get(Constants.HttpHeaderKeys.RemoteUserNameKey);
                    if (!string.IsNullOrEmpty(remoteUserName))
                    {
                        _remoteUserName = remoteUserName;
                        // The name is also copied to the backend's client, so other users of that
                        // client see the same name as Username does.
                        Backend.Client.Client.RemoteUserName = remoteUserName;
                    }
                    return BackendVerifyResultStatus.Authenticated;
                }
            }
            catch (Exception e)
            {
                // The synchronous client call hands its errors over wrapped in an AggregateException.
                var status = (((e as AggregateException)?.InnerException ?? e) as WebException)?.Response is HttpWebResponse response ? response.StatusCode : (HttpStatusCode?)null;
                // Only 401 and 403 count as a refused sign-in. Any other status, or an exception
                // with no HTTP response, is logged and becomes NoConnection.
                if (status == HttpStatusCode.Unauthorized || status == HttpStatusCode.Forbidden)
                {
                    return BackendVerifyResultStatus.AuthenticationFailed;
                }

                Log.Warn("Unable to validate the session at " + Details.Url, e);
                return BackendVerifyResultStatus.NoConnection;
            }
        }

        private static bool IsLoginForm(HttpWebResponse response)
        {
            using (var reader = new StreamReader(response.GetResponseStream()))
            {
                var html = new HtmlDocument();
                html.LoadHtml(reader.ReadToEnd());
                // A password input at any depth inside any form marks the page as a login page,
                // e.g. <form><div><input type='password'/></div></form>.
                return html.DocumentNode.SelectSingleNode("//form//input[@type='password']") != null;
            }
        }

        public BackendVerifyResultStatus IsAuthenticated(WebContext context)
        {
            return ValidateSession(context);
        }

        public virtual bool TryRestoreSession(WebContext context)
        {
            return ValidateSession(context) == BackendVerifyResultStatus.Authenticated;
        }

        /// <summary>
        /// Validated when the server accepts this sign-in method.
        /// </summary>
        public BackendVerifyResultStatus ValidateAuthMethod(WebContext context, string baseUri)
        {
            // The check runs with this worker's own sign-in details on the shared client, whatever
            // the client was using before.
            var previous = Backend.Client.Authentication;
            Backend.Client.Authentication = Details.Context;
            try
            {
                var status = ValidateSession(context);
                // Success is reported as Validated so callers can tell a method check from a real
                // sign-in; every other status passes through unchanged.
                return status == BackendVerifyResultStatus.Authenticated ? BackendVerifyResultStatus.Validated : status;
            }
            finally
            {
                // If the client had no authentication before, it keeps this worker's details after
                // the check.
                Backend.Client.Authentication = previous ?? Details.Context;
            }
        }

        /// <summary>
        /// Nothing is stored by the common steps.
        /// </summary>
        public virtual void FlushStorage()
        {
        }

        /// <summary>
        /// Forgets the session's cookies and headers.
        /// </summary>
        public virtual void SignOut(string baseUri, WebContext context)
        {
            // A null context is accepted and does nothing.
            context?.Clean();
        }
    }
}
