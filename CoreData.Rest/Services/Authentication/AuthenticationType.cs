/*
 * Lists the two authentication kinds a caller can choose between.
 */
namespace CoreData.Rest.Services.Authentication
{
    using Newtonsoft.Json;

    public enum AuthenticationType
    {
        /// <summary>
        /// As the first member, this is zero, so an unset value reads as BasicAuth.
        /// </summary>
        BasicAuth,
        SSO
    }
}
