using System;
using Newtonsoft.Json;

namespace CoreData.Outlook.Addin.Contracts
{
    /// <summary>
    /// An address with its display name, as the filing page takes it.
    /// </summary>
    public class Core2Email
    {
        /// <summary>
        /// An empty address throws ArgumentNullException with the parameter name "email".
        /// </summary>
        public Core2Email(string email, string realName)
        {
            if (string.IsNullOrEmpty(email))
                throw new ArgumentNullException(nameof(email));
            Email = email;
            RealName = realName;
        }

        [JsonProperty("email")]
        public string Email { get; }

        [JsonProperty("real_name")]
        public string RealName { get; }
    }
}
