namespace CoreData.Rest.Services.Authentication
{
    /// <summary>
    /// How the web client authenticates each request: Basic sends the user name and password,
    /// every other protocol relies on the session and the Windows credentials.
    /// </summary>
    public class AuthenticationContext
    {
        public CoreData.Common.Authentication.AuthenticationType Protocol { get; set; }
        public string Username { get; set; }
        public string Password { get; set; }

        public static AuthenticationContext CreateBrowserSignInContext()
        {
            return new AuthenticationContext { Protocol = CoreData.Common.Authentication.AuthenticationType.Browser };
        }
    }
}
