using Microsoft.Office.Interop.Outlook;

namespace CoreData.Outlook.Addin
{
    /// <summary>
    /// Finds the SMTP address of a mail's sender and of its recipients, also for Exchange entries.
    /// </summary>
    public interface ISmtpAddressResolver
    {
        string GetSenderAddress(MailItem mi, bool logExtended = false);

        string GetRecipientAddress(Recipient recipient);
    }
}
