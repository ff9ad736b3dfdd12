using Microsoft.Office.Interop.Outlook;

namespace CoreData.Outlook.Addin.Processors
{
    /// <summary>
    /// Reads and writes the text user properties of a mail item.
    /// </summary>
    public interface IMailItemProcessor
    {
        string GetProperty(MailItem mi, string propertyName);

        void SetProperty(MailItem mi, string propertyName, string value);
    }
}
