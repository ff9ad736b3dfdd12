using System;
using System.Collections.Generic;
using System.IO;
using System.Windows.Forms;
using log4net;

namespace CoreData.Desktop
{
    /// <summary>
    /// Adds shell file icons to a pair of image lists, once per extension, and returns the index in
    /// the small list.
    /// </summary>
    public class IconListManager
    {
        private static readonly ILog Log = LogManager.GetLogger(typeof(IconListManager));

        private readonly Dictionary<string, int> _extensionIndexes = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
        private readonly ImageList _smallImageList;
        private readonly ImageList _largeImageList;

        public IconListManager(ImageList smallImageList, ImageList largeImageList)
        {
            _smallImageList = smallImageList;
            _largeImageList = largeImageList;
        }

        /// <summary>
        /// Returns -1 (no image) when the shell gives no icon, e.g. where there is no Windows shell.
        /// </summary>
        public int AddFileIcon(string filePath)
        {
            var extension = Path.GetExtension(filePath);
            if (_extensionIndexes.TryGetValue(extension, out var index))
            {
                return index;
            }

            try
            {
                var small = IconReader.GetFileIcon(filePath, IconReader.IconSize.Small, false);
                var large = IconReader.GetFileIcon(filePath, IconReader.IconSize.Large, false);
                _smallImageList.Images.Add(small);
                _largeImageList.Images.Add(large);
                index = _smallImageList.Images.Count - 1;
            }
            catch (Exception ex)
            {
                Log.Warn($"No shell icon for '{extension}' files", ex);
                index = -1;
            }

            _extensionIndexes.Add(extension, index);
            return index;
        }
    }
}
