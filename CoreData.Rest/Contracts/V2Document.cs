using Newtonsoft.Json;

namespace CoreData.Rest.Contracts
{
	/// <summary>
	/// Answer of GET api/v2/docs/{id}/.
	/// </summary>
	public class V2Document
	{
		[JsonProperty("filename")]
		public string Filename { get; set; }
	}
}
