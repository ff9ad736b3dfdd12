/*
 * Obtains a backend verification result for a web context through a given worker.
 */
using CoreData.Rest.Backend;

namespace CoreData.Rest.Services.Authentication
{
 public interface IAuthenticationService
 {
  BackendVerifyResult GetBackend(WebContext context, IAuthenticationWorker worker);
 }
}
