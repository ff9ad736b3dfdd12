using System;
using System.Collections.Generic;
using Newtonsoft.Json;

namespace CoreData.Outlook.Addin.Contracts
{
    /// <summary>
    /// One mail as posted to the CoreData filing page; the field names are the page's JSON names.
    /// </summary>
    public class MailDocument
    {
        public string message_id { get; set; }
        public string subject { get; set; }
        public string title { get; set; }
        public DateTime sending_date { get; set; }
        public Core2Email sender { get; set; }
        public List<Core2Email> recipients { get; set; }
        public List<Core2Email> carbon_copies { get; set; }
        public List<CoreMailAttachment> attachments { get; set; }

        /// <summary>
        /// Set after a direct upload to blob storage; not posted otherwise.
        /// </summary>
        [JsonProperty("blob_name", NullValueHandling = NullValueHandling.Ignore)]
        public string BlobName { get; set; }

        [JsonProperty("digest", NullValueHandling = NullValueHandling.Ignore)]
        public string Digest { get; set; }

        /// <summary>
        /// The Outlook item the document came from, used to mark it filed.
        /// </summary>
        [JsonIgnore]
        public string EntryID { get; set; }

        /// <summary>
        /// The local .eml copy that is uploaded, or null when it could not be written.
        /// </summary>
        [JsonIgnore]
        public string FileName { get; set; }
    }
}
