/*
 * Declares a cache of nodes keyed by server path, with display info through IDisplayInfo. Nodes
 * can be read from the cache, resolved with an optional useCache flag in sync and async forms, or
 * fetched with flags to resolve the parent and query the server. Children can be looked up,
 * refreshed or removed, and two async methods return a node after updating its snapshot id.
 */
using CoreData.Common;
using CoreData.Rest.Contracts.Nodes;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace CoreData.Desktop.Engine.Node.Cache
{
    /// <summary>
    /// Three-way result of the out-parameter child lookup, which can report not modified as well as
    /// a hit or a miss.
    /// </summary>
    public enum CacheLookupResult
    {
        CacheMiss,
        CacheHit,
        NotModified
    }


    public interface INodeCache: IDisplayInfo
    {
        void CleanupTempFiles();


        void CleanDirectoryCache();


        List<VirtualNode> GetNodeChildrenEx(string path);


        void UpdateDocumentCache(VirtualNode node);


        void UpdateDocumentCache(List<VirtualNode> nodes, string parentPath);


        /// <param name="nodePath">Fully qualified path on the server</param>
        /// <param name="children">Children found in the cache</param>
        CacheLookupResult GetNodeChildren(string nodePath, out List<VirtualNode> children);


        /// <param name="nodePath">Fully qualified path on the server</param>
        List<VirtualNode> GetNodeChildren(string nodePath);


        void InvalidateParentDirCache(VirtualNode oldNode, VirtualNode newNode);


        bool IsEntryExpired(string nodePath);


        VirtualNode GetNode(string nodePath);


        VirtualNode GetNode(string nodePath, bool resolveParent, bool queryServer);


        void ClearList();


        void Clear();


        List<VirtualNode> UpdateNodeChildren(string virtualPath);


        bool RemoveNode(string nodePath);


        bool RemoveNodes(string parentPath);
        bool RemoveNodesRecursively(string parentPath);


        VirtualNode ResolveNode(string nodePath);


        VirtualNode ResolveNode(string nodePath, bool useCache);


        Task<VirtualNode> ResolveNodeAsync(string nodePath, bool useCache);


        Task<VirtualNode> UpdateSnapshotIdAsync(string nodePath);

        Task<VirtualNode> UpdateCacheAndSnapshotIdAsync(string nodePath);
    }
}
