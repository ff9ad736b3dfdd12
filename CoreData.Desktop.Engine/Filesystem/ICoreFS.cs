using System;
using System.Collections.Generic;
using System.IO;
using System.Threading.Tasks;
using CoreData.Desktop.Engine.Async.Tasks;
using CoreData.Rest.Contracts.Nodes;

namespace CoreData.Desktop.Engine.Filesystem
{
	/// <summary>
	/// File system operations behind the virtual drive: node lookup, saves, deletes, renames and
	/// local content.
	/// </summary>
	public interface ICoreFS
	{
        void SetLowDiskspaceMode(bool newMode);
	    bool InLowDiskspaceMode();
		
		/// <summary>
		/// Cleans local cache from stale temporary files.
		/// </summary>
		void CleanupTempFiles();

        /// <summary>
        /// Relay for requesting information on a Node
        /// </summary>
        /// <param name="path"></param>
        /// <returns></returns>
        VirtualNode GetNode(string path);

        /// <summary>
        /// Retrieve information about specified node from cache or from server.
        /// </summary>
        /// <param name="path"></param>
        /// <param name="queryServer">Perform sync call to server if cached information is not available</param>
        /// <returns></returns>
        VirtualNode GetNode(string path, bool queryServer, bool? isFolder);

        string HistoryRestore(string virtualPath);

        bool HistoryWorkaround(VirtualNode srcNode, VirtualNode dstParent, string newName, string oldFileName);

        void MoveNode(VirtualNode srcNode, VirtualNode dstNode, string newName);

        string GetTargetNodeId(VirtualNode targetNode);

        VirtualNode GetTargetNode(VirtualNode parentNode);

        VirtualNode GetDeletedNode(string path);

        Task DeleteNodeAsync(string path);
	    /// <summary>
	    /// Compares the node with snapshotId and refreshes it when stale; true means a refresh
	    /// happened.
	    /// </summary>
	    bool RefreshIfStale(VirtualNode node, string snapshotId);

	    IEnumerable<TaskInfo<UploadFileTask>> FindAsyncSaveTasks(VirtualNode node);

	    /// <summary>
	    /// The out flag reports whether any upload task was found for the node.
	    /// </summary>
	    bool CommitSave(VirtualNode node, out bool anySaveTask);

		/// <summary>
		/// Disables the auto save.
		/// </summary>
		/// <param name="path">Path.</param>
		bool DisableAutoSave(string path);

		/// <summary>
		/// Must be called when a node is closed to initiate save back to server if necessary.
		/// </summary>
		/// <param name="node"></param>
		void AutoSave(VirtualNode node);

		/// <summary>
		/// Checks if a DeleteFileTask is pending or executed asynchronously for the specified path.
		/// </summary>
		/// <param name="path"></param>
		/// <returns></returns>
		bool IsDeletePending(string path);
		/// <summary>
		/// An empty prefix covers every pending delete.
		/// </summary>
		Task CommitDeleteAsync(string prefix = "");
		void RollbackDeleteById(string nodeid);
		void RollbackDelete(string nodepath);

	    bool CanBeDeleted(VirtualNode node);
        /// <summary>
        /// The out flag tells whether the caller received an exclusive stream.
        /// </summary>
        Stream EnsureNodeContent(VirtualNode node, long atLeastBytes, out bool exlusiveStream);
	    LocalContent CreateLocalContent(VirtualNode node, long allocSize);

	    /// <summary>
	    /// Creates a new file in provided location and open it for editing. If file already exist
	    /// then the existing one will be deleted.
	    /// </summary>
	    /// <param name="fileName">Name of the file</param>
	    /// <param name="docType">Type of the dokument</param>
	    /// <returns></returns>
	    Task<VirtualNode> CreateFileAsync(string fileName, string docType);

		/// <summary>
		/// Renames the file document.
		/// </summary>
		/// <returns>The file document.</returns>
		/// <param name="node">Node.</param>
		/// <param name="newName">New name.</param>
		Task RenameFileDocumentAsync(VirtualNode node, string newName);

		/// <summary>
		/// Renames the document.
		/// </summary>
		/// <returns>The document.</returns>
		/// <param name="node">Node.</param>
		/// <param name="newName">New name.</param>
		Task RenameDocumentAsync(VirtualNode node, string newName);

	    /// <summary>
	    /// Queues an upload for the node and returns its task info.
	    /// </summary>
	    TaskInfo<UploadFileTask> SaveDocument(VirtualNode node);
    }
}
