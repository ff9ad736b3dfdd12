using CoreData.Common.Authentication;

namespace CoreData.Rest.Services.Authentication
{
    /// <summary>
    /// Signs in with the Windows account of the current user. When the server does not accept it,
    /// it answers with its login page, which counts as not signed in.
    /// </summary>
    public class SsoAuthenticationWorker : BaseAuthenticationWorker
    {
        public SsoAuthenticationWorker(ICoreDataBackend backend, AuthenticationDetails authenticationDetails, IAuthenticationStateService authenticationStateService)
            : base(backend, authenticationDetails, authenticationStateService)
        {
        }

        protected override bool ParseLoginForm => true;
    }
}
