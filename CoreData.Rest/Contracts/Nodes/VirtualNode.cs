using System;
using CoreData.Common;
using Newtonsoft.Json;

namespace CoreData.Rest.Contracts.Nodes
{
	/// <summary>
	/// A document, folder or workspace of the virtual drive: the server's metadata plus the local
	/// state of the drive (cached content, pending writes). Tasks persist nodes with Json.NET, so
	/// the content and the pending timer are not serialized.
	/// </summary>
	public class VirtualNode
	{
		[JsonIgnore]
		private LocalContent _content;

		public string Id { get; set; }
		public string ParentId { get; set; }
		public string Path { get; set; }
		public string Name { get; set; }
		/// <summary>
		/// "File", "Folder", "Workspace" or another server node kind.
		/// </summary>
		public string Type { get; set; }
		public string Version { get; set; }
		public string SnapshotId { get; set; }
		public string Digest { get; set; }
		public long Size { get; set; }
		public uint Attributes { get; set; }
		/// <summary>
		/// CoreDataFileAccess flags.
		/// </summary>
		public byte Access { get; set; }
		/// <summary>
		/// Navigation-only nodes (such as the root) that cannot hold documents.
		/// </summary>
		public bool Virtual { get; set; }
		public DateTime Created { get; set; }
		public DateTime LastModified { get; set; }
		/// <summary>
		/// When the server last changed the node itself.
		/// </summary>
		public DateTime NodeLastModified { get; set; }

		/// <summary>
		/// The node lives only on this machine (temporary files) and is never uploaded by itself.
		/// </summary>
		public bool LocalStorage { get; set; }
		/// <summary>
		/// Written locally and not yet uploaded.
		/// </summary>
		public bool Uncommitted { get; set; }
		public bool WritePending { get; set; }
		public bool Downloading { get; set; }
		public bool deleted { get; set; }
		/// <summary>
		/// Copy kept in the local recovery store.
		/// </summary>
		public string LocalFilePath { get; set; }

		[JsonIgnore]
		public LocalContent content
		{
			get => _content;
			set
			{
				_content = value;
				if (value != null)
				{
					value.Node = this;
				}
			}
		}

		/// <summary>
		/// Pending delayed clearing of the content.
		/// </summary>
		[JsonIgnore]
		public IDisposable clearTimeout { get; set; }

		[JsonIgnore]
		public bool IsFile => Type == Constants.CoreFS.FileType;
		[JsonIgnore]
		public bool IsFolder => Type == Constants.CoreFS.FolderType;
		[JsonIgnore]
		public bool IsWorkspace => Type == Constants.CoreFS.WorkspaceType;

		[JsonIgnore]
		public string DisplayInfo => $"{Type} {Path} ({Id}); version: {Version}; snapshot: {SnapshotId}; size: {Size}";

		public bool hasContent() => content != null;

		public bool hasValidContent() => content != null && content.IsValid;

		public bool hasValidStream() => content?.Stream != null;

		public bool canWrite() => ((CoreDataFileAccess)Access & CoreDataFileAccess.Write) != 0;

		public bool canDelete() => canWrite();

		public bool isVirtual() => Virtual;

		public void ClearPendingTimer()
		{
			clearTimeout?.Dispose();
			clearTimeout = null;
		}

		/// <summary>
		/// Drops the content; throws InvalidOperationException while it is locked.
		/// </summary>
		public void ClearContent()
		{
			if (content == null)
			{
				return;
			}
			if (content.Locked)
			{
				throw new InvalidOperationException("Content " + content.Id + " of " + Path + " is locked");
			}
			ClearPendingTimer();
			content.Clear();
			content = null;
		}

		/// <summary>
		/// Drops the content unless it is locked.
		/// </summary>
		public void ClearContentGraceful()
		{
			if (content != null && !content.Locked)
			{
				ClearContent();
			}
		}

		/// <summary>
		/// Frees the local copy of the content, unless it is in use.
		/// </summary>
		public void RemoveLocalFile()
		{
			ClearContentGraceful();
		}

		internal VirtualNode CopyWithoutContent()
		{
			var copy = (VirtualNode)MemberwiseClone();
			copy._content = null;
			copy.clearTimeout = null;
			return copy;
		}

		public string GetExtendedDisplayInfo()
		{
			return DisplayInfo + $"; parent: {ParentId}; name: {Name}; digest: {Digest}; attributes: {Attributes}; access: {Access}" +
			       $"; created: {Created:o}; modified: {LastModified:o}; local: {LocalStorage}; uncommitted: {Uncommitted}" +
			       $"; write pending: {WritePending}; downloading: {Downloading}; deleted: {deleted}; local file: {LocalFilePath}" +
			       $"; content: {(content == null ? "none" : content.Id + " (" + content.GetSize() + " bytes, locked: " + content.Locked + ", valid: " + content.IsValid + ")")}";
		}

		public string GetInfoWithStackTrace()
		{
			return GetExtendedDisplayInfo() + Environment.NewLine + Environment.StackTrace;
		}
	}
}
