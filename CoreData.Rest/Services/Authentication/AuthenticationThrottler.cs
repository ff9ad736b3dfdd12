/*
 * Gates authentication attempts. Try checks that the network is reachable and refuses overlapping
 * or unrequested automatic attempts. When MaxAuthFailures is positive, it also asks a
 * per-throttler AuthConnection whether the current server and user have tries left, and only then
 * calls the authentication service. A valid result resets the try count and yields a
 * BackendConnection. A refusal yields AttemptResult.Empty, while an unreachable network yields a
 * ConnectionNotEstablished status instead.
 */
using System;
using CoreData.Common;
using CoreData.Common.Authentication;
using CoreData.Common.Config;
using CoreData.Common.Extensions;
using CoreData.Rest.Backend;
using log4net;
using WebRequest = System.Net.WebRequest;

namespace CoreData.Rest.Services.Authentication
{
    internal class AuthenticationThrottler
    {
        private static readonly ILog Log = LogExtensions.GetCurrentClassLogger();
        private readonly IConfiguration _configuration;
        private readonly IAuthenticationService _authService;
        /// <summary>
        /// Remembers only the last server and user tried, so switching to another pair starts a
        /// fresh count.
        /// </summary>
        private readonly AuthConnection _connections;

        public AuthenticationThrottler(IConfiguration configuration, IAuthenticationService authService)
        {
            _configuration = configuration;
            _authService = authService;
            _connections = new AuthConnection(_configuration);
        }

        /// <summary>
        /// A MaxAuthFailures of zero or less turns the failure count off, and attempts are then
        /// gated only by connectivity and the worker's own flags.
        /// </summary>
        private bool Active => _configuration.MaxAuthFailures > 0;

        public struct AttemptResult
        {
            /// <summary>
            /// Default value with both VerifyResult and Connection null, returned when an attempt
            /// is refused without contacting the service.
            /// </summary>
            public static readonly AttemptResult Empty = new AttemptResult();

            internal AttemptResult(BackendVerifyResult verifyResult, BackendConnection connection)
            {
                VerifyResult = verifyResult;
                Connection = connection;
            }

            public BackendVerifyResult VerifyResult { get; }
            public BackendConnection Connection { get; }
        }

        /// <summary>
        /// Checks run in order: connectivity, an attempt already in progress, permission for
        /// automatic retries, then the failure count. A manual source passes the third check even
        /// after a cancelled or ignored attempt, and ConcurrentAuthAllowed skips both the second
        /// and third checks.
        /// </summary>
        public AttemptResult Try(IAuthenticationWorker authWorker, WebContext context,
            EAuthenticationAttemptSource attemptSource)
        {
            if (!CheckForInternetConnection(url: _configuration.ConnectivityCheckUrl))
            {
                return new AttemptResult(
                    new BackendVerifyResult(BackendVerifyResultStatus.ConnectionNotEstablished, null), null);
            }

            if (authWorker.IsAuthAttemptInProgress && !authWorker.ConcurrentAuthAllowed)
            {
                Log.Info("Requesting auth attempt, but one is already in progress");
                return AttemptResult.Empty;
            }

            if (!authWorker.CanPerformAutomaticAuthAttempt && !attemptSource.IsManual() && !authWorker.ConcurrentAuthAllowed)
            {
                Log.Info("Previous auth attempt was either cancelled or ignored. User should manually authenticate to CoreData.");
                return AttemptResult.Empty;
            }

            // When throttling is active, CanTry runs only for an attempt that is made, so a
            // refused one uses no try; it performs its own connectivity check, so an active
            // throttler probes the network twice per attempt.
            if (Active && !_connections.CanTry(authWorker)) return AttemptResult.Empty;

            authWorker.SetAuthenticationAttemptSource(attemptSource);

            Log.Info($"Starting auth attempt requested by: {attemptSource} thread");
            var verifyResult = _authService.GetBackend(context, authWorker);
            Log.Info($"Auth attempt: {verifyResult?.Status}");
            // A null result from the service is treated as a failure and returned with a null
            // VerifyResult.
            if (verifyResult != null && verifyResult.IsValid)
            {
                // The username is kept for SSO or no-authentication setups only; for other
                // authentication types it is cleared.
                if (_configuration.Sso || _configuration.AuthenticationType == CoreData.Common.Authentication.AuthenticationType.NotUsed)
                {
                    _configuration.SsoUsername = authWorker.Username ?? string.Empty;
                }
                else
                {
                    _configuration.SsoUsername = string.Empty;
                }

                // Success restores the full count, so the next attempt for the same server and
                // user takes the decrementing branch of CanTry.
                _connections.ResetAttempts();
                return new AttemptResult(verifyResult,
                    new BackendConnection(verifyResult.Backend, context));
            }

            // A failure leaves the try count as CanTry set it, so repeated failures for one pair
            // eventually exhaust it.
            _configuration.SsoUsername = string.Empty;
            return new AttemptResult(verifyResult, null);
        }

        /// <summary>
        /// Any exception, including a timeout or an error status that GetResponse throws on, counts
        /// as no connection. The response is disposed as soon as it arrives, since only
        /// reachability matters.
        /// </summary>
        static bool CheckForInternetConnection(int timeoutMs = 10000, string url = null)
        {
            try
            {
                if (url == null) url = "http://www.gstatic.com/generate_204";
                var request = (System.Net.HttpWebRequest)WebRequest.Create(url);
                request.KeepAlive = false;
                request.Timeout = timeoutMs;
                using (request.GetResponse())
                    return true;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Holds one server-and-user pair with its remaining tries, and compares both strings
        /// case-insensitively.
        /// </summary>
        private class AuthConnection : IEquatable<AuthConnection>, IDisplayInfo
        {
            private readonly IConfiguration _config;
            private string _server;
            private string _user;
            private int _attemptsLeft;

            public string DisplayInfo => $"Server: {_server}; User: {_user}; Attempts left: {_attemptsLeft}";

            internal AuthConnection(IConfiguration config)
            {
                _config = config;
            }

            public void ResetAttempts()
            {
                _attemptsLeft = _config.MaxAuthFailures;
            }

            /// <summary>
            /// Example with MaxAuthFailures of 3: a new pair sets the count to 2 and allows the
            /// try. The next two same-pair tries lower it to 1, then 0, and are allowed. The fourth
            /// is refused with the warning, so three tries in a row pass.
            /// </summary>
            public bool CanTry(IAuthenticationWorker authWorker)
            {
                if (!CheckForInternetConnection(url: _config.ConnectivityCheckUrl))
                {
                    Log.Info("No internet connection. Auth attempt can not be performed: " + DisplayInfo);
                    return false;
                }
                else if (!SameConnection(authWorker.Details.Url, authWorker.Details.Context.Username))
                {
                    // A different server or user replaces the stored pair. This first try already
                    // counts, which is why one is subtracted.
                    _server = authWorker.Details.Url;
                    _user = authWorker.Details.Context.Username;
                    _attemptsLeft = _config.MaxAuthFailures - 1;
                    Log.Info("New connection attempt: " + DisplayInfo);
                    return true;
                }
                else if (authWorker.IsAuthAttemptInProgress)
                {
                    // An attempt already running for the same pair is refused without using up a
                    // try.
                    return false;
                }
                else if (_attemptsLeft <= 0)
                {
                    Log.Warn("There were too many failed connection attempts in a row: " + DisplayInfo);
                    return false;
                }
                else
                {
                    _attemptsLeft--;
                    Log.Info("Same auth connect attempt: " + DisplayInfo);
                    return true;
                }
            }

            public bool IsOtherConnection(IAuthenticationWorker authWorker)
            {
                return !SameConnection(authWorker.Details.Url, authWorker.Details.Context.Username);
            }

            private bool SameConnection(string server, string user)
            {
                return string.Equals(_server, server, StringComparison.OrdinalIgnoreCase)
                        && string.Equals(_user, user, StringComparison.OrdinalIgnoreCase);
            }

            /// <summary>
            /// Equality compares only server and user, not the remaining tries.
            /// </summary>
            public bool Equals(AuthConnection other)
            {
                return SameConnection(other._server, other._user);
            }
        }
    }
}
