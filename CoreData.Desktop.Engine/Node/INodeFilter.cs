/*
 * Declares filtering of node lists and removal of duplicates between a remote and a local list.
 */
using CoreData.Rest.Contracts.Nodes;
using System.Collections.Generic;

namespace CoreData.Desktop.Engine.Node
{
	public interface INodeFilter
	{
		void RemoveDuplicates(List<VirtualNode> remoteNodeList, List<VirtualNode> localNodeList);


		List<VirtualNode> ApplyFilters(List<VirtualNode> nodes);
	}
}
