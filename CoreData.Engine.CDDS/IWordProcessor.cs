namespace CoreData.Engine.CDDS
{
	public interface IWordProcessor
	{
		/// <summary>
		/// Has Word compare two documents and save the marked-up result.
		/// </summary>
		void Compare(string originalFile, string revisedFile, string resultFile);
	}
}
