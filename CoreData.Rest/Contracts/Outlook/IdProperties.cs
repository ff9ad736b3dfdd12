using System;

namespace CoreData.Rest.Contracts.Outlook
{
	/// <summary>
	/// The properties of a mail its message id is made from.
	/// </summary>
	public class IdProperties
	{
		public string Subject { get; set; }
		public string BodyBase64 { get; set; }
		public DateTime Created { get; set; }
		public AttachmentInfo[] Attachments { get; set; }
	}

	public class AttachmentInfo
	{
		public string Filename { get; set; }
		public string Size { get; set; }
	}
}
