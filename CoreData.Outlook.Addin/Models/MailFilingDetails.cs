using System;
using System.Collections.Generic;
using CoreData.Common;
using CoreData.Outlook.Addin.Contracts;

namespace CoreData.Outlook.Addin.Models
{
    /// <summary>
    /// The mails of one filing and where the filing page for them is found.
    /// </summary>
    public class MailFilingDetails
    {
        public MailFilingDetails(List<MailDocument> mails, string type, string projectId)
        {
            Mails = mails;
            Type = type;
            ProjectId = projectId;
        }

        public List<MailDocument> Mails { get; }

        /// <summary>
        /// "incoming" or "outgoing".
        /// </summary>
        public string Type { get; }

        /// <summary>
        /// The chosen project, or null to let the user choose on the page.
        /// </summary>
        public string ProjectId { get; }

        /// <summary>
        /// Set once every mail's content has reached the server.
        /// </summary>
        public bool FilesUploaded { get; set; }

        /// <summary>
        /// Appended to the window caption.
        /// </summary>
        public string Title => Mails.Count == 1 ? $" - {Mails[0].title}" : $" - {Mails.Count} messages";

        /// <summary>
        /// The filing page, e.g. "https://host/outlook/file/?type=incoming&amp;project_id=42".
        /// </summary>
        public string GetUrl(string baseUrl)
        {
            var url = UrlHelper.BaseURI(baseUrl) + "outlook/file/?type=" + Uri.EscapeDataString(Type ?? string.Empty);
            if (!string.IsNullOrEmpty(ProjectId))
                url += "&project_id=" + Uri.EscapeDataString(ProjectId);
            return url;
        }
    }
}
