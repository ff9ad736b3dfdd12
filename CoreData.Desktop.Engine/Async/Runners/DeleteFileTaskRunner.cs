/*
 * Deletes a node through the file system layer and turns failures into TaskFailedException, with a
 * retry budget kept on the task. A conflict ends retries at once and re-resolves the node from the
 * cache. Other file system errors spend one attempt and refresh the cached document. Once attempts
 * run out, the message is built from a settings check and a cache lookup.
 */
using System.Threading;
using System.Threading.Tasks;
using CoreData.Common.Authentication;
using CoreData.Desktop.Engine.Async.Exceptions;
using CoreData.Desktop.Engine.Async.Tasks;
using CoreData.Desktop.Engine.Filesystem;
using CoreData.Desktop.Engine.Node.Cache;
using CoreData.Rest.Backend;

namespace CoreData.Desktop.Engine.Async.Runners
{
    public class DeleteFileTaskRunner : BaseTaskRunner<DeleteFileTask>, IDeleteFileTaskRunner
    {
        private readonly IBackendVerifier _backendVerifier;
        private readonly ICoreFS _coreFs;
        private readonly INodeCache _nodeCache;

        public DeleteFileTaskRunner(IBackendVerifier backendVerifier, ICoreFS fs, INodeCache cache)
        {
            _backendVerifier = backendVerifier;
            _coreFs = fs;
            _nodeCache = cache;
        }

        public override bool ShouldRetry(DeleteFileTask task, System.Exception failure)
        {
            // Retries while attempts remain. InternalRun decrements the count before asking, so a
            // task with 1 attempt left gets no retry after its next failure.
            return task.RetryAttemptsLeft != 0;
        }

        protected override async Task InternalRun(DeleteFileTask task, CancellationToken ct)
        {
            Log.Info("Deleting Node " + task.NodePath);

            try {
                await _coreFs.DeleteNodeAsync(task.NodePath).ConfigureAwait(false);
            }
            catch (CoreFSConflictException e) {
                // Zeroing the count makes ShouldRetry false for this failure, so no further
                // attempt is made.
                task.RetryAttemptsLeft = 0;
                _nodeCache.ResolveNode(task.NodePath, false);
                throw new TaskFailedException("Failed to delete file", e);
            }
            catch (CoreFSException e) {
                Log.Warn("Failed to delete node [" + task.NodePath + "].");

                var failureReason = "Failed to delete file.";

                task.RetryAttemptsLeft--;
                if (!ShouldRetry(task, e)) {
                    // With valid settings the node is looked up again, and a missing node adds the
                    // not-found hint. Otherwise the cached document is refreshed and the user is
                    // told to reload the folder.
                    if (_backendVerifier.VerifySettings(EAuthenticationAttemptSource.PriviDor).IsValid) {
                        var node = _nodeCache.ResolveNode(task.NodePath, false);
                        if (node == null)
                            failureReason += " File not found.";
                    }
                    else {
                        _nodeCache.UpdateDocumentCache(task.Node);
                        failureReason += " Press F5 to refresh the folder.";
                    }
                }
                else {
                    _nodeCache.UpdateDocumentCache(task.Node);
                }

                throw new TaskFailedException(failureReason, e);
            }

            Log.Debug("Deleting Task Finished " + task.NodePath);
        }
    }
}
