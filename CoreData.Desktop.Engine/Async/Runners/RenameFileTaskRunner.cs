/*
 * Carries out a rename or move in one of two ways, chosen by whether the node exists on the
 * server. A local-only or id-less node is copied into a destination node whose content is locked
 * and marked for writing; the runner then queues an upload of that copy, followed by a delete of
 * the source. A server node is renamed in place, after which its snapshot id is refreshed and the
 * source leaves the cache. In both cases, a pending delete at the destination is committed first.
 */
using System;
using System.Linq;
using System.Net;
using System.Threading;
using System.Threading.Tasks;
using CoreData.Common.Utils;
using CoreData.Desktop.Engine.Async.Exceptions;
using CoreData.Desktop.Engine.Async.Tasks;
using CoreData.Desktop.Engine.Filesystem;
using CoreData.Rest.Contracts.Nodes;

namespace CoreData.Desktop.Engine.Async.Runners
{
    public class RenameFileTaskRunner : BaseTaskRunner<RenameFileTask>, IRenameFileTaskRunner
    {
        private readonly ICoreFS _coreFS;
        private readonly IFileSystemStorages _fileSystemStorages;
        private readonly ITaskManager _taskManager;

        /// <summary>
        /// One shared instance with a throttle of 15, returned by every RetryOptions read.
        /// </summary>
        private static readonly RetryOptions retryOptions = new RetryOptions {Throttle = 15};

        public RenameFileTaskRunner(ICoreFS coreFS, IFileSystemStorages fileSystemStorages, ITaskManager taskManager)
        {
            _coreFS = coreFS;
            _fileSystemStorages = fileSystemStorages;
            _taskManager = taskManager;
        }

        public override RetryOptions RetryOptions => retryOptions;

        public override TaskInfo[] GetDependedTasksInProcess(RenameFileTask task)
        {
            // Finds upload tasks held by the task manager whose node path equals the source path.
            // Each is converted to the non-generic TaskInfo, carrying over its token sources, task
            // and delay task.
            var uploadTasksInfo =
                _taskManager.GetTasksInfo<UploadFileTask>(t => t.Node.Path == task.SrcFileName);
            return uploadTasksInfo.Select(p => new TaskInfo(p.CoredataTask, p.Cts, p.DelayCts)
            {
                Task = p.Task,
                DelayTask = p.DelayTask
            }).ToArray();
        }

        public override bool ShouldRetry(RenameFileTask task, Exception failure)
        {
            if (task.noRetry)
                return false;
            // RunTask increments Runs before each attempt. A failed first run (Runs 1) is
            // therefore retried, while a failed second run (Runs 2) is not.
            return task.Runs < 2;
        }

        protected override async Task InternalRun(RenameFileTask task, CancellationToken ct)
        {
            Log.Info("RenameFileTaskRunner.InternalRun: " + task.DisplayInfo);
            
            // compose final node path: a server rename keeps the source's folder
            string dstNodePath = PathInfoHelper.GetFolderName(task.SrcFileName) + "/" +
                                 PathInfoHelper.GetFileName(task.DstFileName);

            // Committing the pending delete first frees the destination name before any node is
            // created or renamed there.
            if (_coreFS.IsDeletePending(task.DstFileName)) {
                Log.Info("Commiting delete existing document before RenameOrMove: " + task.DstFileName);
                await _coreFS.CommitDeleteAsync(task.DstFileName);
            }
            
            if (task.Node.LocalStorage || string.IsNullOrEmpty(task.Node.Id)) {
                Log.Debug("Local to remote rename of " + task.SrcFileName + " -> " + task.DstFileName);

                // The copy is made at the destination, which may lie in another folder.
                var dstNode = _coreFS.GetNode(task.DstFileName);
                // An existing server node at the destination is reused; a missing or local-only
                // one is replaced by a newly created file of the source's type.
                if (dstNode == null || dstNode.LocalStorage) {
                    dstNode = await _coreFS.CreateFileAsync(task.DstFileName, task.Node.Type);
                }

                if (dstNode == null)
                    throw new TaskFailedException("LocalToRemoteRename: Failed to create file " + task.DstFileName);

                dstNode.ClearContentGraceful();

                if (task.Node.hasContent()) {
                    dstNode.content = task.Node.content.Copy();
                    dstNode.content.Locked = true;
                    Log.Debug("RenameTaskRunner for " + dstNode.Id + ": dstNode.content.Locked");
                }
                else {
                    Log.Error("Node (" + task.Node.Id + "): " + task.Node.Path + " has no content!!!");
                }

                dstNode.Size = task.Node.Size;
                dstNode.LastModified = task.Node.LastModified;
                dstNode.Created = task.Node.Created;
                dstNode.Digest = task.Node.Digest;
                dstNode.WritePending = true;

                // When content is missing or invalid, nothing is queued, so no upload runs and the
                // source is not deleted.
                if (dstNode.hasContent() && dstNode.hasValidContent()) {
                    // Add the cloned node (local copy) to the local store
                    // and the recovery store (so recovery managers can attempt to upload on failure)
                    // then launch the upload task and finally remove initial file
                    _fileSystemStorages.LocalRecoveryStore.AddFile(dstNode);
                    _taskManager.QueueTask(new UploadFileTask(dstNode, false), null);
                    _taskManager.QueueTask(new DeleteFileTask(task.SrcFileName), null);
                }
            }
            else {
                Log.Info("Rename " + task.SrcFileName + " -> " + task.DstFileName);
                var failureMsg = "Failed to rename document";
                
                try {
                    if (task.Node.IsFile) {
                        failureMsg = "Failed to rename File document";
                        // Only the destination's file name is sent, so the server call renames
                        // within the node's current folder.
                        await _coreFS.RenameFileDocumentAsync(task.Node, PathInfoHelper.GetFileName(task.DstFileName));
                    }
                    else {
                        failureMsg = "Failed to rename Folder document";
                        await _coreFS.RenameDocumentAsync(task.Node, PathInfoHelper.GetFileName(task.DstFileName));
                    }
                }
                catch (Exception e) {
                    
                    Log.Error(failureMsg, e);
                    
                    if (e is WebException) {
                        var innerException = e as WebException;
                        // Only an HTTP 409 Conflict gets special handling. It marks the task
                        // terminal, drops the source from the local store and the parent's cached
                        // subtree, and points the node's name and path back at the source.
                        if (innerException.Status == WebExceptionStatus.ProtocolError && ((HttpWebResponse)innerException.Response).StatusCode == HttpStatusCode.Conflict) {
                            task.noRetry = true;

                            if (!task.Node.LocalStorage) {
                                _fileSystemStorages.LocalStore.RemoveNode(task.SrcFileName);
                                _fileSystemStorages.Cache.RemoveNodesRecursively(PathInfoHelper.GetParentPath(task.SrcFileName));
                            }

                            // reset node data to prevent further updates
                            task.Node.Name = PathInfoHelper.GetFileName(task.SrcFileName);
                            task.Node.Path = PathInfoHelper.GetParentPath(task.SrcFileName) + "/" + task.Node.Name;

                            _fileSystemStorages.Cache.ResolveNode(task.SrcFileName, false);
                        }
                    }

                    throw new TaskFailedException(failureMsg, e);
                }

                // The snapshot id is re-read at the source folder under the new name and copied
                // onto the node before the old cache entry is removed.
                var refreshedNode = await _fileSystemStorages.Cache.UpdateSnapshotIdAsync(dstNodePath).ConfigureAwait(false);
                task.Node.SnapshotId = refreshedNode.SnapshotId;

                _fileSystemStorages.Cache.RemoveNode(task.SrcFileName);
            }

            Log.Debug("RenameFileNode Task Finished (" + task.Node.Id + ") " + task.SrcFileName + " -> " +
                         task.DstFileName);
        }
    }
}
