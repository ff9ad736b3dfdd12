namespace CoreData.Rest.Contracts
{
	/// <summary>
	/// Keys for IsSupportedVersion, one per client kind that has a minimum server version.
	/// </summary>
	public enum CoreDataVersions
	{
		CoreData,
		PriviDor,
		CoreDataOutlook,
		// Names the desktop program and the Outlook add-in use for their own kinds.
		Desktop = CoreData,
		Api = CoreDataOutlook
	}
}
