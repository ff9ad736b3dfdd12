/*
 * Declares opening, checking and closing of files tracked by name.
 */
namespace CoreData.Desktop.Engine.Filesystem
{
    public interface IOpenFileManager
    {
        void OpenFile(string fileName);


        bool IsFileOpen(string fileName);


        void CloseFile(string fileName);
    }
}
