/*
 * Compares two documents in one Word instance through IWordMethods. It opens both, saves the
 * comparison to resultFile, then closes the documents.
 */
namespace CoreData.Engine.CDDS
{
	public sealed class WordProcessor : IWordProcessor
	{
		private readonly IWordMethods _word;

		public WordProcessor(IWordMethods wordMethods)
		{
			_word = wordMethods;
		}

		public void Compare(string originalFile, string revisedFile, string resultFile)
		{
			var application = _word.Start();
			try
			{
				var original = _word.Open(application, originalFile);
				var revised = _word.Open(application, revisedFile);
				var comparison = _word.Compare(application, original, revised);
				_word.SaveAs(comparison, resultFile);
				_word.Close(comparison);
				_word.Close(revised);
				_word.Close(original);
			}
			finally
			{
				// This runs in finally, so Word is quit even when opening, comparing or saving
				// throws.
				_word.Quit(application);
			}
		}
	}
}
