using System.Net;

namespace CoreData.Engine.CDDS
{
	public interface ICDDSSubscriber
	{
		/// <summary>
		/// Handles a valid request and returns the HTTP status the server replies with.
		/// </summary>
		HttpStatusCode NotifyMessage(CDDSRequest request);
	}
}
