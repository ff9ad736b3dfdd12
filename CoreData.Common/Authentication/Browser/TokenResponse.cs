namespace CoreData.Common.Authentication.Browser
{
    /// <summary>
    /// Token pair returned by the browser sign-in, with the signed-in user's name.
    /// </summary>
    public class TokenResponse
    {
        public string access_token { get; set; }
        public string refresh_token { get; set; }
        public string user_name { get; set; }
    }
}
