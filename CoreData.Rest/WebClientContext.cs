namespace CoreData.Rest
{
    /// <summary>
    /// What the client tells the server about itself, and the user name the server reports back.
    /// </summary>
    public class WebClientContext
    {
        public WebClientContext(string coreDataApp, string userAgent)
        {
            CoreDataApp = coreDataApp;
            UserAgent = userAgent;
        }

        /// <summary>
        /// Sent as X-Coredata-Application.
        /// </summary>
        public string CoreDataApp { get; }

        public string UserAgent { get; }

        /// <summary>
        /// The signed-in user's name as the server gives it (X-Remote-User-Name).
        /// </summary>
        public string RemoteUserName { get; set; }
    }
}
