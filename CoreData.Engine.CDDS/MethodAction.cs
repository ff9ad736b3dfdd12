namespace CoreData.Engine.CDDS
{
	/// <summary>
	/// Methods a CDDS message may name; names are matched ignoring case.
	/// </summary>
	public enum MethodAction
	{
		UnknownMethod,
		OpenDocument,
		OpenFolder,
		DownloadAndCompare
	}
}
