/*
 * Declares how backend connection settings are verified and the authenticated session is managed:
 * verifying from explicit values, from a configuration or from current state, restoring, flushing
 * or signing out of a session, and waiting on or cancelling an authentication attempt.
 */
using CoreData.Common;
using CoreData.Common.Authentication;
using CoreData.Common.Config;
using System.Net;

namespace CoreData.Rest.Backend
{
	public interface IBackendVerifier
	{
		CookieCollection CachedCookies { get; set; }
		bool Enabled { get; set; }
		BackendConnection Connection { get; }

		/// <summary>
		/// The overloads take settings as explicit values, as a configuration, or not at all; each
		/// takes the source of the attempt.
		/// </summary>
		BackendVerifyResult VerifySettings(string url, AuthenticationType authenticationType, string user, string pwd, EAuthenticationAttemptSource attemptSource);
		BackendVerifyResult VerifySettings(IConfiguration configuration, EAuthenticationAttemptSource attemptSource);
		BackendVerifyResult VerifySettings(EAuthenticationAttemptSource attemptSource);

		bool ValidateAuthMethod(string url, AuthenticationType authenticationType);

		bool IsConnected();
		bool TryRestoreSession();
		void FlushStorage();

		void OnAuthComplete(System.Action callbackAction);
		void CancelAuthAttempt();
		bool IsAuthAttemptInProgress { get; }
		void SignOut(string baseUri);
	}
}
