namespace CoreData.Outlook.Addin.Processors
{
    /// <summary>
    /// Watches the sent folders so that mails sent with "Send and File" are filed.
    /// </summary>
    public interface IOutlookFolderEvents
    {
        void AttachFolderEvents();

        void DetachFolderEvents();
    }
}
