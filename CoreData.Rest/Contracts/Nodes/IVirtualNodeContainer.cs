/*
 * Contract for a tree of virtual nodes under Root, with adding and lookup by virtual path.
 */
using System.Collections.Generic;

namespace CoreData.Rest.Contracts.Nodes
{
	public interface IVirtualNodeContainer
	{
		VirtualNode Root { get; }

		void Initialize();

		void Add(VirtualNode node, string snapshotId = null);

		void Add(List<VirtualNode> nodes);

		VirtualNode FindByVirtualPath(string virtualPath);
	}
}
