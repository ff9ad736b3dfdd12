using System.Collections.Generic;

namespace CoreData.Rest.Contracts.Outlook
{
	/// <summary>
	/// A filed mail: {"id": "...", "project": project or null}.
	/// </summary>
	public class CoredataDocument
	{
		public string id { get; set; }
		public Project Project { get; set; }
	}

	/// <summary>
	/// Answer of the api/v2/files/?message_id lookups: {"items": [document, ...]}.
	/// </summary>
	public class CoredataDocuments
	{
		public List<CoredataDocument> Items { get; set; }
	}
}
