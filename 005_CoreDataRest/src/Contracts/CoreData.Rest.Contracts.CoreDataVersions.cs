namespace CoreData.Rest.Contracts
{
	/// <summary>
	/// Keys for IsSupportedVersion, one per client kind that has a minimum server version.
	/// </summary>
	public enum CoreDataVersions
	{
		CoreData,
		PriviDor,
		CoreDataOutlook
	}
}
