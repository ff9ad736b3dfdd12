using Newtonsoft.Json;

namespace CoreData.Rest.Contracts
{
	/// <summary>
	/// Body of folder creation and of renames; unset fields are left out.
	/// </summary>
	public class V2DocumentOperation
	{
		[JsonProperty("title", NullValueHandling = NullValueHandling.Ignore)]
		public string Title { get; set; }

		[JsonProperty("parent", NullValueHandling = NullValueHandling.Ignore)]
		public string Parent { get; set; }

		[JsonProperty("filename", NullValueHandling = NullValueHandling.Ignore)]
		public string Filename { get; set; }
	}
}
