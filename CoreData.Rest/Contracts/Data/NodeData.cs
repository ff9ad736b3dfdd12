/*
 * Json.NET fills these classes from the v2 API's node answers. NodeData holds one node's identity,
 * path, version, digest, size, rights and times. NodeListData holds a folder listing as a list of
 * them.
 */
using System;
using System.Collections.Generic;
using Newtonsoft.Json;

namespace CoreData.Rest.Contracts.Data
{
	/// <summary>
	/// A node as the v2 API sends it (api/v2/nav, api/v2/docs/{id}/target/).
	/// </summary>
	public class NodeData
	{
		[JsonProperty("id")] public string Id { get; set; }
		[JsonProperty("parent_id")] public string ParentId { get; set; }
		[JsonProperty("path")] public string Path { get; set; }
		[JsonProperty("name")] public string Name { get; set; }
		[JsonProperty("type")] public string Type { get; set; }
		[JsonProperty("version")] public string Version { get; set; }
		[JsonProperty("snapshot_id")] public string SnapshotId { get; set; }
		[JsonProperty("digest")] public string Digest { get; set; }
		[JsonProperty("size")] public long Size { get; set; }
		[JsonProperty("access")] public byte Access { get; set; }
		[JsonProperty("attributes")] public uint Attributes { get; set; }
		[JsonProperty("virtual")] public bool Virtual { get; set; }
		/// <summary>
		/// A date the answer leaves out stays at DateTime.MinValue, since nothing else sets it.
		/// </summary>
		[JsonProperty("created")] public DateTime Created { get; set; }
		[JsonProperty("modified")] public DateTime Modified { get; set; }
		[JsonProperty("node_modified")] public DateTime NodeModified { get; set; }
	}

	/// <summary>
	/// A folder listing as the v2 API sends it (api/v2/nav/dir).
	/// </summary>
	public class NodeListData
	{
		/// <summary>
		/// Null when the answer has no "items" key, because the list is never initialized.
		/// </summary>
		[JsonProperty("items")] public List<NodeData> Items { get; set; }
	}
}
