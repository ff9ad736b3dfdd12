using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using System.Timers;
using log4net;
using CoreData.Common.Config;
using CoreData.Common.Extensions;
using CoreData.Common.Utils;
using CoreData.Desktop.Engine.Async;
using CoreData.Desktop.Engine.Async.Tasks;
using CoreData.Desktop.Engine.Filesystem;
using CoreData.Desktop.Engine.Node.Cache;
using CoreData.Rest;
using CoreData.Rest.Contracts;
using CoreData.Rest.Contracts.Nodes;
using TaskStatus = CoreData.Desktop.Engine.Async.Tasks.TaskStatus;

namespace CoreData.Desktop.Engine.FileSystem
{
	/// <summary>
	/// Bridges filesystem callbacks to the document store. Saves wait DelayedOperationInterval
	/// before uploading and deletes are queued as delayed tasks, so the delete-then-create sequence
	/// an editor uses to save can be rolled back through version history.
	/// </summary>
	public class CoreFS : ICoreFS
	{
		private static readonly ILog Log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

		private const uint ERROR_PATH_NOT_FOUND = 3;
		private const uint ERROR_ACCESS_DENIED = 5;
		private const uint ERROR_NOT_READY = 21;
		private const uint ERROR_WRITE_FAULT = 29;
		private const uint ERROR_READ_FAULT = 30;
		private const uint ERROR_ALREADY_EXISTS = 183;

		private bool LowDiskspaceMode;
		/// <summary>
		/// Holds a normalized path and the time its delete was rolled back. CanBeDeleted refuses
		/// deletes under that path until DelayedOperationInterval has passed since then.
		/// </summary>
		private readonly Dictionary<string, DateTime> PreventDelete = new Dictionary<string, DateTime>();

		private readonly IConfiguration _configuration;
		private readonly ITaskManager _taskManager;
		/// <summary>
		/// Holds nodes waiting for the timer-driven save, keyed by path, so repeated saves of one
		/// path collapse into one entry. Every access is under lock(AutoCommit) because the timer
		/// fires on a thread-pool thread.
		/// </summary>
		private readonly Dictionary<string, VirtualNode> AutoCommit = new Dictionary<string, VirtualNode>();
		private readonly Dictionary<string, VirtualNode> TargetCache = new Dictionary<string, VirtualNode>();
		private readonly System.Timers.Timer AutoCommitTimer = new System.Timers.Timer();
		private readonly IVirtualNodeController _virtualNodeController;
		private readonly IDelayedRenameManager _delayedRenameManager;
		private readonly IFileSystemStorages _fileSystemStorages;
		private readonly Client.ICoreDataClient _coreDataClient;

		public CoreFS(IConfiguration configuration, ITaskManager taskManager, Client.ICoreDataClient client, 
			IVirtualNodeController virtualNodeController, IDelayedRenameManager delayedRenameManager, IFileSystemStorages fileSystemStorages)
		{
			_configuration = configuration;
			_taskManager = taskManager;
			_coreDataClient = client;
			_virtualNodeController = virtualNodeController;
			_delayedRenameManager = delayedRenameManager;
			_fileSystemStorages = fileSystemStorages;

			AutoCommitTimer.Elapsed += AutoCommitTimer_Elapsed;
			AutoCommitTimer.Interval = _configuration.DelayedOperationInterval;
		}

		/// <summary>
		/// Runs once DelayedOperationInterval passes with no further AutoSave call.
		/// </summary>
		void AutoCommitTimer_Elapsed(object sender, ElapsedEventArgs e)
		{
			lock (AutoCommit)
			{
				foreach (var node in AutoCommit.Values)
				{
					if (node.LocalStorage)
					{
						continue; //AutoCommit false for LocalStorage nodes
					}

					if (node.content != null)
					{
						Log.Debug("AutoCommit save: " + node.Name);
						// The content is locked before the save is queued, so the upload has a
						// stable copy to read.
						node.content.Locked = true;
						SaveDocument(node);
					}
					else
					{
						Log.Warn("AutoCommit save of null content, node:" + node.Path);
					}
				}
				// The whole batch is cleared, including skipped LocalStorage nodes and nodes with
				// null content. Those are never retried.
				AutoCommit.Clear();
			}
		}

		public void SetLowDiskspaceMode(bool newMode)
		{
			LowDiskspaceMode = newMode;
		}

		public bool InLowDiskspaceMode()
		{
			// Low-disk mode is on when it is set explicitly or when MemoryManager reports full.
			return LowDiskspaceMode || MemoryManager.IsFull(0);
		}

		public void CleanupTempFiles()
		{
			_fileSystemStorages.Cache.CleanupTempFiles();
			_fileSystemStorages.LocalStore.CleanupTempFiles();
		}

		/// <summary>
		/// Restores or reuses a version-history entry for virtualPath and returns its id, or null
		/// when there is no entry or the restore fails.
		/// </summary>
		public string HistoryRestore(string virtualPath)
		{
			var node = _fileSystemStorages.VersionHistoryCache.Lookup(virtualPath, null);
			if (node != null)
			{
				if (node.deleted)
				{
					var parentOfNode = GetNode(PathInfoHelper.GetParentPath(node.Path), false, null);
					// The deleted document's recorded parent differs from the folder now at its
					// parent path. That folder was recreated locally.
					if (node.ParentId != parentOfNode.Id)
					{
						var parentCreated = parentOfNode.Created;
						// The check only applies if that folder was created within the last 30
						// seconds.
						if (parentCreated.AddSeconds(30) > DateTime.Now)
						{
							var pChildren = _fileSystemStorages.Cache.GetNodeChildrenEx(parentOfNode.Path);
							if (pChildren != null)
							{
								// Children without an Id exist only locally. If no server-backed
								// children remain, the fresh folder is deleted so the server
								// restore can bring back the original ancestors.
								pChildren.RemoveAll(theNode => theNode.Id == null);
								if (pChildren.Count == 0)
								{
									Log.Info($"Deleting newly created parent folder [{parentOfNode.Path}], restore operation will restore file ancestors [{node.Path}]");
									_coreDataClient.Backend.DeleteDocumentAsync(parentOfNode.Id, false);
								}
							}
						}
					}

					try
					{
						_coreDataClient.Backend.RestoreDocument(node.Id);
						// The history entry is dropped after a successful restore, so the same
						// path is not restored twice.
						_fileSystemStorages.VersionHistoryCache.Delete(virtualPath,node.Id);
						Log.Debug($"Restored document from VersionHistory {virtualPath} id: {node.Id}");
						return node.Id;
					}
					catch (Exception e)
					{
						var errorMessage = $"Failed to restore document from VersionHistory {virtualPath}";

						if (e is WebException)
						{
							var webe = e as WebException;

							if (webe.Status == WebExceptionStatus.ProtocolError)
							{
								// With ProtocolError the response is an HttpWebResponse, so the
								// HTTP status code is added to the log text.
								var statusCode = ((HttpWebResponse) webe.Response).StatusCode;

								errorMessage += " - " + statusCode;
							}
						}
						
						Log.Error(errorMessage, e);
					}
				}
				else
				{
					Log.Info("Using document from VersionHistory " + virtualPath + "(" + node.Id + ")");
					var result = node.Id;
					// The entry is not deleted, so the document still exists on the server.
					// Cancelling its pending delete is enough to keep it.
					if (_taskManager.CancelPendingDelete(node.Path) > 0)
					{
						Log.Info("Rolled back delete transaction for " + node.Path + " (" + result + ")");
					}
					return result;
				}				
			}
			return null;
		}

		/*
		 * Very sad story.
		 *
		 * DCOD-3351: CBFS (also libredesktop and explorer) executes delete operation followed by create operation for a single
		 *            move/save operation. In order for us to be able to revert the delete operation (in case it was the
		 *            beginning of save operation) we need to collect snapshot of the node before delete operation.
		 *            Create operation executes after the delete, so it should be too late.
		 *            DCOD-3377: There is one more case to consider.
		 *                       Again, Delete is being executed before another new version of file is created.
		 *
		 * Unwanted workaround:
		 *            In case we can't get requested version from version history, perform the following workaround:
		 *              1) Create new document (as if we are requested to update it with content of source one rather then
		 *                 to replace). Set the name of the new created document to destination file name.
		 *              2) Copy content of the source document to the new created one.
		 *            Result of this workaround is a new version in history (even if we were already dealing with history version)
		 *            of the document with content of the file in the cache.
		 */
		public bool HistoryWorkaround(VirtualNode srcNode, VirtualNode dstParent, string newName, string oldFileName)
		{
			VirtualNode dstNode = null;

			// Only server-backed nodes with an id are recorded, because a history entry without an
			// id cannot be restored or copied.
			if (!string.IsNullOrEmpty(srcNode.Id) && !srcNode.LocalStorage)
			{
				_fileSystemStorages.VersionHistoryCache.Add(srcNode);
				Log.Debug($"VersionHistoryWorkaround step 1 - Adding {srcNode.Path} to VersionHistoryCache ({srcNode.Id})");
			}

			// The source's own id is excluded from the lookup for server-backed sources, so the
			// source is not matched as its own history entry.
			var ignoreDst = !srcNode.LocalStorage ? srcNode.Id : null;
			dstNode = _fileSystemStorages.VersionHistoryCache.Lookup(dstParent.Path + "/" + newName, ignoreDst);

			// If there is no usable entry, or the entry is itself deleted, this returns false and
			// the caller handles the operation normally.
			if (dstNode == null || dstNode.deleted)
			{
				return false;
			}

			Log.Debug("VersionHistoryWorkaround step 2 - " + dstNode.Path + "; srcNode: " + srcNode.Path);

			if (srcNode.LocalStorage)
			{
				Log.Debug("SRC NODE local storage...");
				var localStorageNode = _virtualNodeController.Copy(dstNode);
				// The local copy keeps the old server document's metadata but has no Id and is
				// visible. It becomes a local-only file.
				localStorageNode.Attributes &= ~(uint)FileAttributes.Hidden;
				localStorageNode.Id = null;
				localStorageNode.LocalStorage = true;
				// A delayed rename aimed at the destination path would overwrite this copy, so it
				// is aborted first.
				_delayedRenameManager.Abort(dstParent.Path + "/" + newName);
				if (dstNode.hasValidStream())
				{
					localStorageNode.content = dstNode.content.Copy();
					localStorageNode.content.Locked = true;
					localStorageNode.Digest = dstNode.Digest;
					// The content was copied locally, so the destination's pending timer is no
					// longer needed.
					dstNode.ClearPendingTimer();
					Log.Debug("VersionHistoryWorkaround save workaround: Created local storage File " + localStorageNode.Path + " local copy LocalContent(" + localStorageNode.content.Id + ")");
				}
				else
				{
					Log.Info("VersionHistoryWorkaround save workaround: Created local storage File " + localStorageNode.Path + " server download");
					dstNode.ClearContentGraceful();
					// No valid local stream exists, so the old server content is downloaded into
					// fresh local content. A failed download is only logged.
					var newContent = new LocalContent(null, NodeCache.LOCAL_CONTENT_TIMEOUT);
					localStorageNode.content = newContent;
					try
					{
						if (!string.IsNullOrEmpty(dstNode.Id))
						{
							_coreDataClient.Backend.CopyFileContent(dstNode.Id, newContent.Stream);
						}
					}
					catch (Exception e)
					{
						Log.Error("Versionhistoryworkaround: unable to download localcontents", e);
					}
					Log.Debug("VersionHistoryWorkaround save workaround: Server download finished LocalContent(" + localStorageNode.content.Id + ")");
				}

				// savedNode takes the history entry's server identity (Id, SnapshotId) and the
				// source's content. Saving it creates a new version of the old document instead of
				// a new document.
				var savedNode = _virtualNodeController.Copy(srcNode);
				savedNode.Id = dstNode.Id;
				savedNode.SnapshotId = dstNode.SnapshotId;
				savedNode.LocalStorage = dstNode.LocalStorage;
				savedNode.ParentId = dstParent.Id;
				savedNode.WritePending = true;
				savedNode.Name = newName;
				savedNode.Path = dstParent.Path + "/" + newName;
				savedNode.content = srcNode.content.Copy();
				savedNode.Digest = srcNode.Digest;
				savedNode.Attributes &= ~(uint)FileAttributes.Hidden;
				savedNode.content.Locked = true;

				_fileSystemStorages.LocalStore.AddUpdateNode(savedNode);
				_fileSystemStorages.Cache.UpdateDocumentCache(savedNode);

				HistoryWorkaroundCleanup(srcNode);
				Log.Info("VersionHistoryWorkaround save: " + savedNode.Path + " (" + dstNode.Id + ")");
				SaveDocument(savedNode);
			}
			else
			{
				Log.Debug("SRC NODE remote storage...");
				Log.Debug("CopyDocumentContent " + srcNode.Path + " (" + srcNode.Id + ") -> " + dstNode.Path + "(" + dstNode.Id + ")");

				// When true, the server-side copy failed, and the content has to come from the
				// source's local cache and be uploaded explicitly.
				var downloadRetry = false; //true when CopyDocumentContent fails

				if (!_coreDataClient.Backend.CopyDocumentContent(srcNode.Id, dstNode.Id))
				{
					Log.Warn($"VersionHistoryWorkaround save workaround: Failed to copy document content from {srcNode.Path} to {dstNode.Path}");
					downloadRetry = true;
				}

				// use metadata from source node snapshot
				dstNode.Size = srcNode.Size;
				dstNode.Version = srcNode.Version;
				dstNode.ClearContentGraceful();
				dstNode.LastModified = srcNode.LastModified;
				dstNode.Created = srcNode.Created;
				dstNode.Digest = srcNode.Digest;
				dstNode.Attributes = srcNode.Attributes;

				//try to download from server also, we have to mix both
				if (downloadRetry && !srcNode.hasValidContent())
				{
					var downloadTaskInfo = _taskManager.GetTasksInfo<DownloadFileTask>(task => task.Node.Id == srcNode.Id).FirstOrDefault();
					if (downloadTaskInfo == null)
					{
						srcNode.Downloading = true;
						downloadTaskInfo = _taskManager.QueueTask(new DownloadFileTask(srcNode));
					}

					// The wait is capped at half of CallbackEventTimeout minus one second. For
					// example, 30000 ms gives 14000 ms, which leaves time for the rest of the
					// callback.
					if (downloadTaskInfo.Task.Wait(_configuration.CallbackEventTimeout / 2 - 1000))
					{
						if (downloadTaskInfo.CoredataTask.Progress.Status != TaskStatus.Done)
						{
							Log.Error("VersionHistoryWorkaround: CopyDocumentContent fallback::Download task failed, reporting Error");
							throw new CallbackFS.ECBFSError("Download stream failed", ERROR_READ_FAULT);
						}
					}
					else
					{
						Log.Error("VersionHistoryWorkaround: CopyDocumentContent fallback::Download task didn't finish, reporting Error");
						throw new CallbackFS.ECBFSError("Download stream didn't finish", ERROR_READ_FAULT);
					}
				}

				//get fresh download from content cache
				if (srcNode.hasValidContent())
				{
					dstNode.content = srcNode.content.Copy();
				}				

				//put new node to named...
				dstNode.Name = newName;
				dstNode.Path = dstParent.Path + "/" + newName;
				_fileSystemStorages.Cache.UpdateDocumentCache(dstNode);

				//delete confusion workaround
				if (dstNode == srcNode)
				{
					ExecRename(dstNode, dstNode.Path); // rename it back
				}
				else
				{
					ExecHistoryWorkaround(dstNode, srcNode, downloadRetry);
				}
			}

			if (Log.IsDebugEnabled)
			{
				var destNode = GetNode(dstParent.Path + "/" + newName);
                Log.Debug("VersionFix Destination:  " + destNode.GetExtendedDisplayInfo());
            }

			return true;
		}

		//execute backend rename operations
		void ExecHistoryWorkaround(VirtualNode node, VirtualNode srcNode, bool saveContent)
		{
			//save renamed file content (freshly from cache)
			if (saveContent)
			{
				var saveDstTaskInfo = _taskManager.QueueTask(new UploadFileTask(node,false));
				// This blocks until the upload finishes, because the rename and delete below
				// depend on the destination holding the content.
				saveDstTaskInfo.Task.Wait();

				if (saveDstTaskInfo.CoredataTask.Progress.Status != TaskStatus.Done)
				{
					throw new CallbackFS.ECBFSError("Upload has failed. Can't proceed further.", ERROR_WRITE_FAULT);
				}
			}

			// The restored document takes the source's path, then the source document is deleted.
			// Renaming first keeps that path always occupied.
			ExecRename(node, srcNode.Path); //rename new backup copy

			// After we have processed the two files through their respective tasks, the original file can be deleted.
			_taskManager.QueueTask(new DeleteFileTask(srcNode.Path));

			HistoryWorkaroundCleanup(srcNode);
		}

		//execute rename
		private void ExecRename(VirtualNode node, string path)
		{
			var task = new RenameFileTask(node, path, node.Path);

			// Any delayed rename of the same document is aborted so it cannot race with this
			// forced rename.
			_delayedRenameManager.AbortById(task.Node.Id);

			Log.Info("Adding HistoryWorkaround.Rename task: " + task.SrcFileName + " -> " + task.DstFileName);
			var taskInfo = _taskManager.QueueTask(task);
			// Blocks until the rename finishes. Failure is reported to the filesystem as
			// ERROR_WRITE_FAULT.
			taskInfo.Task.Wait();

			if (taskInfo.CoredataTask.Progress.Status != TaskStatus.Done)
			{
				throw new CallbackFS.ECBFSError("Rename has failed. Can't proceed further.", ERROR_WRITE_FAULT);
			}
		}


		private void HistoryWorkaroundCleanup(VirtualNode srcNode, VirtualNode originalNode = null)
		{
			if (originalNode != null)
			{
                Log.Debug("VersionFix Dummy node:  " + originalNode.GetExtendedDisplayInfo());
                DeleteNodeAsync(originalNode.Path).Start();
			}

			Log.Debug("Removing from cache " + srcNode.Path);
			// The source is removed from the local store, the cache and its local file, so the
			// path no longer resolves to it.
			_fileSystemStorages.LocalStore.RemoveNode(srcNode.Path);
			_fileSystemStorages.Cache.RemoveNode(srcNode.Path);
			srcNode.RemoveLocalFile();
		}

		public void MoveNode(VirtualNode srcNode, VirtualNode dstNode, string newName)
		{
			// The move goes to the parent's target node (the target of a workspace, section or
			// downlink) and not to the given node's own id.
			var newId = GetTargetNodeId(dstNode); //get targetnode id instead of supplied parent node, CORE-990

			if (_coreDataClient.Backend.MoveDocument(srcNode.Id, newId, newName))
			{
				Log.Info("File moved successfully: " + srcNode.Path + " -> " + dstNode.Path);
				_fileSystemStorages.Cache.RemoveNode(srcNode.Path);
				// Everything cached under the destination is dropped, so the next listing comes
				// from the server.
				_fileSystemStorages.Cache.RemoveNodes(dstNode.Path);
			}
			else
			{
				Log.Error("Failed to move document" + srcNode.Id + "(" + srcNode.Path + ") -> " + newId + "(" + dstNode.Path + ")");
				throw new CallbackFS.ECBFSError("Failed to move document", ERROR_ALREADY_EXISTS);
			}
		}

		public string GetTargetNodeId(VirtualNode targetNode)
		{
			var target = GetTargetNode(targetNode);
			if (target != null)
			{
				return target.Id;
			}
			// When the target cannot be resolved, the node's own id is used.
			return targetNode.Id;
		}

		//get target for current folder (workspace, section, downlink)
		public VirtualNode GetTargetNode(VirtualNode parentNode)
		{
			// Folders, workspaces and the root are their own targets. So are nodes without an id,
			// which cannot be resolved remotely.
			if (parentNode.IsFolder || parentNode.IsWorkspace || parentNode.Path == "/")
			{
				return parentNode;
			}

			if (parentNode.Id == null)
			{
				return parentNode;
			}

			VirtualNode result;
			// Resolved targets are cached by id, so the backend is queried once per parent. A
			// failed lookup is not cached and is retried on the next call.
			if (!TargetCache.TryGetValue(parentNode.Id, out result))
			{
				Log.Debug("Checking targetnode id of " + parentNode.Id);
				var remoteTarget = _coreDataClient.Backend.GetTargetNode(parentNode.Id);
				if (remoteTarget == null)
				{
					Log.Warn("Failed to get targetnode id for " + parentNode.Id);
					return null;
				}
				TargetCache[parentNode.Id] = remoteTarget;
				result = remoteTarget;
			}

			return result;
		}

		public async Task<VirtualNode> CreateFileAsync(string fileName, string docType)
		{
			var id = "";
			var fname = PathInfoHelper.GetFileName(fileName);
			var folder = PathInfoHelper.GetFolderName(fileName);			
			var nodepath = PathInfoHelper.TransformPath(fileName);

			//wait for pending deletes in both path
			var pendingDeletes = _taskManager.GetPendingDeletesForPrefix(nodepath);

			try
			{
				await Task.WhenAll((from info in pendingDeletes select info.DelayTask).ToArray());
			}
			catch (Exception e)
			{
				// Cancellation is expected here, because CommitDeleteAsync cancels delays to force
				// the deletes to run early.
				if (!(e is TaskCanceledException))
				{
					Log.Error("Error occurred waiting for delay task", e);
				}
			}
			
			// The empty prefix commits every pending delete, not only those under this path.
			await CommitDeleteAsync().ConfigureAwait(false);

			//Get parent folder
			var queriedParent = GetNode(folder, true, true);
			if (queriedParent == null)
			{
				Log.Error("CreateFile - Could not query folder.");
				throw new CallbackFS.ECBFSError("CreateFile - Could not find folder", ERROR_PATH_NOT_FOUND);
			}

			//get targetnode
			var target = GetTargetNode(queriedParent);
			// Files can only be created directly in a real folder or workspace.
			if (target.isVirtual() || (!target.IsFolder && !target.IsWorkspace))
			{
				Log.Warn("Trying to Create File in virtual folder failed: " + target.Id + " - " + target.Type);
				throw new CallbackFS.ECBFSError("Unable to create file in other nodes than Folder, Workspace", ERROR_ACCESS_DENIED);
			}

			var pendingRenames = _delayedRenameManager.FindByDst(PathInfoHelper.TransformPath(PathInfoHelper.GetFolderName(fileName)));
			foreach (var pendingRename in pendingRenames)
			{
				//Free the filename, commit pending rename, e.g. don't create file-(1).jpg because it's already being renamed to file.jpg
				pendingRename.DelayCts.Cancel(); //Run the rename MoveFile task and turn it all around
				Log.Info("CreateFile " + fileName + ": Forcing commit of rename task: " + pendingRename.CoredataTask.SrcFileName + " -> " + pendingRename.CoredataTask.DstFileName);
			}
			await Task.WhenAll(from info in pendingRenames select info.Task);

			//create the target node
			VirtualNode node = null;
			if (docType == "File")
			{
				node = _virtualNodeController.Create(docType, nodepath, fname);

				if (TempFileHelper.IsTempFile(fname))
				{
					//keep temporary files in LocalStorage
					node.LocalStorage = true;
					node.Access = (byte)CoreDataFileAccess.ReadWrite;
					node.content = new LocalContent();
					node.content.Locked = true;

					Log.Debug("Creating local storage File " + node.Path);
				}
				else
				{
					//upload node to the server
					node.Uncommitted = true; //offline can be enabled
					node.ParentId = target.Id;
					node.Access = (byte)CoreDataFileAccess.ReadWrite;
					_fileSystemStorages.Cache.UpdateDocumentCache(node);

					node.content = new LocalContent(null, NodeCache.LOCAL_CONTENT_TIMEOUT);

					Log.Debug("Creating server storage File " + node.Path);
				}

				node.LastModified = node.Created = DateTime.Now;
				_fileSystemStorages.LocalStore.AddUpdateNode(node);
			}
			else if (docType == "Folder")
			{
				id = await _coreDataClient.Backend.CreateFolderAsync(target.Id, fname).ConfigureAwait(false);
				// A null id from the backend means the folder was not created.
				if (id == null)
				{
					Log.Error("Could not create File/Directory." + fileName);
					throw new CallbackFS.ECBFSError("Could not create File/Directory.", ERROR_NOT_READY);
				}
				// The folder is re-queried so the returned node carries server metadata. A null
				// node is only logged and returned as null.
				node = GetNode(fileName, true, true);
				if (node == null)
				{
					Log.Error($"Failed to query node after creation. Path: {fileName} Id: {id} ParentId: {target.Id} ParentPath: {target.Path}");
				}
			}

			return node;
		}

		/// <summary>
		/// Resolves a path without server queries and without the pending-delete filter, so nodes
		/// awaiting deletion can still be found.
		/// </summary>
		public VirtualNode GetDeletedNode(string path)
		{
			var normpath = PathInfoHelper.TransformPath(path);
			//get local node
			var localNode = _fileSystemStorages.LocalStore.GetNode(normpath);
			if (localNode != null) return localNode;

			//get node from cache, could be cached deleted file
			return _fileSystemStorages.Cache.GetNode(normpath);
		}

		//get node without silent operation
		public VirtualNode GetNode(string path)
		{
			return GetNode(path, true, null);
		}

		public VirtualNode GetNode(string path, bool queryServer, bool? isFolder)
		{
			var normpath = PathInfoHelper.TransformPath(path);

			//try to get uncommited node from the backend
			var uncommited = _virtualNodeController.FindByVirtualPath(normpath);
			if (uncommited != null)
			{
				return uncommited;
			}
			
			//WORKAROUND: don't wait for pending deletes, go with cache contents immediately
			if (_taskManager.GetPendingDeletesForPath(normpath).Any())
			{
				Log.Debug("GetNode: " + normpath + " -> null (DeletedNode)");
				return null;
			}
			
			//try to get from local storage
			var node = _fileSystemStorages.LocalStore.GetNode(normpath);
			if (node != null)
			{
				return node; //return it immediatelly
			}

			// Temp-file names resolve from the cache even when deleted earlier. Failing that, the
			// parent's children are loaded and the cache is asked again.
			if (TempFileHelper.IsTempFile(PathInfoHelper.GetFileName(normpath)) && 
			    !(isFolder ?? false))
			{
				var cachedNode = _fileSystemStorages.Cache.GetNode(normpath, false, false);
				if (cachedNode != null)
				{
					//handling creating temp file with same name that was deleted in past
					//return node from cache (no query)
					return cachedNode;
				}

				//query backend and cache for node + children and return the node,
				//this is workaround for OpenOffice locks (root.folder-name.ods)
				_fileSystemStorages.Cache.GetNodeChildrenEx(PathInfoHelper.GetParentPath(normpath));
				return _fileSystemStorages.Cache.GetNode(normpath, true, false);
			}

			// With queryServer false, only the cache is consulted.
			if (!queryServer)
			{
				return _fileSystemStorages.Cache.GetNode(normpath, true, true);
			}

			//try to return from cache or get from the backend
			return _fileSystemStorages.Cache.ResolveNode(normpath);			
		}

		public bool DisableAutoSave(string path)
		{
			lock (AutoCommit)
			{
				// Returns true only if a save was still waiting in the batch.
				return AutoCommit.Remove(path);
			}
		}

		/// <summary>
		/// Queues node for save
		/// </summary>
		/// <param name="node"></param>
		public void AutoSave(VirtualNode node)
		{
			//start autocommit timer (renew if started)
			AutoCommitTimer.Enabled = false;
			AutoCommitTimer.Enabled = true; 
			lock (AutoCommit)
			{
				AutoCommit[node.Path] = node;
			}
		}


		/// <summary>
		/// Returns true if pending REAL delete operation for path exists in transaction list and not yet executed
		/// </summary>
		/// <param name="path"></param>
		/// <returns></returns>
		public bool IsDeletePending(string path)
		{
			var pending = _taskManager.GetPendingDeletesForPrefix(PathInfoHelper.TransformPath(path));
			return pending.Any();
		}

		//commit pending delete operation for virtual node
		//the node can be
		//	[virtual] a file -> commit specific file delete task
		//or
		//	[virtual] folder -> commit all tasks for that specific folder
		public async Task CommitDeleteAsync(string prefix = "")
		{
			var fixedprefix = PathInfoHelper.TransformPath(prefix);
			// Each pending delete whose path starts with the normalized prefix is forced. The
			// empty prefix matches all of them.
			var deletes = _taskManager.GetPendingDeletesForPrefix(fixedprefix).ToList();
			
			Log.Debug($"CommitDelete {prefix} pendingDeletes count {deletes.Count}");
			
			foreach (var d in deletes)
			{
				// Cancelling the delay token runs the delete now. It does not abort the delete.
				d.DelayCts?.Cancel();
			}

			var all = Task.WhenAll(deletes.Select(info => info.Task).ToArray());
			try
			{
				await all;
			}
			catch (Exception)
			{
				//Unwrap all coredata  exceptions, so our upstream exception handler can properly report them to the filesystem
				// Await rethrows only the first of them; the combined task holds them all, and none
				// when the deletes were only cancelled.
				foreach (var e in all.Exception?.InnerExceptions ?? Enumerable.Empty<Exception>())
				{
					// CoreFS errors are rethrown as ECBFSError, keeping their error code, so the
					// filesystem sees the intended Windows error.
					if (e is CoreFSException)
					{
						var fse = e as CoreFSException;
						throw new CallbackFS.ECBFSError(fse.Message, fse.ErrorCode);
					}

					//expected exception
					if (e is TaskCanceledException)
					{
						continue;
					}
							
					throw e;			
				}
			}
		}

		public IEnumerable<TaskInfo<UploadFileTask>> FindAsyncSaveTasks(VirtualNode node)
		{
			return _taskManager.GetTasksInfo<UploadFileTask>(task => task.Node.Path == node.Path);
		}

		public bool CommitSave(VirtualNode node, out bool anySaveTask)
		{
			//check if saving is in progress
			var saving = FindAsyncSaveTasks(node);

			//wait for the task to finish
			var result = false;
			anySaveTask = false;
			foreach (var save in saving)
			{
				// anySaveTask is true whenever a matching upload exists, even if waiting for it
				// times out or fails.
				anySaveTask = true;
				// Normally, a second update task will not be made,
				// if the node is locked in which case we may ignore this message.
				// BUT until the delayed upload task has been performed we need to
				// make sure there is actually one being performed already...
				save.DelayCts?.Cancel();

                try
                {
                    if (save.Task.Wait(_configuration.OperationTimeout))
                    {
                        // The result is true if at least one upload finished within
                        // OperationTimeout.
                        result = true;
                    }
                }
                catch (AggregateException ex) 
                {
                    Log.Error("Commit save failed", ex);
                }
            }
			return result;
		}
		public void RollbackDeleteById(string nodeid)
		{
			var tasksInfo = _taskManager.GetTasksInfo<DeleteFileTask>();
			foreach (var info in tasksInfo)
			{
				var ctask = info.CoredataTask;
				// Matches by id through the node at each task's path, so a delete is found even
				// when the path was given differently.
				var node = GetDeletedNode(ctask.NodePath);
				if (node != null && node.Id == nodeid)
				{
					info.Cts.Cancel(); //kill all pending delete tasks
				}
			}
		}

		//
		//Cancel pending delete and commit, prevent future delete to ensure reliable navigation
		//
		public void RollbackDelete(string nodepath)
		{
			var np = PathInfoHelper.TransformPath(nodepath);
			var count = _taskManager.CancelPendingDelete(nodepath);

			//prevent delete for another N seconds, because Dot/dotdot delete notification may be sent after gui refresh,
			//so the node may appear to be deleted when virtual platform containing temporary file is refreshed
			PreventDelete[np] = DateTime.Now;
			Log.Debug("Rollback delete " + np + ", " + count + " items rolled back");
		}

		/// <summary>
		/// Returns true if the node can be deleted
		/// </summary>
		/// <param name="node"></param>
		/// <returns></returns>
		public bool CanBeDeleted(VirtualNode node)
		{
			// Only real files and folders can be deleted. The node needs server delete permission
			// or must be local-only.
			if (!(node.canDelete() || node.LocalStorage) || node.isVirtual() ||
			    !(node.IsFile || node.IsFolder))
			{
				return false;
			}

			//check if delete is prevented for node or any parent
			var tmp = node.Path;
			// The node's path and each ancestor are checked against PreventDelete.
			while (tmp.Contains("/"))
			{
				DateTime timestamp;
				if (PreventDelete.TryGetValue(tmp, out timestamp) && 
				    timestamp.AddMilliseconds(_configuration.DelayedOperationInterval) > DateTime.Now)
				{
					return false;
				}
				tmp = PathInfoHelper.GetParentPath(tmp);
			}

			return true;
		}

		private void ReportInvalidNodeContent(VirtualNode node)
		{
			if (node.content == null)
			{
				Log.Warn("Node content is null");
				return;
			}
			if (node.content.Stream == null)
			{
				Log.Warn("Node content stream is null");
			}
		}

		/// <summary>
		/// Returns readable content. Local-only and unsaved nodes are served from local content,
		/// and other nodes from valid cache or a server download. exlusiveStream tells the caller
		/// it received a separate stream from a partial download.
		/// </summary>
		public Stream EnsureNodeContent(VirtualNode node, long atLeastBytes, out bool exlusiveStream)
		{
			var maycacheserver = false;
			Stream stream = null;
			exlusiveStream = false;

			//if node uploading from localstorage
			if (node.LocalStorage)
			{
				Log.Info("Reading " + node.Path + "(" + node.Id + ") from content cache (local storage)");
				if (node.content != null && node.content.Stream != null)
				{
					stream = node.content.Stream;
				}
				else
				{
					ReportInvalidNodeContent(node);
				}
			}
			//if new document is being saved and is pending, save node content rather then server one
			else if (node.WritePending || node.Uncommitted)
			{
				Log.Info("Reading " + node.Path + "(" + node.Id + ") from content cache (write pending)");
				if (node.content != null && node.content.Stream != null)
				{
					stream = node.content.Stream;
					node.content.Locked = true; //lock the content meanwhile
				}
				else
				{
					ReportInvalidNodeContent(node);
				}
			}
			else
			{
				//if node is not uploading and has available valid content, return it
				maycacheserver = true;
				if (node.hasValidContent())
				{
					try
					{
						Log.Info("Reading " + node.Path + "(" + node.Id + ") from local cache length: " + stream?.Length);
						stream = node.content.Stream;
						node.content.Locked = true; //lock the content meanwhile
					}
					catch (Exception ex)
					{
						stream = null;

						Log.Warn("Reading " + node.Path + "(" + node.Id + ") from local cache failed, content is valid but unable to obtain stream length.", ex);
					}
				}
			}

			//if node is still not available, wait until download starts, and return it
			if (stream == null && maycacheserver)
			{
				Log.Info("Reading " + node.Path + " content (version is " + (node.Version ?? "unknown") + ") from server.");
				stream = EnsureDownloaded(node, atLeastBytes, out exlusiveStream);
			}

			return stream;
		}

		/// <summary>
		/// Returns true if node is stale and refreshed
		/// </summary>
		/// <param name="node"></param>
		/// <param name="snapshotId"></param>
		/// <returns></returns>
		public bool RefreshIfStale(VirtualNode node, string snapshotId)
		{
			// A node without a version cannot be compared, so it is treated as fresh.
			if (string.IsNullOrEmpty(node.Version))
			{
				return false;
			}
			var remotenode = _coreDataClient.Backend.GetNodeByVirtualPath(node.Path);
			if (remotenode == null || string.Equals(node.Version, remotenode.Version, StringComparison.OrdinalIgnoreCase))
			{
				return false;
			}
			
			//node version has changed, update stale node
			node.Version = remotenode.Version;
			node.Size = remotenode.Size;
			node.NodeLastModified = remotenode.NodeLastModified;
			node.SnapshotId = snapshotId;
			if (node.content != null) //update means download, but disable it explicitly
			{
				// Clearing the content makes the next read download the new version.
				node.content.Clear();
			}
			return true;
		}

		//ensure file is downloaded, i.e. some valid atLeast of content is available immediatelly, and complete content is going to be downloaded
		private Stream EnsureDownloaded(VirtualNode node, long atLeast, out bool exlusiveStream)
		{
			Stream ret = null;

			exlusiveStream = false;

			// An existing download for the same id is reused, so one document is never downloaded
			// twice at once.
			var downloadTaskInfo = _taskManager.GetTasksInfo<DownloadFileTask>(task => task.Node.Id == node.Id).FirstOrDefault();
			if (downloadTaskInfo == null)
			{
				//always start download task (it should already exist, this is ensuring)
				//after download, the complete method returns content locked, so it always should be locked at the
				//end of the function (with except of return null)
				//All sub requests should wait until atleast of wanted content is ready
				node.Downloading = true;
				downloadTaskInfo = _taskManager.QueueTask(new DownloadFileTask(node));
			}

			// A completed download returns the shared content stream, locked. This uses the same
			// timeout budget as above.
			if (downloadTaskInfo.Task.Wait(_configuration.CallbackEventTimeout / 2 - 1000))
			{
				if (downloadTaskInfo.CoredataTask.Progress.Status == TaskStatus.Done)
				{
					if (node.content != null)
					{
						ret = node.content.Stream; // the content must be  released..
						node.content.Locked = true;
					}
					else
					{
						Log.Error("ensureDownloaded: Download task success but content is null, reporting Error");
						throw new CallbackFS.ECBFSError("Download task success but content is null", ERROR_READ_FAULT);
					}
				}
				else
				{
					Log.Error("ensureDownloaded: Download task failed, reporting Error");
					throw new CallbackFS.ECBFSError("Download stream failed", ERROR_READ_FAULT);
				}
			}
			else
			{
				//wait until required amount of content is available
				Log.Warn("ensureDownloaded: " + node.Path + " - Waiting for complete download to finish timed out, validContentBytes: " + atLeast);
				// When the full download is too slow, the code waits only until atLeast bytes are
				// valid. Both waits together stay under the full callback timeout minus two
				// seconds.
				if (!downloadTaskInfo.WaitUntil(atLeast).Wait(_configuration.CallbackEventTimeout / 2 - 1000))
				{
					Log.Error("ensureDownloaded: Node is downloading, WaitUntilCompletedPart timed out");
					throw new CallbackFS.ECBFSError("WaitUntilCompletedPart timed out", ERROR_READ_FAULT);
				}				
				Log.Debug("ensureDownloaded: Node is downloading, WaitUntilCompletedPart completed, validContentBytes: " + atLeast);
				// A partial download has to be read through a separate stream while the download
				// keeps writing.
				ret = node.content.GetExclusiveStream();
				exlusiveStream = true;
			}

			return ret;
		}

		public LocalContent CreateLocalContent(VirtualNode node, long allocSize)
		{
			// Local-only content has no timeout. Server-backed content uses LOCAL_CONTENT_TIMEOUT.
			if (node.LocalStorage)
			{
				return new LocalContent(allocSize);
			}
			return new LocalContent(null, NodeCache.LOCAL_CONTENT_TIMEOUT, allocSize);
		}

		/// <summary>
		/// Deletes node
		/// </summary>
		/// <param name="path"></param>
		public async Task DeleteNodeAsync(string path)
		{
			//workaround for every node that was found during normpath resolution as virtual node OR uncommitted
			//call delete also...
			var normpath = PathInfoHelper.TransformPath(path);
			// A delayed rename into this path would recreate the file after the delete, so it is
			// aborted.
			_delayedRenameManager.AbortByDst(normpath); //abort incompleted delayed renames
			// A save still waiting to upload this path would bring the file back after the delete,
			// so it is cancelled.
			foreach (var save in _taskManager.GetTasksInfo<UploadFileTask>(task => task.Node.Path == normpath))
			{
				save.Cts.Cancel();
			}
			
			//remove from file store, ... NodeCache awaits for this operation using polling
			var localnode = _fileSystemStorages.LocalStore.GetNode(normpath);
			if (localnode != null)
			{
				Log.Info("Deleting local Node " + path);
				_fileSystemStorages.LocalStore.RemoveNode(normpath);
				_fileSystemStorages.Cache.RemoveNode(normpath);
				localnode.RemoveLocalFile();
			}

			//remove from nodecache
			var node = _fileSystemStorages.Cache.ResolveNode(normpath);
			if (node != null)
			{
				//remove all descendant nodes from the cache, it has no meaning now
				_fileSystemStorages.Cache.RemoveNode(normpath);
			}

			if (!string.IsNullOrEmpty(node?.Id))
			{
				Log.Info("Deleting Node " + path + " (" + node.Id + ")");
				var result = await _coreDataClient.Backend.DeleteDocumentAsync(node.Id, false).ConfigureAwait(false);
				if (result.Status != CoreData.Rest.Status.OK)
				{
					Log.Error($"Failed to delete document: {node.Path} ({node.Id}). ResponseCode: {result.ResponseCode}");

					if (result.ResponseCode.HasValue)
					{
						// A 409 response becomes CoreFSConflictException, so callers can tell a
						// conflict apart from other failures. Both use ERROR_ACCESS_DENIED.
						if (result.ResponseCode.Value == HttpStatusCode.Conflict)
						{
							throw new CoreFSConflictException(result.ErrorMessage, ERROR_ACCESS_DENIED);
						}
					}

					throw new CoreFSException(result.ErrorMessage, ERROR_ACCESS_DENIED);
				}

				Log.Info($"Node was deleted: {node.Path} ({node.Id})");

				// Deleted files go into version history, marked deleted, so a following create at
				// the same path can restore them through HistoryRestore.
				if (node.IsFile)
				{
					node.deleted = true;
					_fileSystemStorages.VersionHistoryCache.Add(node);
				}
			}
			else
			{
				Log.Warn($"Failed to delete node (node is null or has no id) {path}");
			}

			node?.RemoveLocalFile();
		}

		public Task RenameFileDocumentAsync(VirtualNode node, string newName)
		{
			return _coreDataClient.Backend.RenameDocumentAsync(node.Id, node.SnapshotId, RenameDocumentType.File, newName);
		}

		public Task RenameDocumentAsync(VirtualNode node, string newName)
		{
			RenameDocumentType renameType;

			// Only File and Folder nodes can be renamed. Any other type throws.
			if (node.Type == RenameDocumentType.File.ToString())
			{
				renameType = RenameDocumentType.File;
			}
			else if (node.Type == RenameDocumentType.Folder.ToString())
			{
				renameType = RenameDocumentType.Folder;
			}
			else
			{
				throw new ArgumentException("Unable to rename node of type " + node.Type);
			}

			return _coreDataClient.Backend.RenameDocumentAsync(node.Id, node.SnapshotId, renameType, newName);
		}

		public TaskInfo<UploadFileTask> SaveDocument(VirtualNode node)
		{
			// May the task list has some delayed upload task for the VirtualNode.
			// I believe, we should cancel all of them.
			var processedbyme = _taskManager.GetTasksInfo<UploadFileTask>(task => task.Node.Path == node.Path ||
			                                                                      !node.Id.IsNullOrEmpty() && !task.Node.Id.IsNullOrEmpty() && task.Node.Id == node.Id).ToArray();
			foreach (var task in processedbyme)
			{
				// finished or failed
				if (task.CoredataTask.Progress.Status != TaskStatus.Done && task.CoredataTask.Progress.Status != TaskStatus.Faulted)
				{
					task.Cts.Cancel();
				}
			}

			// Just make sure there is a safe copy of content for this save task
			_fileSystemStorages.LocalRecoveryStore.AddFile(node);

			// local recovery will check the server version in enqueue time to decide what to do
			return _taskManager.QueueDelayed(new UploadFileTask(node), _configuration.DelayedOperationInterval);
		}
	}
}
