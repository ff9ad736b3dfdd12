using System;

namespace CoreData.Rest.Contracts.Nodes
{
	/// <summary>
	/// Rights the server grants on a node, kept in VirtualNode.Access as a byte.
	/// </summary>
	[Flags]
	public enum CoreDataFileAccess : byte
	{
		None = 0,
		Read = 1,
		Write = 2,
		ReadWrite = Read | Write
	}
}
