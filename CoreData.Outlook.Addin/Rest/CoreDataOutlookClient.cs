/*
 * Extension methods on ICoreDataBackend for the Outlook add-in: project lists, lookup of filed
 * mails by message id and upload of a mail file. Lookups send relative URIs through Get with a
 * timeout of 45000 ms (45 s) and return the response's Items, or null when the response is null.
 */
using System;
using System.Collections.Generic;
using CoreData.Rest;
using CoreData.Rest.Contracts.Outlook;

namespace CoreData.Outlook.Addin.Rest
{
    public static class CoreDataOutlookClient
    {
        private const string UploadContentType = "message/rfc822";
        /// <summary>
        /// Five minutes in milliseconds: 5 × 60 × 1000 = 300000.
        /// </summary>
        private static readonly int UploadTimeout = (int) TimeSpan.FromMinutes(5).TotalMilliseconds;

        public static List<Project> GetRecentlyFiledProjects(this ICoreDataBackend coreData)
        {
            string uri = "api/v2/user/projects/recent/?last_filed";
            Projects result = coreData.Get<Projects>(uri, 45000);

            return result?.Items;
        }

        public static List<Project> GetRecentlyVisitedProjects(this ICoreDataBackend coreData)
        {
            string uri = "api/v2/user/projects/recent/";
            Projects result = coreData.Get<Projects>(uri, 45000);

            return result?.Items;
        }

        public static List<Project> GetFavoriteProjects(this ICoreDataBackend coreData)
        {
            string uri = "api/v2/user/projects/favorite/";
            Projects result = coreData.Get<Projects>(uri, 45000);

            return result?.Items;
        }

        public static List<CoredataDocument> FindMailById(this ICoreDataBackend coreData, string messageId)
        {
            string uri = "api/v2/files/?message_id=" + Uri.EscapeDataString(messageId);
            CoredataDocuments result = coreData.Get<CoredataDocuments>(uri, 45000);

            return result?.Items;
        }

        public static List<CoredataDocument> FindMailByIds(this ICoreDataBackend coreData, string messageId1, string messageId2)
        {
            // Each id is escaped separately, so a comma inside an id becomes %2C and only the
            // joining comma separates the two values, e.g. "<a@x>" and "b" give
            // message_id__in=%3Ca%40x%3E,b.
            string uri = "api/v2/files/?message_id__in=" + Uri.EscapeDataString(messageId1) + "," + Uri.EscapeDataString(messageId2);
            CoredataDocuments result = coreData.Get<CoredataDocuments>(uri, 45000);

            return result?.Items;
        }

        /// <summary>
        /// Unlike the lookups, this builds an absolute URI from BaseUri and sets the client's
        /// timeout to UploadTimeout before sending the file as message/rfc822. The message id
        /// travels as the key parameter.
        /// </summary>
        public static bool UploadMailDocument(this ICoreDataBackend coreData, string fileName, string messageId)
        {
            string uri = coreData.BaseUri +
                         "api/v2/files/upload/?filename=" + Uri.EscapeDataString(fileName) +
                         "&key=" + Uri.EscapeDataString(messageId);

            coreData.Client.SetTimeout(UploadTimeout);
            return coreData.Client.UploadFile(uri, fileName, UploadContentType,  coreData.Context);
        }
    }
}
