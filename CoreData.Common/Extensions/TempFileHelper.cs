using System;
using System.Collections.Generic;
using System.Linq;

namespace CoreData.Common.Extensions
{
    /// <summary>
    /// Tells temporary files (editor lock and swap files, ignored extensions) from documents.
    /// </summary>
    public static class TempFileHelper
    {
        private static volatile HashSet<string> _ignoredExtensions = Parse(".tmp");

        /// <summary>
        /// Office owner files (~$x.docx), "~" files, LibreOffice locks (.~lock.x#) and files whose
        /// extension is ignored.
        /// </summary>
        public static bool IsTempFile(string fileName)
        {
            if (string.IsNullOrEmpty(fileName))
            {
                return false;
            }
            return fileName.StartsWith("~", StringComparison.Ordinal)
                   || fileName.StartsWith(".~lock.", StringComparison.Ordinal)
                   || _ignoredExtensions.Contains(System.IO.Path.GetExtension(fileName));
        }

        /// <summary>
        /// Takes a list such as "tmp; .bak, wbk".
        /// </summary>
        public static void SetIgnoredFileExtensions(string extensions)
        {
            _ignoredExtensions = Parse(extensions);
        }

        private static HashSet<string> Parse(string extensions)
        {
            var items = (extensions ?? string.Empty).Split(new[] { ';', ',', ' ' }, StringSplitOptions.RemoveEmptyEntries)
                .Select(e => e.StartsWith(".") ? e : "." + e);
            return new HashSet<string>(items, StringComparer.OrdinalIgnoreCase);
        }
    }
}
