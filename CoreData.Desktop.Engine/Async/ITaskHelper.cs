/*
 * Declares one awaitable operation. It takes a task, a cancellation token, a task reporter, a
 * default reporter and a SemaphoreSlim throttler.
 */
using System.Threading.Tasks;
using CoreData.Desktop.Engine.Async.Reporters;
using CoreData.Desktop.Engine.Async.Tasks;
using System.Threading;

namespace CoreData.Desktop.Engine.Async
{
    public interface ITaskHelper
    {
        Task WithRetry(ICoreDataTask task, CancellationToken ct, ITaskReporter reporter, ITaskReporter defaultReporter, SemaphoreSlim throttler);
    }
}
