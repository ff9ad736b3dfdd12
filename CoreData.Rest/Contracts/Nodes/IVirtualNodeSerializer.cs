/*
 * Contract for reading one virtual node or a V2 API node list from JSON.
 */
using System.Collections.Generic;

namespace CoreData.Rest.Contracts.Nodes
{
 public interface IVirtualNodeSerializer
 {
  VirtualNode Deserialize(string json);
  List<VirtualNode> DeserializeV2ApiNodes(string json);
 }
}
