using System.Threading.Tasks;

namespace CoreData.Engine.CDDS
{
	/// <summary>
	/// What each CDDS method does on this computer.
	/// </summary>
	public interface ICDDSStrategy
	{
		Task OpenDocument(CDDSMessage message);

		Task OpenFolder(CDDSMessage message);

		Task DownloadAndCompare(CDDSMessage message);
	}
}
