/*
 * One attachment's file name and size, as listed in a MailDocument.
 */
namespace CoreData.Outlook.Addin.Contracts
{
    public class CoreMailAttachment
    {
        public string filename { get; set; }
        public int size { get; set; }
    }
}
