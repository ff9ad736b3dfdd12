/*
 * Groups the stores a filesystem draws on: version history cache, local store, local recovery
 * store and node cache, plus deletion of a temporary node.
 */
using CoreData.Desktop.Engine.Local;
using CoreData.Desktop.Engine.Node.Cache;
using CoreData.Rest.Contracts.Nodes;

namespace CoreData.Desktop.Engine.Filesystem
{
    public interface IFileSystemStorages
    {
        Node.VersionCache.IVersionHistoryCache VersionHistoryCache { get; }

        ILocalStore LocalStore { get; }
        ILocalRecoveryStore LocalRecoveryStore { get; }


        INodeCache Cache { get; }


        void DeleteTempNode(VirtualNode node);
    }
}
