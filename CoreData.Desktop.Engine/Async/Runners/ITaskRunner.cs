/*
 * Declares task runner contracts. The non-generic runner runs any task, decides on retries,
 * exposes RetryOptions and lists dependent tasks in process. The generic one inherits it and adds
 * the same operations typed to one task type, contravariant in T.
 */
using CoreData.Desktop.Engine.Async.Tasks;
using System;
using System.Threading;
using System.Threading.Tasks;

namespace CoreData.Desktop.Engine.Async.Runners
{
    public interface ITaskRunner<in T> : ITaskRunner where T : ICoreDataTask
    {
        Task RunTask(T task, CancellationToken ct);
        bool ShouldRetry(T task, Exception failure);
        TaskInfo[] GetDependedTasksInProcess(T task);
    }

    public interface ITaskRunner
    {
        Task RunTask(ICoreDataTask task, CancellationToken ct);
        bool ShouldRetry(ICoreDataTask task, Exception failure);
        RetryOptions RetryOptions { get; }
        TaskInfo[] GetDependedTasksInProcess(ICoreDataTask task);
    }
}
