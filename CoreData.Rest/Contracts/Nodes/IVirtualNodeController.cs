namespace CoreData.Rest.Contracts.Nodes
{
	/// <summary>
	/// One service that both holds the virtual nodes and builds new ones.
	/// </summary>
	public interface IVirtualNodeController : IVirtualNodeContainer, IVirtualNodeFactory
	{
	}
}
