/*
 * Declares the operations a CoreData backend offers: reading nodes and documents by reference or
 * virtual path, reading and writing file content, creating folders, renaming, moving, copying,
 * deleting and restoring documents, and uploading through the web client or directly to blob
 * storage. It also exposes its IWebClient, WebContext, BaseUri, versions and token.
 */
using CoreData.Common;
using CoreData.Rest.Backend;
using CoreData.Rest.Contracts;
using CoreData.Rest.Contracts.Nodes;
using System;
using System.Threading;
using System.Threading.Tasks;
using static CoreData.Rest.Contracts.Nodes.VirtualNode;

namespace CoreData.Rest
{
	/// <summary>
	/// Tells RenameDocumentAsync whether the target is a file or a folder.
	/// </summary>
	public enum RenameDocumentType
	{
		File,
		Folder
	}

	public interface ICoreDataBackend
	{
		bool UseDirectUpload { get; }
		IWebClient Client { get; }
		/// <summary>
		/// The timeout defaults to ProxyBase.TIMEOUT_MS when the caller passes none.
		/// </summary>
		T Get<T>(string resource, int timeout = ProxyBase.TIMEOUT_MS);

		/// <summary>
		/// Direct upload takes two steps: the NodeUploadInfo from GetDirectUploadInfo for a given
		/// content length is the input DirectUploadToBlobStorage takes with the stream;
		/// UseDirectUpload tells whether this path applies.
		/// </summary>
		Task<NodeUploadInfo> GetDirectUploadInfo(long contentLength, CancellationToken ct = default(CancellationToken), IProgress<int> progress = null);
		Task<string> DirectUploadToBlobStorage(NodeUploadInfo uploadInfo, System.IO.Stream blob, CancellationToken ct = default(CancellationToken), IProgress<int> progress = null);

		V2Document GetDocumentById(string docRef);

		bool UploadFile(string fileName, string contentType, string key);

		VirtualNode GetNodeByVirtualPath(string path);
		Task<VirtualNode> GetNodeByVirtualPathAsync(string path);
		VirtualNode GetTargetNode(string docRef);

		void RestoreDocument(string docRef);
		Task RenameDocumentAsync(string docRef, string snapshotId, RenameDocumentType type, string newName);
		Task<string> CreateFolderAsync(string parentId, string title);

		Task<System.Collections.Generic.List<VirtualNode>> GetChildrenByVirtualPathAsync(string path, CancellationToken ct);

		void CopyFileContent(string docRef, System.IO.Stream copyTo);
		Task CopyFileContentAsync(string id, string version, System.IO.Stream copyTo, CancellationToken ct, IProgress<int> progress);

		/// <summary>
		/// SetFileContentAsync targets an existing docRef and snapshot, and UploadFileAsync a
		/// parentRef with a document type and title; each takes the content stream, cancellation
		/// token and progress reporter.
		/// </summary>
		Task<string> SetFileContentAsync(string docRef, string snapshotId, string filename, bool rename, System.IO.Stream content, CancellationToken ct, IProgress<int> progress);
		Task<string> UploadFileAsync(string parentRef, string docType, string title, string filename, System.IO.Stream content, CancellationToken ct, IProgress<int> progress);

		bool IsModifiedSince(string docRef, string virtualPath, DateTime since);

		Task<BackendResult> DeleteDocumentAsync(string docRef, bool permanently);
		bool MoveDocument(string srcDocRef, string dstDocRef, string newName);
		bool CopyDocumentContent(string srcDocRef, string dstDocRef);

		string BaseUri { get; set; }

		CoreDataVersion GetVersions();

		WebContext Context { get; set; }

		string GetToken();
	}
}
