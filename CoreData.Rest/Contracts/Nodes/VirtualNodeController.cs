using System.Collections.Generic;
using CoreData.Common;

namespace CoreData.Rest.Contracts.Nodes
{
    /// <summary>
    /// Holds the virtual root and the nodes added to it by virtual path, and builds new nodes.
    /// Nodes made by Create or Copy are not held until they are added.
    /// </summary>
    public class VirtualNodeController : IVirtualNodeController
    {
        private readonly Dictionary<string, VirtualNode> _nodes = new Dictionary<string, VirtualNode>();

        public VirtualNode Root { get; private set; }

        /// <summary>
        /// Starts over with only a navigation-only root folder at "/".
        /// </summary>
        public void Initialize()
        {
            lock (_nodes)
            {
                _nodes.Clear();
                Root = Create(Constants.CoreFS.FolderType, "/", "");
                Root.Virtual = true;
                _nodes[Root.Path] = Root;
            }
        }

        public void Add(VirtualNode node, string snapshotId = null)
        {
            if (snapshotId != null)
            {
                node.SnapshotId = snapshotId;
            }

            lock (_nodes)
            {
                _nodes[node.Path] = node;
            }
        }

        public void Add(List<VirtualNode> nodes)
        {
            nodes.ForEach(node => Add(node));
        }

        public VirtualNode FindByVirtualPath(string virtualPath)
        {
            lock (_nodes)
            {
                return virtualPath != null && _nodes.TryGetValue(virtualPath, out var node) ? node : null;
            }
        }

        public VirtualNode Create(string nodeType, string nodePath, string nodeName)
        {
            return new VirtualNode { Type = nodeType, Path = nodePath, Name = nodeName };
        }

        public VirtualNode Create()
        {
            return new VirtualNode();
        }

        /// <summary>
        /// Copies the metadata and local state; the copy has no content and no pending timer.
        /// </summary>
        public VirtualNode Copy(VirtualNode node)
        {
            return node.CopyWithoutContent();
        }
    }
}
