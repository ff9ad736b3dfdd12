using System;

namespace CoreData.Engine.CDDS.Client
{
	/// <summary>
	/// This session's registration with a CDDS server shared by the sessions of a terminal server.
	/// </summary>
	public interface ICDDSClient : IDisposable
	{
		bool IsRegistered { get; }

		void Register();

		void Unregister();
	}
}
