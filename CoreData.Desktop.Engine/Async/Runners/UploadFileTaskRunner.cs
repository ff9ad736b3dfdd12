/*
 * Uploads one file's content to the backend and then brings local state in line with it.
 * InternalRun rewinds the stream and refreshes the snapshot ID. It then either replaces the
 * content of a node that has an Id or creates a new node and stores the returned ID. After a
 * successful upload, TaskCleanupAsync refreshes the cache and copies local timestamps and
 * attributes onto the fresh node. An AggregateException or WebException goes to HandleException,
 * which may run conflict or terminal handling and always throws a TaskWebException. ShouldRetry
 * then reads that exception's status code, and the noRetry flag those handlers set, to decide
 * whether another run follows.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Threading;
using System.Threading.Tasks;

using System.Linq;
using CoreData.Common;
using CoreData.Common.Config;
using CoreData.Common.Extensions;
using CoreData.Common.Tasks;
using CoreData.Common.Utils;
using CoreData.Desktop.Engine.Async.Exceptions;
using CoreData.Desktop.Engine.Async.Tasks;
using CoreData.Desktop.Engine.Client;
using CoreData.Desktop.Engine.Filesystem;
using CoreData.Rest.Backend;
using System.Net;
using CoreData.Desktop.Engine.Async.Reporters;
using Newtonsoft.Json;

namespace CoreData.Desktop.Engine.Async.Runners
{
    public class UploadFileTaskRunner : BaseTaskRunner<UploadFileTask>, IUploadFileTaskRunner
    {
        /// <summary>
        /// Statuses outside this list are bounded: they stop retrying once Runs reaches
        /// MaxUploadRetries. These five are retried whatever the run count.
        /// </summary>
        private static readonly HttpStatusCode[] RetryableResponseStatusCodes =
        {
            HttpStatusCode.Unauthorized,
            HttpStatusCode.RequestTimeout,
            HttpStatusCode.BadGateway,
            HttpStatusCode.ServiceUnavailable,
            HttpStatusCode.GatewayTimeout
        };

        private readonly IOpenFileManager _openFileManager;
        private readonly IFileSystemStorages _fileSystemStorages;
        private readonly ICoreDataClient _coreDataClient;
        private readonly ITaskManager _taskManager;
        private readonly IConfiguration _configuration;

        public UploadFileTaskRunner(IOpenFileManager openFileManager, 
            IFileSystemStorages fileSystemStorages,
            ICoreDataClient client,
            ITaskManager taskManager,
            IConfiguration configuration)
        {
            _openFileManager = openFileManager;
            _fileSystemStorages = fileSystemStorages;
            _coreDataClient = client;
            _taskManager = taskManager;
            _configuration = configuration;
        }

        /// <summary>
        /// Returns other queued uploads whose node path equals this task's VirtualPath, excluding
        /// this task by Equals. Each is returned as a new non-generic TaskInfo that shares the
        /// original's token sources and Task objects.
        /// </summary>
        public override TaskInfo[] GetDependedTasksInProcess(UploadFileTask task)
        {
            return _taskManager.GetTasksInfo<UploadFileTask>(t => { return !Equals(t, task) && (t.Node.Path == task.VirtualPath); })
                               .Select(p => new TaskInfo(p.CoredataTask, p.Cts, p.DelayCts) { Task = p.Task, DelayTask = p.DelayTask }).ToArray();
        }

        /// <summary>
        /// Returns false, checked in this order, when a handler set noRetry, when there is no
        /// content to send, or when a bounded HTTP failure reached the retry cap; otherwise it
        /// returns true. With MaxUploadRetries 3 and Runs 3, a 500 gives false and a 503 gives
        /// true. Failures with no status code are never capped. An exception while probing the
        /// stream also gives false.
        /// </summary>
        public override bool ShouldRetry(UploadFileTask task, Exception reason)
        {
            if (task.noRetry)
            {
                return false;
            }

            try
            {
                if (task.Node?.content == null || task.Node.content.IsEmpty ||
                    task.Node.content.Stream.Length == 0)
                {
                    return false;
                }
                if (IsBoundedResponseFailure(reason) && task.Runs >= _configuration.MaxUploadRetries)
                {
                    return false;
                }
                return true;
            }
            catch (Exception e)
            {
                Log.Warn("Failed to check if task is in receiverable state", e);
                return false;
            }
        }

        /// <summary>
        /// Only a TaskWebException that carries a status code can count as bounded; other exception
        /// types and null statuses never do.
        /// </summary>
        private static bool IsBoundedResponseFailure(Exception reason)
        {
            var webException = reason as TaskWebException;
            return webException?.StatusCode != null && IsBoundedResponseStatus(webException.StatusCode.Value);
        }

        private static bool IsBoundedResponseStatus(HttpStatusCode status)
        {
            return !RetryableResponseStatusCodes.Contains(status);
        }

        /// <summary>
        /// HandleException always throws, so TaskCleanupAsync runs only after a successful upload.
        /// Other exception types skip both the handler and the cleanup.
        /// </summary>
        protected override async Task InternalRun(UploadFileTask task, CancellationToken ct)
        {
            // Starts the upload from the first byte of a seekable stream.
            if (task.DataStream.CanSeek && task.DataStream.Position != 0)
            {
                task.DataStream.Seek(0, SeekOrigin.Begin);
            }

            // Progress is a percentage of Node.Size, for example 2500 of 10000 bytes gives 25; an
            // empty file gives 100.
            var progress = new Progress<int>(bytesWritten => { task.Progress.Progress = task.Node.Size > 0 ? (int)((double)bytesWritten / task.Node.Size * 100) : 100; });

            try
            {
                // Only nodes with an Id are looked up. A cached snapshot ID overwrites the node's
                // own, and a missing entry leaves the node's ID unchanged.
                if (!string.IsNullOrEmpty(task.Node.Id))
                {
                    // The snapshot ID always changes also when no new version is created by the server.
                    // Thereby we make sure to operate on the latest version (and not create two versions with equal content)
                    var version = _fileSystemStorages.VersionHistoryCache.Lookup(task.Node.Path, task.Node.Id);
                    Log.Trace($"InternalRun: VersionHistoryCacheLookup({task.Node.Path}) => Snapshot Id = {version?.SnapshotId}");
                    if (version?.SnapshotId != null)
                    {
                        task.Node.SnapshotId = version.SnapshotId;
                    }
                }


                // A non-null Id replaces the content of that node, passing its snapshot ID and
                // rename flag. A null Id creates a file under ParentId, named with and without its
                // extension (for "report.docx", "report" and "report.docx"). The returned ID is
                // stored on the node.
                if (task.Node.Id != null)
                {
                    Log.Trace($"InternalRun: SetFileContentAsync(Id: {task.Node.Id}, {task.Node.SnapshotId}, {task.Node.Name}, {task.rename})");

                    await _coreDataClient.Backend.SetFileContentAsync(task.Node.Id, task.Node.SnapshotId, task.Node.Name, task.rename, task.DataStream, ct, progress).ConfigureAwait(false);
                }
                else
                {
                    Log.Trace($"InternalRun: UploadFileAsync(ParentId: {task.Node.ParentId}, {task.Node.Type}, {Path.GetFileNameWithoutExtension(task.Node.Name)}, {task.Node.Name})");
                    task.Node.Id = await _coreDataClient.Backend.UploadFileAsync(task.Node.ParentId, task.Node.Type, Path.GetFileNameWithoutExtension(task.Node.Name), task.Node.Name, task.DataStream, ct, progress).ConfigureAwait(false);
                    Log.Trace($"InternalRun: => task.Node.Id = {task.Node.Id}");
                }
            }
            catch (AggregateException e)
            {
                HandleException(task, e);
            }
            catch (WebException e)
            {
                HandleException(task, e);
            }
            await TaskCleanupAsync(task).ConfigureAwait(false);

            Log.Info($"Worker finished saving {task.Node.Id} ({task.Node.Path})");
        }

        /// <summary>
        /// Local timestamps are captured first because they are copied back onto the node that the
        /// cache refresh returns.
        /// </summary>
        private async Task TaskCleanupAsync(UploadFileTask task)
        {
            var localLastModified = task.Node.LastModified;
            var localCreated = task.Node.Created;
            if (!task.Node.LocalStorage)
            {
                Log.Debug($"TaskCleanupAsync: CoredataSaveFileTask: Removing from local store {task.Node.Path}");
                _fileSystemStorages.LocalStore.RemoveNode(task.Node.Path);
            }

            // Content stays locked while the file is still open; only closed files are unlocked
            // here.
            if (!_openFileManager.IsFileOpen(task.Node.Path) && task.Node.hasContent())
            {
                task.Node.content.Locked = false;
            }

            // A null result skips the copy steps below, but the stream is still closed and the
            // flags are still cleared.
            var freshNode =
                await _fileSystemStorages.Cache.UpdateCacheAndSnapshotIdAsync(task.Node.Path).ConfigureAwait(false);
            if (freshNode != null)
            {
                // A refreshed node without an ID takes the one used or returned by the upload.
                // Otherwise, for nodes not held in local storage, the parent directory cache is
                // invalidated.
                if (string.IsNullOrEmpty(freshNode.Id))
                {
                    freshNode.Id = task.Node.Id;
                    Log.Error($"TaskCleanupAsync: freshNode doesn't have id, updated with {task.Node.Id}");
                }
                else if (!task.Node.LocalStorage)
                {
                    _fileSystemStorages.Cache.InvalidateParentDirCache(task.Node, freshNode);
                }

                if (task.Node.content != null)
                    freshNode.content = task.Node.content;

                // Clears only the Hidden bit: attributes 0x22 (Hidden plus Archive) become 0x20.
                freshNode.Attributes = task.Node.Attributes & ~(uint)FileAttributes.Hidden;
                freshNode.LastModified = localLastModified;
                freshNode.Created = localCreated;

                Log.Trace(() =>
                    $"TaskCleanupAsync: UpdateCacheAndSnapshotIdAsync:\n{JsonConvert.SerializeObject(freshNode, Formatting.Indented)}");
            }

            task.DataStream.Close();
            task.Node.Uncommitted = false;
            task.Node.WritePending = false;

            Log.Info($"Worker finished saving {task.Node.Id} ({task.Node.Path})");
        }

        /// <summary>
        /// Handles a 409 response. It marks the task as not retryable and adds the response body to
        /// the error text. Unless the node is in local storage, it drops the local store entry and
        /// the cached nodes under the parent path. It then blocks until the cache refresh for the
        /// path finishes.
        /// </summary>
        private string HandleConflict(UploadFileTask task, HttpWebResponse response)
        {
            task.noRetry = true;
            var responseBody = "";
            using (var responseStream = response.GetResponseStream())
            {
                responseBody = responseStream.ReadToEnd();
            }

            var errortext = ErrorUtils.AppendResponseBody(responseBody,
                $"Unable to save file {task.Node.Path}: ");
            if (!task.Node.LocalStorage)
            {
                _fileSystemStorages.LocalStore.RemoveNode(task.Node.Path);
                _fileSystemStorages.Cache.RemoveNodesRecursively(PathInfoHelper.GetParentPath(task.Node.Path));
            }

            _fileSystemStorages.Cache.UpdateCacheAndSnapshotIdAsync(task.Node.Path).Wait();
            task.Node.Uncommitted = false;
            task.Node.WritePending = false;

            return errortext;
        }

        /// <summary>
        /// Gives up on the upload: sets noRetry so that ShouldRetry returns false, saves the
        /// content to the recovery store and clears WritePending. The store and cache cleanup, and
        /// clearing Uncommitted, run only when the file is neither open nor holding locked content.
        /// </summary>
        private string HandleTerminalFailure(UploadFileTask task, string errormsg)
        {
            task.noRetry = true;
            PreserveToRecoveryStore(task);
            bool currentTaskIsLastOne = _openFileManager.IsFileOpen(task.Node.Path) ||
                                        (task.Node.content != null && task.Node.content.Locked);
            if (!currentTaskIsLastOne)
            {
                if (!task.Node.LocalStorage)
                {
                    _fileSystemStorages.LocalStore.RemoveNode(task.Node.Path);
                    _fileSystemStorages.Cache.RemoveNodesRecursively(PathInfoHelper.GetParentPath(task.Node.Path));
                }

                _fileSystemStorages.Cache.UpdateCacheAndSnapshotIdAsync(task.Node.Path).Wait();
                task.Node.Uncommitted = false;
            }

            task.Node.WritePending = false;

            return errormsg;
        }

        /// <summary>
        /// Copies content only when the node has valid content. Failures are logged and swallowed
        /// so that terminal handling continues.
        /// </summary>
        private void PreserveToRecoveryStore(UploadFileTask task)
        {
            try
            {
                if (task.Node != null && task.Node.hasContent() && task.Node.hasValidContent())
                    _fileSystemStorages.LocalRecoveryStore.AddFile(task.Node);
            }
            catch (Exception e)
            {
                Log.Warn($"Failed to preserve {task.Node?.Path} to recovery store before giving up", e);
            }
        }

        /// <summary>
        /// Null when there is no exception, no response, or a response that is not HTTP.
        /// </summary>
        private static HttpStatusCode? GetStatusCode(WebException webException)
        {
            var response = webException?.Response as HttpWebResponse;
            return response?.StatusCode;
        }

        private void HandleException(UploadFileTask task, Exception ex)
        {
            string errormsg;
            // Accepts a WebException directly or as the first inner exception of an
            // AggregateException. Anything else leaves webException null and falls to the last
            // branch.
            var webException = ex as WebException ?? (ex as AggregateException)?.InnerException as WebException;
            HttpStatusCode? statusCode = GetStatusCode(webException);
            bool isNotificationRequired = true;

            // A 409 goes to conflict handling and a 410 is terminal at once. A bounded status
            // becomes terminal once Runs reaches MaxUploadRetries: with a cap of 3, a 500 on Runs
            // 3 is terminal. A 504 only builds a message and leaves the decision to ShouldRetry.
            if (webException?.Status == WebExceptionStatus.ProtocolError)
            {
                var response = webException.Response as HttpWebResponse;
                var statusDescription = response.StatusDescription;
                var status = response.StatusCode;
                if (status == HttpStatusCode.Conflict)
                {
                    errormsg = HandleConflict(task, response);
                }
                else if (status == HttpStatusCode.Gone)
                {
                    errormsg = HandleTerminalFailure(task, $"Async File upload failed: {task.Node.Path}. status code: {status} - {statusDescription}");
                }
                else if (IsBoundedResponseStatus(status) && task.Runs >= _configuration.MaxUploadRetries)
                {
                    errormsg = HandleTerminalFailure(task, $"Async File upload failed: {task.Node.Path}. status code: {status} - {statusDescription}");
                }
                else
                {
                    errormsg = $"Async File upload failed: {task.Node.Path}. status code: {status} - {statusDescription}";
                }
            }
            else if (webException?.Status == WebExceptionStatus.RequestCanceled)
            {
                isNotificationRequired = false;
                errormsg = $"Async file upload failed: {task.Node.Path} - {ex.Message}";
            }
            else
            {
                errormsg = $"Async file upload failed: {task.Node.Path} - {(ex is AggregateException ? ((AggregateException)ex).InnerException?.Message : ex.Message)}";
            }
            throw new TaskWebException(errormsg, statusCode, isNotificationRequired);
        }
    }
}
