/*
 * Bundles a queued core data task with its running Task, its delay Task and a cancellation source
 * for each, in a plain form and a typed form. The plain form compares tasks by reference, the
 * typed form by the task's own Equals. Both hash only the wrapped task, so two holders of one task
 * count as equal.
 */
using System;
using System.Threading;
using System.Threading.Tasks;

namespace CoreData.Desktop.Engine.Async.Tasks
{
    public class TaskInfo : IEquatable<TaskInfo>
    {
        public ICoreDataTask CoreDataTask { get; internal set; }
        /// <summary>
        /// Neither plain constructor sets this; callers assign it afterwards, as the rename runner
        /// does.
        /// </summary>
        public Task Task { get; set; }
        public Task DelayTask { get; set; }
        public CancellationTokenSource Cts { get; internal set; }
        public CancellationTokenSource DelayCts { get; internal set; }

        public TaskInfo(ICoreDataTask task)
            : this(task, null, null)
        {
        }

        public TaskInfo(ICoreDataTask ctask, CancellationTokenSource cts, CancellationTokenSource dcts)
        {
            CoreDataTask = ctask;
            Cts = cts;
            DelayCts = dcts;
        }

        public bool Equals(TaskInfo other)
        {
            return CoreDataTask == other.CoreDataTask;
        }

        public override int GetHashCode()
        {
            var hash = 17;
            // 17 times 16777619 is 285219523, which is XORed with the task's hash, so the result
            // depends on the task alone.
            hash = (hash * 16777619) ^ CoreDataTask.GetHashCode();
            return hash;
        }
    }

    public class TaskInfo<TaskType> : IEquatable<TaskInfo<TaskType>> where TaskType : ICoreDataTask
    {
        public TaskType CoredataTask { get; internal set; }
        public Task Task { get; set; }
        public Task DelayTask { get; set; }
        public CancellationTokenSource Cts { get; internal set; }
        public CancellationTokenSource DelayCts { get; internal set; }

        public TaskInfo(TaskType ctask, CancellationTokenSource cts, CancellationTokenSource dcts, Task task, Task delayTask)
        {
            CoredataTask = ctask;
            Cts = cts;
            DelayCts = dcts;
            Task = task;
            DelayTask = delayTask;
        }

        public bool Equals(TaskInfo<TaskType> other)
        {
            return CoredataTask.Equals(other.CoredataTask);
        }

        public override int GetHashCode()
        {
            var hash = 17;
            hash = (hash * 16777619) ^ CoredataTask.GetHashCode();
            return hash;
        }
    }
}
