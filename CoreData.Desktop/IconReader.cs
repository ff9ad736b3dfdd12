using CoreData.Common.Utils;
using log4net;
using System.Drawing;
using System.Runtime.InteropServices;
using System.Windows.Forms;

namespace CoreData.Desktop
{
    /// <summary>
    /// Gets shell icons through SHGetFileInfo. It returns managed clones, and their native handles
    /// are destroyed before return.
    /// </summary>
    public class IconReader
    {
        #region Enums

        /// <summary>
        /// These values only select options; the methods map them to SHGFI flags.
        /// </summary>
        public enum IconSize
        {
            /// <summary>
            /// Specify large icon - 32 pixels by 32 pixels.
            /// </summary>
            Large = 0,
            /// <summary>
            /// Specify small icon - 16 pixels by 16 pixels.
            /// </summary>
            Small = 1
        }

        /// <summary>
        /// Options to specify the type of folder icons.
        /// </summary>
        public enum FolderType
        {
            /// <summary>
            /// Specify open folder.
            /// </summary>
            Open = 0,
            /// <summary>
            /// Specify closed folder.
            /// </summary>
            Closed = 1
        }

        #endregion


        #region Methods

        public static Icon GetFileIcon(string name, IconSize size, bool linkOverlay)
        {
            var shfi = new WinApi.SHFILEINFO();

            // With SHGFI_USEFILEATTRIBUTES the shell uses the given name and attribute without
            // touching the disk. Name can therefore be a bare extension such as ".docx" or a path
            // that does not exist.
            uint flags = WinApi.SHGFI_ICON | WinApi.SHGFI_USEFILEATTRIBUTES;

            if (linkOverlay)
            {
                // Flags are combined with +=. This matches OR only because each SHGFI flag is a
                // distinct bit added at most once.
                flags += WinApi.SHGFI_LINKOVERLAY;
            }

            if (IconSize.Small == size)
            {
                flags += WinApi.SHGFI_SMALLICON;
            }

            // this is extension
            WinApi.SHGetFileInfo(name, WinApi.FILE_ATTRIBUTE_NORMAL, ref shfi, (uint)Marshal.SizeOf(shfi), flags);

            // This is not most elegant, but it is only way I can be sure that I destroy
            // Icon handle GDI+ does not owns handle that I give it directly.
            // By cloning it I make sure that I can destroy original icon wihout side effects.
            Icon icon = (Icon)Icon.FromHandle(shfi.hIcon).Clone();
            WinApi.DestroyIcon(shfi.hIcon); // Cleanup

            return icon;
        }

        public static Icon GetFolderIcon(IconSize size, FolderType folderType)
        {
            uint flags = WinApi.SHGFI_ICON | WinApi.SHGFI_USEFILEATTRIBUTES;

            if (FolderType.Open == folderType)
            {
                flags += WinApi.SHGFI_OPENICON;
            }

            if (IconSize.Small == size)
            {
                flags += WinApi.SHGFI_SMALLICON;
            }

            // Get the folder icon
            WinApi.SHFILEINFO shfi = new WinApi.SHFILEINFO();
            // A null path with the directory attribute yields the generic folder icon, not the
            // icon of a particular folder.
            WinApi.SHGetFileInfo(null, WinApi.FILE_ATTRIBUTE_DIRECTORY, ref shfi, (uint)Marshal.SizeOf(shfi), flags);

            Icon.FromHandle(shfi.hIcon);

            // This is not most elegant, but it is only way I can be sure that I destroy
            // Icon handle GDI+ does not owns handle that I give it directly.
            // By cloning it I make sure that I can destroy original icon wihout side effects.
            Icon icon = (Icon)Icon.FromHandle(shfi.hIcon).Clone();
            WinApi.DestroyIcon(shfi.hIcon); // Cleanup

            return icon;
        }

        #endregion
    }
}
