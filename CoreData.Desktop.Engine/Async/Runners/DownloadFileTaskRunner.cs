/*
 * Streams a node's file content from the backend into a new local content buffer, and swaps that
 * buffer onto the node once the copy completes. A progress callback updates the task's activity
 * time, percentage and stream position as bytes arrive. Any exception, cancellation included, goes
 * through HandleException. HandleException always throws TaskFailedException, with a message drawn
 * from the web response when one is available.
 */
using System;
using System.Net;
using System.Threading;
using System.Threading.Tasks;
using CoreData.Desktop.Engine.Async.Exceptions;
using CoreData.Desktop.Engine.Async.Tasks;
using CoreData.Desktop.Engine.Client;
using CoreData.Desktop.Engine.Node.Cache;
using CoreData.Rest.Contracts.Nodes;

namespace CoreData.Desktop.Engine.Async.Runners
{
    public class DownloadFileTaskRunner : BaseTaskRunner<DownloadFileTask>, IDownloadFileTaskRunner
    {
        private readonly ICoreDataClient _coreDataClient;

        public DownloadFileTaskRunner(ICoreDataClient client)
        {
            _coreDataClient = client;
        }

        public override RetryOptions RetryOptions => new RetryOptions {Throttle = 0};

        protected override async Task InternalRun(DownloadFileTask task, CancellationToken ct)
        {
            Log.Debug("Downloading file (ASYNC)" + task.Node.Id + " (" + task.Node.Path + ") Length: " +
                         task.Node.Size);

            // The buffer is built before the request and attached to the node only after a
            // complete copy, so a failed download leaves the node's existing content in place.
            var content = new LocalContent(null, NodeCache.LOCAL_CONTENT_TIMEOUT, task.Node.Size);

            try {
                await _coreDataClient.Backend.CopyFileContentAsync(task.Node.Id,
                    task.Node.Version,
                    content.Stream,
                    ct,
                    new Progress<int>((bytesCopied) =>
                    {
                        task.LastNetworkActivity = DateTime.Now;
                        // Percent of Node.Size, e.g. 512 of 2048 bytes gives 25; an empty file is
                        // all there at once.
                        task.Progress.Progress = task.Node.Size > 0 ? (int) ((double) bytesCopied / task.Node.Size * 100.0) : 100;
                        task.StreamPosition = bytesCopied;
                    })).ConfigureAwait(false);

                try {
                    // Locked old content cannot be cleared. The failure is only logged, and the
                    // new content is still assigned below.
                    task.Node.ClearContent();
                }
                catch (InvalidOperationException) {
                    Log.Warn("DownloadFileTask: Unable to clear LOCKED content (" + task.Node.content.Id + ") for " + task.Node.Path);
                }
                task.Node.content = content;
                task.Node.Downloading = false;
            }
            catch (Exception e) {
                HandleException(e, task);
            }
        }

        private static void HandleException(Exception ex, DownloadFileTask task)
        {
            // The message is refined in two steps. An AggregateException contributes its inner
            // message and inner WebException. An HTTP protocol error then replaces the text with
            // status code and description; a 404, for example, gives "status code: NotFound - "
            // plus the server's description.
            var failureReason = "Async file download failed: " + task.Node.Path + " - " + ex.Message;

            var innerException = ex as WebException;
            if (innerException == null && ex is AggregateException) {
                failureReason = "Async file download failed: " + task.Node.Path + " - " +
                                ((AggregateException) ex).InnerException?.Message;
                innerException = ((AggregateException) ex).InnerException as WebException;
            }

            if (innerException?.Status == WebExceptionStatus.ProtocolError) {
                var response = (HttpWebResponse) innerException.Response;
                var statusDescription = response.StatusDescription;
                var statusCode = response.StatusCode;
                failureReason = $"Async File download failed: {task.Node.Path}. status code: {statusCode} - {statusDescription}";
            }

            throw new TaskFailedException(failureReason, ex);
        }
    }
}
