/*
 * Adjusts node listings for work still queued in the task manager and for locally known nodes.
 * ApplyFilters first rewrites nodes with a pending rename to their destination path, then drops
 * nodes whose path has a pending delete. Because deletes are checked after renames, a delete
 * queued for a rename's destination also hides the renamed copy. RemoveDuplicates lets local
 * entries win over remote ones with the same path.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using CoreData.Common.Utils;
using CoreData.Desktop.Engine.Async;
using CoreData.Desktop.Engine.Async.Tasks;
using CoreData.Rest.Contracts.Nodes;

namespace CoreData.Desktop.Engine.Node
{
    public class NodeFilter : INodeFilter
    {
        private readonly ITaskManager _taskManager;
        private readonly IVirtualNodeController _virtualNodeController;

        public NodeFilter(ITaskManager taskManager, IVirtualNodeController virtualNodeController)
        {
            _taskManager = taskManager;
            _virtualNodeController = virtualNodeController;
        }

        /// <summary>
        /// Mutates remoteNodeList in place: every remote node whose Path equals some local node's
        /// Path is removed, while localNodeList is left unchanged.
        /// </summary>
        public void RemoveDuplicates(List<VirtualNode> remoteNodeList, List<VirtualNode> localNodeList)
        {
            localNodeList.ForEach((local) => remoteNodeList.RemoveAll((item) => item.Path == local.Path));
        }

        public List<VirtualNode> ApplyFilters(List<VirtualNode> nodes)
        {
            nodes = FilterRenamed(nodes);
            return FilterDeleted(nodes);
        }

        /// <summary>
        /// Keeps only nodes whose exact path matches no pending DeleteFileTask; a null list stays
        /// null.
        /// </summary>
        private List<VirtualNode> FilterDeleted(List<VirtualNode> nodes)
        {
            if (nodes == null)
            {
                return null;
            }

            var pendingDeletes = _taskManager.GetTasksInfo<DeleteFileTask>();
            return nodes.Where(node => pendingDeletes.All(info => info.CoredataTask.NodePath != node.Path)).ToList();
        }

        private List<VirtualNode> FilterRenamed(List<VirtualNode> nodes)
        {
            // Materialized once, so every node is compared against the same snapshot.
            var pendingRenames = _taskManager.GetTasksInfo<RenameFileTask>().ToList();
            if (pendingRenames.Count == 0)
            {
                return nodes;
            }

            // Reached only when renames are pending; with none, a null list was already returned
            // unchanged above.
            if (nodes == null)
            {
                return null;
            }

            var docs = new List<VirtualNode>();
            foreach (var node in nodes)
            {
                bool matchFound = false;
                foreach (var info in pendingRenames)
                {
                    // Matches by exact path and leaves the node itself untouched; a copy carries
                    // the destination path and name, e.g. "/docs/a.txt" renamed to "/docs/b.txt"
                    // yields a copy with Path "/docs/b.txt". No break follows, so two pending
                    // renames from the same source add two copies.
                    if (info.CoredataTask.SrcFileName == node.Path)
                    {
                        var dnode = _virtualNodeController.Copy(node);
                        dnode.Path = info.CoredataTask.DstFileName;
                        dnode.Name = PathInfoHelper.GetFileName(info.CoredataTask.DstFileName);
                        docs.Add(dnode);
                        matchFound = true;
                    }
                }

                if (!matchFound)
                {
                    docs.Add(node);
                }
            }

            return docs;
        }
    }
}
