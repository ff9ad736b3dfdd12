/*
 * Keeps nodes in an in-memory cache keyed by path. Each path holds the most recently added node
 * plus every added node with an Id, indexed by that Id. Add creates or updates the item for a path
 * and restarts its expiry. Lookup returns the latest node for an empty id or that node's own id,
 * and otherwise the indexed match. Delete removes one id and evicts the whole path once no indexed
 * ids remain.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Runtime.Caching;
using CoreData.Common;
using CoreData.Common.Config;
using CoreData.Common.Extensions;
using log4net;
using Newtonsoft.Json;

namespace CoreData.Desktop.Engine.Node.VersionCache
{
    public class VersionHistoryCache : IVersionHistoryCache
    {
        private static readonly ILog Log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        private readonly IConfiguration _configuration;

        private readonly MemoryCache _versionHistoryMemoryCache = new MemoryCache("VersionHistoryCache");

        public VersionHistoryCache(IConfiguration configuration)
        {
            _configuration = configuration;
        }

        public void Add(CoreData.Rest.Contracts.Nodes.VirtualNode node)
        {
            // Get yields null when the path is absent or its item has expired, so a fresh item is
            // built.
            var cacheNode = (VirtualNodeCacheItem)_versionHistoryMemoryCache.Get(node.Path);
            if (cacheNode == null)
            {
                cacheNode = new VirtualNodeCacheItem(node);
            }
            else
            {
                cacheNode.UpdateVirtualNode(node);
            }
            // Each Add resets the absolute expiry, so with VersionCacheLifeTime at 300 the path
            // stays cached 300 seconds after its last Add.
            var expire = DateTime.Now.AddSeconds(_configuration.VersionCacheLifeTime);
            _versionHistoryMemoryCache.Set(node.Path, cacheNode, expire);

            Log.Trace(() => $"Add: {node.Id} | {node.Path}\n\n{cacheNode.DisplayInfo}");
        }

        public CoreData.Rest.Contracts.Nodes.VirtualNode Lookup(string path, string id)
        {
            var cacheNode = (VirtualNodeCacheItem)_versionHistoryMemoryCache.Get(path);
            return cacheNode?.GetVirtualNode(id);
        }

        public void Delete(string path, string id)
        {
            var cacheNode = (VirtualNodeCacheItem)_versionHistoryMemoryCache.Get(path);
            // The path is evicted only when the id index is empty after the removal, even if the
            // latest node itself was never indexed.
            if (cacheNode != null && cacheNode.RemoveRemoteNodes(id))
            {
                _versionHistoryMemoryCache.Remove(path);
                Log.Trace("Remove cache item: " + path);
            }
        }

        /// <summary>
        /// Pairs the latest node for a path with a dictionary of nodes by Id; LocalNode is replaced
        /// by each update and is never cleared by removals.
        /// </summary>
        private class VirtualNodeCacheItem : IDisplayInfo
        {
            internal VirtualNodeCacheItem(CoreData.Rest.Contracts.Nodes.VirtualNode node)
            {
                UpdateVirtualNode(node);
            }

            private CoreData.Rest.Contracts.Nodes.VirtualNode LocalNode { get; set; }
            private IDictionary<string, CoreData.Rest.Contracts.Nodes.VirtualNode> RemoteNodes { get; } =
                new Dictionary<string, CoreData.Rest.Contracts.Nodes.VirtualNode>();

            public CoreData.Rest.Contracts.Nodes.VirtualNode GetVirtualNode(string id)
            {
                // An empty id, or the latest node's Id, selects LocalNode; any other unknown id
                // yields null.
                if (string.IsNullOrEmpty(id) || LocalNode.Id == id)
                {
                    Log.Trace(() => $"GetVirtualNode: LocalNode {id} | {LocalNode.Path}\n\n{DisplayInfo}");
                    return LocalNode;
                }

                RemoteNodes.TryGetValue(id, out var node);
                Log.Trace(() => $"GetVirtualNode: RemoteNodes {id} | {node?.Path ?? "<NULL>"}\n\n{DisplayInfo}");
                return node;
            }

            public void UpdateVirtualNode(CoreData.Rest.Contracts.Nodes.VirtualNode node)
            {
                LocalNode = node;
                // A node with an empty Id becomes LocalNode but is not indexed, so it becomes
                // unreachable once a later node replaces it.
                if (!string.IsNullOrEmpty(node.Id))
                {
                    RemoteNodes[node.Id] = node;
                }
            }

            public bool RemoveRemoteNodes(string id)
            {
                if (!string.IsNullOrEmpty(id) && RemoteNodes.ContainsKey(id))
                {
                    RemoteNodes.Remove(id);
                }
                Log.Trace($"Remove remote nodes: {id} | RemoteNodes.Count={RemoteNodes.Count}");

                // An empty or unknown id still returns true when the index is already empty.
                return RemoteNodes.Count == 0;
            }

            public string DisplayInfo
            {
                get
                {
                    var o = new
                    {
                        LocalNode = new {LocalNode.Id, LocalNode.Path},
                        RemoteNodes =
                            RemoteNodes.Values.Select(p => new {p.Id, p.Path}).ToArray()
                    };
                    return JsonConvert.SerializeObject(o, Formatting.Indented);
                }
            }
        }
    }
}
