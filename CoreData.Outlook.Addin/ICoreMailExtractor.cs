using CoreData.Outlook.Addin.Contracts;
using Microsoft.Office.Interop.Outlook;

namespace CoreData.Outlook.Addin
{
    /// <summary>
    /// Reads what filing needs from an Outlook mail: its direction, its message ids and the
    /// document posted to CoreData.
    /// </summary>
    public interface ICoreMailExtractor
    {
        /// <summary>
        /// "outgoing" for a mail in its store's Sent Mail folder, otherwise "incoming".
        /// </summary>
        string DetectMessageType(MailItem mail);

        MailDocument ExtractMailDocument(MailItem mi);

        string ExtractLegacyMessageId(MailItem mi);

        string ExtractRegularMessageId(MailItem mail);
    }
}
