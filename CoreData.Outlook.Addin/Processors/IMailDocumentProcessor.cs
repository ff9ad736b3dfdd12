using CoreData.Outlook.Addin.Models;
using CoreData.Rest;
using CoreData.Rest.Contracts.Outlook;
using Microsoft.Office.Interop.Outlook;

namespace CoreData.Outlook.Addin.Processors
{
    /// <summary>
    /// Links mail items to their documents on the server and keeps the filing marks on the mails.
    /// </summary>
    public interface IMailDocumentProcessor
    {
        CoredataDocument GetRemoteFiledDocument(ICoreDataBackend coredataProxy, MailItem mailItem, out string messageId);

        void SetMailDocument(MailItem mailItem, string messageId, CoredataDocument doc);

        void MarkFiled(MailItem mailItem, string messageId, CoreDocumentInfo coreDocumentInfo);

        void ClearMailItem(MailItem mailItem);

        CoreDocumentInfo? GetMailDocInfo(MailItem mail);
    }
}
