/*
 * Declares how tasks are queued and found. A task can be queued at once, optionally with the
 * caller's CancellationTokenSource, or after an integer delay, and each queue call returns a
 * TaskInfo. Lookups filter by task type or predicate, by GUI visibility, or by the path or prefix
 * of a pending DeleteFileTask. CancelPendingDelete returns an int.
 */
using System;
using System.Collections.Generic;
using CoreData.Desktop.Engine.Async.Tasks;
using System.Threading;

namespace CoreData.Desktop.Engine.Async
{
    public interface ITaskManager
    {
        bool AcceptTasks { get; set; }

        bool PersistTasks { get; set; }

        TaskInfo QueueTask(ICoreDataTask task, CancellationTokenSource cts = null);

        TaskInfo<T> QueueTask<T>(T task, CancellationTokenSource cts = null) where T : ICoreDataTask;

        TaskInfo<T> QueueDelayed<T>(T task, int delay) where T : ICoreDataTask;

        IEnumerable<TaskInfo> GetTasksInfo();
        
        IEnumerable<TaskInfo> GetTasksInfo(Func<ICoreDataTask, bool> predicate);

        IEnumerable<TaskInfo<T>> GetTasksInfo<T>() where T : ICoreDataTask;

        IEnumerable<TaskInfo<T>> GetTasksInfo<T>(Func<T, bool> predicate) where T : ICoreDataTask;

        IEnumerable<ICoreDataTask> GetGUIVisibleTasks();

        IEnumerable<TaskInfo<DeleteFileTask>> GetPendingDeletesForPath(string path);

        IEnumerable<TaskInfo<DeleteFileTask>> GetPendingDeletesForPrefix(string prefix);

        int CancelPendingDelete(string path);
    }
}
