/*
 * Keeps an in-memory record of virtual nodes keyed by their '/'-separated path. AddUpdateNode and
 * RemoveNode keep both dictionaries in step under the _nodeStore lock. Readers such as GetNode and
 * GetNodeChildren take no dictionary lock, and GetNodeChildren hands out copies so callers never
 * hold the live lists.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using CoreData.Common;
using CoreData.Rest.Contracts.Nodes;

namespace CoreData.Desktop.Engine.Local
{
    /// <summary>
    /// Two indexes: nodes by full path, and child lists by parent path. Changes to the dictionaries
    /// are made under one lock; each child list is also locked on its own.
    /// </summary>
    [DebuggerDisplay("{DisplayInfo}")]
    public class LocalStore : ILocalStore, IDisplayInfo
    {
        /// <summary>
        /// Maps a parent path to the nodes directly under it; AddUpdateNode keeps at most one node
        /// per path in each list.
        /// </summary>
        readonly Dictionary<string, List<VirtualNode>> _listStore = new Dictionary<string, List<VirtualNode>>();
        readonly Dictionary<string, VirtualNode> _nodeStore = new Dictionary<string, VirtualNode>();

        /// <summary>
        /// Drops the last '/'-separated segment: "/a/b/c" gives "/a/b", "/a/" gives "/a", and
        /// top-level "/a" and "/b" both map to the same parent key.
        /// </summary>
        private string GetParentPath(string fullpath)
        {
            string[] pathElements = fullpath.Split('/');
            return string.Join("/", pathElements, 0, pathElements.Length - 1);
        }

        /// <summary>
        /// Unlocks each node's content before deleting its local file; it enumerates _nodeStore
        /// directly, so the dictionary must not change while this runs.
        /// </summary>
        public void CleanupTempFiles()
        {
            foreach (VirtualNode node in _nodeStore.Values)
            {
                if (node.content != null) node.content.Locked = false;
                node.RemoveLocalFile();
            }
        }

        /// <summary>
        /// Returns null for an unknown path.
        /// </summary>
        public VirtualNode GetNode(string path)
        {
            VirtualNode value = null;
            _nodeStore.TryGetValue(path, out value);
            return value;
        }

        public List<VirtualNode> GetNodeChildren(string path)
        {
            List<VirtualNode> children = null;
            // An unknown parent path returns null, not an empty list.
            if (!_listStore.TryGetValue(path, out children)) return children;

            lock (children)
            {
                // A snapshot taken under the list's lock; later adds and removes do not show up in
                // it.
                return new List<VirtualNode>(children);
            }
        }

        /// <summary>
        /// Removes the node from _nodeStore and from its parent's child list and returns true if
        /// either held it; a list stored under the removed path itself, holding its children, is
        /// left in place.
        /// </summary>
        public bool RemoveNode(string path)
        {
            lock (_nodeStore)
            {
                bool nodeRemoved = _nodeStore.Remove(path);

                bool childRemoved = false;
                List<VirtualNode> nodeList = null;
                if (_listStore.TryGetValue(GetParentPath(path), out nodeList))
                {
                    lock (nodeList)
                    {
                        childRemoved = nodeList.RemoveAll(node => node.Path == path) > 0;
                    }
                }

                return nodeRemoved || childRemoved;
            }
        }

        /// <summary>
        /// Inserts or replaces by path in both indexes under the _nodeStore lock.
        /// </summary>
        public void AddUpdateNode(VirtualNode node)
        {
            lock (_nodeStore)
            {
                if (_nodeStore.ContainsKey(node.Path))
                {
                    _nodeStore[node.Path] = node;
                }
                else
                {
                    _nodeStore.Add(node.Path, node);
                }
            
                List<VirtualNode> childList = null;
                var parentPath = GetParentPath(node.Path);
                if (!_listStore.TryGetValue(parentPath, out childList))
                {
                    // The first child seen for this parent creates the list.
                    childList = new List<VirtualNode> {node};
                    _listStore.Add(parentPath, childList);                
                }
                else
                {
                    lock (childList)
                    {
                        // Dropping any entry with the same path before adding keeps one node per
                        // path and moves an updated node to the end of the list.
                        childList.RemoveAll(nd => nd.Path == node.Path);
                        childList.Add(node);
                    }
                    _listStore[parentPath] = childList;
                }
            }
        }

        #region DisplayInfo

        /// <summary>
        /// Debugger text: every parent key with its children's paths indented beneath it, then
        /// every key of _nodeStore.
        /// </summary>
        public string DisplayInfo
        {
            get
            {
                var paragraph = Environment.NewLine + "\t";
                var entryList = _listStore.Select(kv => kv.Key + ":" + paragraph + string.Join(paragraph, kv.Value.Select(n => n.Path)));
                var liststore = "LocalStore.ListStore:" + Environment.NewLine + String.Join(Environment.NewLine, entryList);
                var ids = _nodeStore.Select(kv => kv.Key ?? "");
                var nodestore = "LocalStore.NodeStore:" + Environment.NewLine + string.Join(Environment.NewLine, ids);

                return liststore + Environment.NewLine + nodestore;
            }
        }
        #endregion
    }
}
