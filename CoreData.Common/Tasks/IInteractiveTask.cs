using System;
using System.Threading;
using System.Threading.Tasks;

namespace CoreData.Common.Tasks
{
    public enum InteractiveTaskResult
    {
        success,
        timeout,
        cancelled
    }

    public interface IInteractiveTask
    {
        /// <summary>
        /// Waits for task up to timeout, asking the user every questionInterval whether to go on
        /// waiting; a "no" cancels the task through cancellationTokenSource.
        /// </summary>
        InteractiveTaskResult Run(Task task, CancellationTokenSource cancellationTokenSource, string message, TimeSpan questionInterval, TimeSpan timeout);
    }
}
