/*
 * Contract for building virtual nodes from values, empty, or as copies.
 */
namespace CoreData.Rest.Contracts.Nodes
{
	public interface IVirtualNodeFactory
	{
		VirtualNode Create(string nodeType, string nodePath, string nodeName);
		VirtualNode Create();
		VirtualNode Copy(VirtualNode node);
	}
}
