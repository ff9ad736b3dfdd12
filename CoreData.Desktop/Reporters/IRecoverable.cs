/*
 * Contract for recovering a file by hand from its virtual path and a title.
 */
namespace CoreData.Desktop.Reporters
{
	public interface IRecoverable
	{
		void ManuallyRecoverFile(string virtualPath, string title);
	}
}
