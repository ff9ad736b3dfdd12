using System;
using System.Net;
using static CoreData.Common.Constants;
using CoreData.Rest.Contracts.Nodes;
using Newtonsoft.Json;

namespace CoreData.Desktop.Engine.Async.Tasks
{
	[Serializable]
	[JsonObject(MemberSerialization = MemberSerialization.OptIn)]
	public class DeleteFileTask : BaseTask, ICoreDataRecoverableTask
	{
		/// <summary>
		/// Status codes this task lists through AcceptStatusCodes.
		/// </summary>
		private static readonly HttpStatusCode[] DeleteFileTaskAcceptStatusCodes =
		{
			HttpStatusCode.Gone      // 410
		};

		[JsonIgnore]
		public VirtualNode Node { get; set; }

		[JsonProperty]
		public string NodePath { get; set; }
		[JsonProperty]
		public bool IsFile { get; set; }
		/// <summary>
		/// This is not marked JsonProperty, so it is not stored. A reloaded task starts again from
		/// the protected constructor's value.
		/// </summary>
		public int RetryAttemptsLeft { get; set; }

		protected DeleteFileTask() : base()
		{
			//retriable server error code and application error code shouldn't repeated too many times
			//due to the repeatability of both errors
			//some error code which could be recovered only in few retries
			//has been listed in DeleteFileTaskAcceptStatusCodes
			RetryAttemptsLeft = 2;
		}

		public DeleteFileTask(VirtualNode node): this(node.Path)
		{
			Node = node;
		}

		public DeleteFileTask(string path) : this()
		{
			// The path is normalised to virtual separators so it compares against TransformPath
			// output in the pending-delete lookups.
			NodePath = path.Replace(CoreFS.SystemPathSeparator, CoreFS.VirtualPathSeparator);
		}

		public string VirtualPath
		{
			get { return NodePath; }
		}
		public HttpStatusCode[] AcceptStatusCodes
		{
			get { return DeleteFileTaskAcceptStatusCodes; }
		}
		public bool IsTerminalFailure
		{
			// Becomes true once RetryAttemptsLeft reaches zero or below, for example after two
			// decrements from the initial 2.
			get { return RetryAttemptsLeft <= 0; }
		}

		public override string ToString ()
		{
			return "Delete file " + NodePath;
		}

		public override bool Equals(object obj)
		{
			if (!base.Equals(obj)) return false;
			var task = obj as DeleteFileTask;
			if (task == null) return false;
			return task.NodePath == NodePath;
		}

		public override int GetHashCode()
		{
			var hash = base.GetHashCode();
			if (NodePath != null)
				hash ^= NodePath.GetHashCode();
			return hash;
		}
	}
}
