/*
 * Contract for a worker acting on a WebContext: checking whether it is authenticated, restoring a
 * session, authenticating, validating the method against a base URI, and turning a status into a
 * BackendVerifyResult through PrepareResult. It also reports attempt state and whether automatic
 * or concurrent attempts are allowed.
 */
using CoreData.Common.Authentication;
using CoreData.Rest.Backend;

namespace CoreData.Rest.Services.Authentication
{
 public interface IAuthenticationWorker
 {
  AuthenticationDetails Details { get; }
  string AuthenticationUrl { get; }
  BackendVerifyResultStatus IsAuthenticated(WebContext context);
  bool TryRestoreSession(WebContext context);

  BackendVerifyResultStatus Authenticate(WebContext context);
  BackendVerifyResult PrepareResult(WebContext context, BackendVerifyResultStatus status);
  BackendVerifyResultStatus ValidateAuthMethod(WebContext context, string baseUri);
  EAuthenticationAttemptSource AuthAttemptSource { get; }
  void SetAuthenticationAttemptSource(EAuthenticationAttemptSource attemptSource);
  string Username { get; }
  void FlushStorage();
  bool IsAuthAttemptInProgress { get; }
  bool CanPerformAutomaticAuthAttempt { get; }
  bool ConcurrentAuthAllowed { get; }
  void SignOut(string baseUri, WebContext context);
 }
}
