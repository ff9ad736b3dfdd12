namespace CoreData.Common.Utils
{
    /// <summary>
    /// Paths of the virtual drive: file system paths use '\', node paths '/' and start with '/'
    /// (the root is "/").
    /// </summary>
    public static class PathInfoHelper
    {
        private static readonly char[] Separators = { '\\', '/' };

        /// <summary>
        /// File system path to node path, e.g. "\ws\a.txt" gives "/ws/a.txt" and "" gives "/".
        /// </summary>
        public static string TransformPath(string path)
        {
            return "/" + (path ?? string.Empty).Replace('\\', '/').Trim('/');
        }

        /// <summary>
        /// Last name in the path, e.g. "\ws\a.txt" gives "a.txt".
        /// </summary>
        public static string GetFileName(string path)
        {
            if (string.IsNullOrEmpty(path))
            {
                return path;
            }
            var trimmed = path.TrimEnd(Separators);
            return trimmed.Substring(trimmed.LastIndexOfAny(Separators) + 1);
        }

        /// <summary>
        /// The path without its last name and separator, e.g. "\ws\a.txt" gives "\ws" and "\a.txt" gives "".
        /// </summary>
        public static string GetFolderName(string path)
        {
            if (string.IsNullOrEmpty(path))
            {
                return string.Empty;
            }
            var trimmed = path.TrimEnd(Separators);
            var index = trimmed.LastIndexOfAny(Separators);
            return index <= 0 ? string.Empty : trimmed.Substring(0, index);
        }

        /// <summary>
        /// Parent node path, e.g. "/ws/a.txt" gives "/ws"; a top-level path gives "", which has no parent.
        /// </summary>
        public static string GetParentPath(this string path) => GetFolderName(path);
    }
}
