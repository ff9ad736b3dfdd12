using System;
using System.Runtime.InteropServices;

namespace CoreData.Engine.CDDS
{
	/// <summary>
	/// Late-bound Word automation: no Word assembly is referenced, so Word is found by its ProgID.
	/// </summary>
	public sealed class WordMethods : IWordMethods
	{
		private const string ProgId = "Word.Application";

		public object Start()
		{
			var type = Type.GetTypeFromProgID(ProgId);
			if (type == null)
				throw new COMException("Microsoft Word is not installed");
			return Activator.CreateInstance(type);
		}

		// ConfirmConversions off, ReadOnly on.
		public object Open(object application, string fileName) => ((dynamic)application).Documents.Open(fileName, false, true);

		public object Compare(object application, object original, object revised) => ((dynamic)application).CompareDocuments(original, revised);

		public void SaveAs(object document, string fileName) => ((dynamic)document).SaveAs(fileName);

		public void Close(object document) => ((dynamic)document).Close(false);

		public void Quit(object application)
		{
			((dynamic)application).Quit(false);
			Marshal.FinalReleaseComObject(application);
		}
	}
}
