/*
 * Declares a single check of whether a given full path can be supported.
 */
namespace CoreData.Desktop.Engine.Filesystem
{
    public interface IFileSystem
    {
        bool CanSupport(string fullpath);
    }
}
