using Microsoft.Office.Interop.Outlook;

namespace CoreData.Outlook.Addin
{
    /// <summary>
    /// Gives services created by the container access to the running add-in module.
    /// </summary>
    public interface IAddinModuleAdapter
    {
        AddinModule Module { get; set; }

        void FileMailItem(MailItem[] mailItems, string projectId, string type);

        NameSpace GetSession();

        void SetFolderName(string folderPath);
    }
}
