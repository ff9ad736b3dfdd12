/*
 * Adapts typed task runners to the untyped ITaskRunner interface and wraps each run with
 * bookkeeping. Untyped calls cast the task to T and forward to the typed overloads, which
 * subclasses override. RunTask bumps the run count, marks the task Running, awaits the subclass's
 * InternalRun and marks the task Done on success.
 */
using System;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using CoreData.Desktop.Engine.Async.Tasks;
using log4net;

namespace CoreData.Desktop.Engine.Async.Runners
{
    public abstract class BaseTaskRunner<T> : ITaskRunner<T> where T : ICoreDataTask
    {
        protected static readonly ILog Log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        protected abstract Task InternalRun(T task, CancellationToken ct);

        /// <summary>
        /// The cast throws InvalidCastException for a task that is not a T.
        /// </summary>
        public bool ShouldRetry(ICoreDataTask task, Exception failure)
        {
            return ShouldRetry((T)task, failure);
        }

        public virtual bool ShouldRetry(T task, Exception failure)
        {
            return false;
        }

        public virtual RetryOptions RetryOptions => new RetryOptions();

        public virtual TaskInfo[] GetDependedTasksInProcess(ICoreDataTask task)
        {
            return GetDependedTasksInProcess((T) task);
        }

        public virtual TaskInfo[] GetDependedTasksInProcess(T task)
        {
            return new TaskInfo[0];
        }

        public async Task RunTask(T task, CancellationToken ct)
        {
            // Incremented before the run, so retry policies that read Runs see 1 during and after
            // the first attempt.
            task.Runs++;

            task.Progress.Status = Tasks.TaskStatus.Running;
            try {
                await InternalRun(task, ct).ConfigureAwait(false);
                task.Progress.Status = Tasks.TaskStatus.Done;
            }
            catch (AggregateException e) {
                // Fix AggregateException to simplify our handling of exceptions up the stack.
                task.Progress.Status = Tasks.TaskStatus.Faulted;
                // Only AggregateException is unwrapped and marked Faulted; other exceptions
                // propagate as thrown, with no status change here.
                throw e.InnerException;
            }
        }

        public async Task RunTask(ICoreDataTask task, CancellationToken ct)
        {
            await RunTask((T) task, ct).ConfigureAwait(false);
        }
    }
}
