namespace CoreData.Engine.CDDS
{
	/// <summary>
	/// The Word automation calls used, on late-bound COM objects.
	/// </summary>
	public interface IWordMethods
	{
		object Start();

		object Open(object application, string fileName);

		object Compare(object application, object original, object revised);

		void SaveAs(object document, string fileName);

		void Close(object document);

		void Quit(object application);
	}
}
