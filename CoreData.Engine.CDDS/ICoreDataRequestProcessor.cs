/*
 * Turns a request's JSON into a CDDSMessage, and carries out a message.
 */
namespace CoreData.Engine.CDDS
{
	public interface ICoreDataRequestProcessor
	{
		CDDSMessage Process(string json);

		void Process(CDDSMessage cddsMessage);
	}
}
