/*
 * Declares creating a delayed rename for a node and aborting one by source name, document ID or
 * destination name. Each abort returns a bool, and queued renames can be found by destination.
 */
using System.Collections.Generic;
using CoreData.Desktop.Engine.Async.Tasks;
using CoreData.Rest.Contracts.Nodes;

namespace CoreData.Desktop.Engine.Filesystem
{
    public interface IDelayedRenameManager
    {
        void Create(VirtualNode srcNode, string newFileName);
        bool Abort(string srcFileName);
        bool AbortById(string docId);
        bool AbortByDst(string dstFileName);

        IEnumerable<TaskInfo<RenameFileTask>> FindByDst(string dstFileName);
    }
}
