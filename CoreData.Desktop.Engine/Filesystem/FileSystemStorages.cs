using CoreData.Desktop.Engine.Local;
using CoreData.Desktop.Engine.Node.Cache;
using CoreData.Desktop.Engine.Node.VersionCache;
using CoreData.Rest.Contracts.Nodes;

namespace CoreData.Desktop.Engine.Filesystem
{
    public class FileSystemStorages : IFileSystemStorages
    {
        public FileSystemStorages(IVersionHistoryCache versionHistoryCache, ILocalStore localStore, ILocalRecoveryStore localRecoveryStore, INodeCache cache)
        {
            VersionHistoryCache = versionHistoryCache;
            LocalStore = localStore;
            LocalRecoveryStore = localRecoveryStore;
            Cache = cache;
        }

        public IVersionHistoryCache VersionHistoryCache { get; }
        public ILocalStore LocalStore { get; }
        public ILocalRecoveryStore LocalRecoveryStore { get; }
        public INodeCache Cache { get; }

        /// <summary>
        /// Drops the node from the local store and the cache and removes its local file.
        /// </summary>
        public void DeleteTempNode(VirtualNode node)
        {
            LocalStore.RemoveNode(node.Path);
            Cache.RemoveNode(node.Path);
            node.RemoveLocalFile();
        }
    }
}
