/*
 * Base address, web context and client authentication are all replaced before Authenticate runs,
 * and Authenticate's status goes straight to PrepareResult, whose value is returned unchanged.
 */
using CoreData.Rest.Backend;

namespace CoreData.Rest.Services.Authentication
{
    /// <summary>
    /// Points the backend at the worker's server and session, then signs in.
    /// </summary>
    public class AuthenticationService : IAuthenticationService
    {
        private readonly ICoreDataBackend _backend;

        public AuthenticationService(ICoreDataBackend backend)
        {
            _backend = backend;
        }

        public BackendVerifyResult GetBackend(WebContext context, IAuthenticationWorker worker)
        {
            // Each call overwrites whatever an earlier sign-in left on the backend.
            _backend.BaseUri = worker.Details.Url;
            _backend.Context = context;
            _backend.Client.Authentication = worker.Details.Context;

            var status = worker.Authenticate(context);
            return worker.PrepareResult(context, status);
        }
    }
}
