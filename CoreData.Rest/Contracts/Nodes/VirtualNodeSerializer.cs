// JSON form of a node in the v2 API (GET api/v2/nav{/path}, GET api/v2/docs/{id}/target/):
//   {"id": "42", "parent_id": "7", "path": "/Projects/Plan.docx", "name": "Plan.docx",
//    "type": "File" | "Folder" | "Workspace" | other kinds, "version": "3", "snapshot_id": "9",
//    "digest": "<md5 hex>", "size": 1234, "access": 0..3 (1 read, 2 write), "attributes": 0 (Windows
//    file attribute bits), "virtual": false (true for navigation-only nodes), "created": ISO 8601,
//    "modified": ISO 8601 (content), "node_modified": ISO 8601 (metadata)}
// A folder listing (GET api/v2/nav/dir{/path}) is {"items": [node, ...]}.
// Missing fields take their defaults; names are matched without regard to case.
using System;
using System.Collections.Generic;
using System.Linq;
using CoreData.Common.Extensions;
using CoreData.Rest.Contracts.Data;
using CoreData.Rest.Contracts.Exceptions;
using log4net;
using Newtonsoft.Json;

namespace CoreData.Rest.Contracts.Nodes
{
    public class VirtualNodeSerializer : IVirtualNodeSerializer
    {
        private static readonly ILog Log = LogExtensions.GetCurrentClassLogger();

        private static readonly JsonSerializerSettings Settings = new JsonSerializerSettings
        {
            DateTimeZoneHandling = DateTimeZoneHandling.Local
        };

        /// <summary>
        /// Null for no data or data that cannot be read.
        /// </summary>
        public VirtualNode Deserialize(string json)
        {
            if (string.IsNullOrEmpty(json))
            {
                return null;
            }

            try
            {
                return ToNode(JsonConvert.DeserializeObject<NodeData>(json, Settings));
            }
            catch (JsonException e)
            {
                Log.Error("Unable to read node: " + json, e);
                return null;
            }
        }

        /// <summary>
        /// Throws NodeDataException when there is no listing, so a failed request does not read as
        /// an empty folder.
        /// </summary>
        public List<VirtualNode> DeserializeV2ApiNodes(string json)
        {
            if (string.IsNullOrEmpty(json))
            {
                throw new NodeDataException("No folder listing received");
            }

            NodeListData list;
            try
            {
                list = JsonConvert.DeserializeObject<NodeListData>(json, Settings);
            }
            catch (JsonException e)
            {
                throw new NodeDataException("Unable to read folder listing", e);
            }

            return (list?.Items ?? new List<NodeData>()).Where(n => n != null).Select(ToNode).ToList();
        }

        private static VirtualNode ToNode(NodeData data)
        {
            if (data == null)
            {
                return null;
            }

            return new VirtualNode
            {
                Id = data.Id,
                ParentId = data.ParentId,
                Path = data.Path,
                Name = data.Name,
                Type = data.Type,
                Version = data.Version,
                SnapshotId = data.SnapshotId,
                Digest = data.Digest,
                Size = data.Size,
                Access = data.Access,
                Attributes = data.Attributes,
                Virtual = data.Virtual,
                Created = data.Created,
                LastModified = data.Modified,
                NodeLastModified = data.NodeModified
            };
        }
    }
}
