/*
 * Fetches a folder's children from the backend by virtual path and writes them into the node cache
 * for that path. No errors are caught here, so backend failures reach BaseTaskRunner.RunTask
 * unchanged.
 */
using System.Threading;
using System.Threading.Tasks;
using CoreData.Desktop.Engine.Async.Tasks;
using CoreData.Desktop.Engine.Client;
using CoreData.Desktop.Engine.Node.Cache;

namespace CoreData.Desktop.Engine.Async.Runners
{
    public class EnumDirTaskRunner : BaseTaskRunner<EnumDirTask>, IEnumDirTaskRunner
    {
        private readonly ICoreDataClient _coreDataClient;
        private readonly INodeCache _nodeCache;

        public EnumDirTaskRunner(ICoreDataClient client, INodeCache cache)
        {
            _coreDataClient = client;
            _nodeCache = cache;
        }

        public override RetryOptions RetryOptions => new RetryOptions {Throttle = 0};

        protected override async Task InternalRun(EnumDirTask task, CancellationToken ct)
        {
            Log.Debug("Worker enumerating directory (ASYNC): " + task.VirtualPath);


            var childrenList = await _coreDataClient.Backend.GetChildrenByVirtualPathAsync(task.VirtualPath, ct).ConfigureAwait(false);
            // The cache is updated only after the full listing has arrived, so a failed or
            // cancelled request leaves it as it was.
            _nodeCache.UpdateDocumentCache(childrenList, task.VirtualPath);
        }
    }
}
