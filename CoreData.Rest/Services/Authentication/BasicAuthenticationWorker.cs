using CoreData.Common.Authentication;
using CoreData.Rest.Backend;

namespace CoreData.Rest.Services.Authentication
{
    /// <summary>
    /// Signs in with a user name and password, which the web client sends with every request
    /// (Authorization: Basic), so the session needs no API token.
    /// </summary>
    public class BasicAuthenticationWorker : BaseAuthenticationWorker
    {
        public BasicAuthenticationWorker(ICoreDataBackend backend, AuthenticationDetails authenticationDetails, IAuthenticationStateService authenticationStateService)
            : base(backend, authenticationDetails, authenticationStateService)
        {
        }

        protected override BackendVerifyResult PrepareTokenResult(WebContext context)
        {
            return null;
        }
    }
}
