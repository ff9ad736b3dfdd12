/*
 * Fake verifier for the settings tests. Every VerifySettings overload records a text form of its
 * arguments in Asked and answers with the current Status. All other members return fixed values or
 * do nothing.
 */
using System;
using System.Collections.Concurrent;
using System.Net;
using CoreData.Common.Authentication;
using CoreData.Common.Config;
using CoreData.Rest.Backend;

namespace CoreData.Tests.Settings
{
    /// <summary>Answers verification as the server would; records what it was asked.</summary>
    internal sealed class ServerAnswer : IBackendVerifier
    {
        /// <summary>
        /// Volatile because tests change it on the test thread while the monitor reads it from
        /// other threads.
        /// </summary>
        public volatile BackendVerifyResultStatus Status = BackendVerifyResultStatus.Authenticated;
        public readonly ConcurrentQueue<string> Asked = new ConcurrentQueue<string>();

        public CookieCollection CachedCookies { get; set; }
        public bool Enabled { get; set; } = true;
        public BackendConnection Connection => null;
        public bool IsAuthAttemptInProgress => false;

        /// <summary>
        /// Records URL, authentication type, user, password and source separated by spaces. The
        /// dialog test compares against this exact text.
        /// </summary>
        public BackendVerifyResult VerifySettings(string url, AuthenticationType authenticationType, string user, string pwd, EAuthenticationAttemptSource attemptSource) =>
            Answer($"{url} {authenticationType} {user} {pwd} {attemptSource}");

        /// <summary>
        /// These overloads record only the source name.
        /// </summary>
        public BackendVerifyResult VerifySettings(IConfiguration configuration, EAuthenticationAttemptSource attemptSource) => Answer(attemptSource.ToString());
        public BackendVerifyResult VerifySettings(EAuthenticationAttemptSource attemptSource) => Answer(attemptSource.ToString());

        private BackendVerifyResult Answer(string question)
        {
            Asked.Enqueue(question);
            // Every answer carries null as its second argument.
            return new BackendVerifyResult(Status, null);
        }

        public bool IsConnected() => false;
        public bool ValidateAuthMethod(string url, AuthenticationType authenticationType) => true;
        public bool TryRestoreSession() => false;
        public void FlushStorage() { }
        public void OnAuthComplete(Action callbackAction) { }
        public void CancelAuthAttempt() { }
        public void SignOut(string baseUri) { }
    }
}
