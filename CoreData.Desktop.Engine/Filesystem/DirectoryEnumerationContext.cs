/*
 * Walks a fixed list of a directory's child nodes with a cursor, handing them out one at a time,
 * optionally only those matching a wildcard mask. FindDocument looks one up by mask without moving
 * the cursor. A null list marks a failed query.
 */
using System.Collections.Generic;
using System.Linq;
using CoreData.Rest.Contracts.Nodes;
using System.Text.RegularExpressions;

namespace CoreData.Desktop.Engine.Filesystem
{
    public class DirectoryEnumerationContext
    {
        private List<VirtualNode> mFileList;
        private int mIndex;

        public bool QueryFailed => mFileList == null;

        /// <summary>
        /// Returns false once the cursor is past the end or the list is null.
        /// </summary>
        public bool GetNextFileInfo(out VirtualNode info)
        {
            bool rv = false;
            info = null;

            if (mFileList != null && mIndex < mFileList.Count)
            {
                // Give info about next file in the directory
                info = mFileList[mIndex];
                mIndex++;
                rv = true;
            }

            return rv;
        }

        /// <summary>
        /// Non-matching entries are consumed as well, so the cursor ends just past the match or at
        /// the end of the list.
        /// </summary>
        public bool GetNextFileInfo(out VirtualNode info, string Mask)
        {
            info = null;

            // The mask is matched with the IgnoreCase option.
            Wildcard wildcard = new Wildcard(Mask, RegexOptions.IgnoreCase);

            while (mFileList != null && mIndex < mFileList.Count)
            {
                info = mFileList[mIndex++];

                if (wildcard.IsMatch(info.Name))
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Scans from the start of the list whatever the cursor's position, and returns the first
        /// match.
        /// </summary>
        public bool FindDocument(out VirtualNode info, string mask)
        {
            info = null;

            Wildcard wildcard = new Wildcard(mask, RegexOptions.IgnoreCase);

            foreach (var child in mFileList)
            {
                if (wildcard.IsMatch(child.Name))
                {
                    info = child;
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// DirName is not stored.
        /// </summary>
        public DirectoryEnumerationContext(string DirName, List<VirtualNode> children)
        {
            mFileList = children;
            mIndex = 0;
        }
    }
}
