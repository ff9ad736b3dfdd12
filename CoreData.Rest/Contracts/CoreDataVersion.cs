using System;
using System.Collections.Generic;

namespace CoreData.Rest.Contracts
{
	/// <summary>
	/// Answer of GET api/v2/version/: "api" holds the server's API version, and "CoreData",
	/// "PriviDor" and "CoreDataOutlook" the lowest version the server supports of each client.
	/// </summary>
	public class CoreDataVersion
	{
		private readonly Dictionary<string, string> _versions;

		public CoreDataVersion(Dictionary<string, string> versions)
		{
			_versions = new Dictionary<string, string>(versions ?? new Dictionary<string, string>(), StringComparer.OrdinalIgnoreCase);
		}

		public string ApiVersion => Get("api");

		/// <summary>
		/// Null when the server does not name one.
		/// </summary>
		public string GetMinimumVersion(CoreDataVersions key) => Get(key == CoreDataVersions.PriviDor ? nameof(CoreDataVersions.PriviDor)
			: key == CoreDataVersions.CoreDataOutlook ? nameof(CoreDataVersions.CoreDataOutlook) : nameof(CoreDataVersions.CoreData));

		private string Get(string key) => _versions.TryGetValue(key, out var value) ? value : null;
	}
}
