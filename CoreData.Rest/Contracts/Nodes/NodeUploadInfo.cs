using Newtonsoft.Json;

namespace CoreData.Rest.Contracts.Nodes
{
	/// <summary>
	/// Answer of api/v3/blob/presigned-upload-url/: where to PUT the bytes and the blob name to
	/// register them under.
	/// </summary>
	public class NodeUploadInfo
	{
		[JsonProperty("presigned_url")]
		public string PresignedUrl { get; set; }

		[JsonProperty("blob_name")]
		public string BlobName { get; set; }
	}
}
