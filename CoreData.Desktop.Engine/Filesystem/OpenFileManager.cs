using System;
using System.Collections.Generic;
using CoreData.Common.Utils;

namespace CoreData.Desktop.Engine.Filesystem
{
    /// <summary>
    /// The driver opens and closes names like "\a\b", while callers ask with virtual paths like
    /// "/a/b", so every name is kept in the virtual form.
    /// </summary>
    public class OpenFileManager : IOpenFileManager
    {
        private readonly HashSet<string> _openFiles = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        public void OpenFile(string fileName)
        {
            lock (_openFiles)
            {
                _openFiles.Add(PathInfoHelper.TransformPath(fileName));
            }
        }

        public bool IsFileOpen(string fileName)
        {
            lock (_openFiles)
            {
                return _openFiles.Contains(PathInfoHelper.TransformPath(fileName));
            }
        }

        public void CloseFile(string fileName)
        {
            lock (_openFiles)
            {
                _openFiles.Remove(PathInfoHelper.TransformPath(fileName));
            }
        }
    }
}
