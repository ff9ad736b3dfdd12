/*
 * A download of one node. It is not persistent, so it is never written to the saved queue and is
 * absent after a reload.
 */
using System;
using CoreData.Rest.Contracts.Nodes;


namespace CoreData.Desktop.Engine.Async.Tasks
{
	public class DownloadFileTask : BaseTask
	{
		public int StreamPosition { get; internal set; }
		public VirtualNode Node { get; internal set; }
		public DateTime LastNetworkActivity;

		public static readonly int BUFFER_SIZE = 65536;
		public override bool Persistent => false;

		public DownloadFileTask (VirtualNode node)
		{
			Node = node;
		}

		public override string ToString ()
		{
			return string.Format("Download {0}", Node.Path);
		}
	}
}
