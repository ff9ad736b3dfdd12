using CoreData.Common;

namespace CoreData.Desktop.Engine.Filesystem
{
    /// <summary>
    /// Supports the paths the standard Windows calls can open: at most MaxPathLimitOsStandard
    /// characters, counting the drive ("X:") for a name given without one.
    /// </summary>
    public class OsStandardFileSystem : IFileSystem
    {
        public bool CanSupport(string fullpath)
        {
            if (string.IsNullOrEmpty(fullpath))
            {
                return true;
            }
            var length = fullpath.Length + (fullpath.Length > 1 && fullpath[1] == ':' ? 0 : 2);
            return length <= Constants.CoreFS.MaxPathLimitOsStandard;
        }
    }
}
