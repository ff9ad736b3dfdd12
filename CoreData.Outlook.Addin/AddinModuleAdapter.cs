/*
 * Forwards mail filing, Outlook session lookup and folder-page naming to an AddinModule; reading
 * or setting Module while it is null throws ArgumentNullException.
 */
using Microsoft.Office.Interop.Outlook;

namespace CoreData.Outlook.Addin
{
    public class AddinModuleAdapter : IAddinModuleAdapter
    {
        private AddinModule _module;

        public AddinModule Module
        {
            get => _module ?? throw new System.ArgumentNullException("Module");
            set => _module = value ?? throw new System.ArgumentNullException("Module");
        }

        public void FileMailItem(MailItem[] mailItems, string projectId, string type)
        {
            Module.FileMailItem(mailItems, projectId, type);
        }
        public NameSpace GetSession()
        {
            return Module.OutlookApp.Session;
        }

        public void SetFolderName(string folderPath)
        {
            if (string.IsNullOrEmpty(folderPath))
                return;
            // A null or empty path leaves the name unchanged; otherwise only the first folder page
            // is renamed.
            Module.FolderPages[0].FolderName = folderPath;
        }
    }
}
