using System;

namespace CoreData.Rest.Contracts.Exceptions
{
	/// <summary>
	/// The server's node data is missing or cannot be read.
	/// </summary>
	public class NodeDataException : Exception
	{
		public NodeDataException(string message, Exception innerException = null) : base(message, innerException) { }
	}
}
