/*
 * Keeps the list of queued tasks, starts each one through the task helper and removes it when it
 * ends. The persisted queue is rewritten whenever a persistent task is added or removed. All runs
 * share one semaphore sized by MaxConcurrentTasks, so at most that many attempts run at once.
 * Tasks start at once or after a delay, and a cancelled token hides a task from every query before
 * it is removed. AcceptTasks starts false, and until it is set every started task is dropped
 * without running.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using CoreData.Common.Config;
using CoreData.Common.Services;
using CoreData.Common.Utils;
using CoreData.Desktop.Engine.Async.Persistance;
using CoreData.Desktop.Engine.Async.Reporters;
using CoreData.Desktop.Engine.Async.Tasks;
using log4net;

namespace CoreData.Desktop.Engine.Async
{
	public class TaskManager : ITaskManager
	{
		private static readonly ILog Log = LogManager.GetLogger(System.Reflection.MethodBase.GetCurrentMethod().DeclaringType);

		private readonly Lazy<ITaskHelper> _helper;
		private readonly ITaskPersistor _taskPersistor;
		private readonly ITaskReportersContainer _reportersContainer;
		private readonly Lazy<IConnectionLoseSubscriber> _connectionHealthSubscriber;
		public bool PersistTasks { get; set; }
		public  bool AcceptTasks { get; set; }
		/// <summary>
		/// Guarded by locking on itself; every read returns an array snapshot taken under the lock.
		/// </summary>
		private readonly List<TaskInfo> _tasks = new List<TaskInfo>();
		private readonly SemaphoreSlim throttler;

		public TaskManager (IConfiguration configuration, Lazy<ITaskHelper> helper, ITaskPersistor persistor, ITaskReportersContainer reportersContainer, Lazy<IConnectionLoseSubscriber> connectionHealthSubscriber)
		{
			AcceptTasks = false;
			_helper = helper;
			_taskPersistor = persistor;
			_reportersContainer = reportersContainer;
			_connectionHealthSubscriber = connectionHealthSubscriber;
			throttler = new SemaphoreSlim(configuration.MaxConcurrentTasks, configuration.MaxConcurrentTasks);
			PersistTasks = true;
		}

		private void AddTask (TaskInfo info)
		{
			Log.Debug("Adding task " + info.CoreDataTask);
			lock (_tasks)
			{
				_tasks.Add(info);
				// All non-cancelled persistent tasks are rewritten under the list lock, so writes
				// follow the order of list changes. A task flagged invalid to persist is logged
				// but still saved.
				if (PersistTasks && info.CoreDataTask.Persistent)
				{
					if (!info.CoreDataTask.IsValidToPersist)
						Log.ErrorFormat("Current task state is not valid to store it! {0}", info.CoreDataTask);
					_taskPersistor.Persist(GetPersistableTasks());
				}
			}
		}

		private void RemoveTask(ICoreDataTask task)
		{
			lock (_tasks)
			{
				// Removes the entry equal to a TaskInfo built from the task alone.
				_tasks.Remove(new TaskInfo(task));
				if (PersistTasks && task.Persistent)
				{
					_taskPersistor.Persist(GetPersistableTasks());
				}
			}
		}

		private async Task RunTask (ICoreDataTask task, CancellationToken ct)
		{
			try
			{
				var reporter = _reportersContainer.GetReporter(task);
				// Checked when the run starts, not when the task is queued. The exception is
				// logged below and the task is then removed.
				if (!AcceptTasks)
				{
					throw new TaskCanceledException();
				}

				await _helper.Value.WithRetry(task, ct, reporter, _reportersContainer.DefaultReporter, throttler).ConfigureAwait(false);
				Log.Info("Task finished successfully: " + task);
				if(!reporter.ReportSuccess(task, "Task finished successfully"))
					_reportersContainer.DefaultReporter.ReportSuccess(task, "Task finished successfully");
			}
			catch (TimeoutException te)
			{
				Log.Error("Task timeout failure: " + task, te);

				// The task's ReconnectOnTimeout sets isConnectionLost: true by default, false for
				// EnumDirTask.
				_connectionHealthSubscriber.Value.NotifyConnectionLost(explicitConnectionCheck: true, isConnectionLost: task.ReconnectOnTimeout, explanation: $"Task \"{task}\" has been timed out");
			}
			catch (Exception te)
			{
				if (te is TaskCanceledException)
				{
					Log.Error("RunTask() throws an exception", te);
				}
				else
				{
					var allTasks = string.Join("; ", GetTasksInfo().Select(t => t.CoreDataTask));
					Log.ErrorFormat("Task failure: {0}{1}All tasks: {2}{1}{3}", task, Environment.NewLine, allTasks, te);
				}
			}
			finally
			{
				// Runs on every outcome, so a finished, failed or refused task never stays listed.
				RemoveTask(task);
			}
		}

		public TaskInfo QueueTask (ICoreDataTask task, CancellationTokenSource cts = null)
		{
			if (cts == null)
				cts = new CancellationTokenSource();
			var tinfo = new TaskInfo(task, cts, null);
			// The task is listed, and persisted if persistent, before its run begins.
			AddTask(tinfo);
			var runTask = RunTask(task, cts.Token);
			runTask.ConfigureAwait(false);
			// Until this assignment the entry has neither Task nor DelayTask, so the generic
			// queries skip it.
			tinfo.Task = runTask;
			return tinfo;
		}

		public TaskInfo<T> QueueTask<T> (T task, CancellationTokenSource cts = null) where T : ICoreDataTask
		{
			if (cts == null)
				cts = new CancellationTokenSource();
			var tinfo = QueueTask((ICoreDataTask)task, cts);
			return new TaskInfo<T>((T)tinfo.CoreDataTask, tinfo.Cts, tinfo.DelayCts, tinfo.Task, tinfo.DelayTask);
		}

		public TaskInfo<T> QueueDelayed<T> (T task, int delay) where T : ICoreDataTask
		{
			var tinfo = QueueDelayedInternal(task, TimeSpan.FromMilliseconds(delay));
			return new TaskInfo<T>((T)tinfo.CoreDataTask, tinfo.Cts, tinfo.DelayCts, tinfo.Task, tinfo.DelayTask);
		}

		private TaskInfo QueueDelayedInternal(ICoreDataTask task, TimeSpan delay)
		{
			var delayCts = new CancellationTokenSource();
			var taskCts = new CancellationTokenSource();

			// The delay has its own token, so cancelling the task's token does not shorten the
			// wait. The continuation runs whatever the delay's outcome, so cancelling DelayCts
			// starts the task at once.
			var delayTask = Task.Delay(delay, delayCts.Token);
			delayTask.ConfigureAwait(false);
			var tinfo = new TaskInfo(task, taskCts, delayCts);

			AddTask(tinfo);

			tinfo.Task = delayTask.ContinueWith(async _ =>
			{
				if (taskCts.Token.IsCancellationRequested)
				{
					RemoveTask(task);
					taskCts.Token.ThrowIfCancellationRequested();
				}

				await RunTask(task, taskCts.Token).ConfigureAwait(false);
			}).Unwrap();
			tinfo.Task.ConfigureAwait(false);
			tinfo.DelayTask = delayTask;
			return tinfo;
		}

		public IEnumerable<TaskInfo> GetTasksInfo()
		{
			return GetTasksInfo(_ => true);
		}

		public IEnumerable<ICoreDataTask> GetGUIVisibleTasks()
		{
			return GetTasksInfo(t => t.VisibleInGUI).Select(info => info.CoreDataTask);
		}

		private IEnumerable<ICoreDataTask> GetPersistableTasks()
		{
			return GetTasksInfo(t => t.Persistent).Select(info => info.CoreDataTask);
		}

		public IEnumerable<TaskInfo> GetTasksInfo (Func<ICoreDataTask, bool> predicate)
		{
			lock (_tasks)
			{
				// Cancelled entries are left out even before RemoveTask drops them.
				return _tasks
				.Where(t => !t.Cts.IsCancellationRequested && predicate(t.CoreDataTask))
				.ToArray();
			}
		}

		public IEnumerable<TaskInfo<T>> GetTasksInfo<T> () where T: ICoreDataTask
		{
			return GetTasksInfo<T>(_ => true);
		}

		public IEnumerable<TaskInfo<T>> GetTasksInfo<T> (Func<T, bool> predicate) where T:ICoreDataTask
		{
			lock (_tasks)
			{
				// Unlike the non-generic query, this also leaves out entries that have neither
				// Task nor DelayTask set.
				return _tasks
				.Where(t => t.CoreDataTask is T && !t.Cts.IsCancellationRequested && (t.Task ?? t.DelayTask) != null && predicate((T)t.CoreDataTask))
				.Select(t => new TaskInfo<T>((T)t.CoreDataTask, t.Cts, t.DelayCts, t.Task, t.DelayTask))
				.ToArray();
			}
		}

		public IEnumerable<TaskInfo<DeleteFileTask>> GetPendingDeletesForPath (string path)
		{
			path = PathInfoHelper.TransformPath(path);
			return GetTasksInfo<DeleteFileTask>(t => t.NodePath == path);
		}

		public IEnumerable<TaskInfo<DeleteFileTask>> GetPendingDeletesForPrefix (string prefix)
		{
			prefix = PathInfoHelper.TransformPath(prefix);
			// A plain string prefix match, so a prefix of "/docs" also matches "/docs2/a".
			return GetTasksInfo<DeleteFileTask>(t => t.NodePath.StartsWith(prefix));
		}

		public int CancelPendingDelete (string path)
		{
			var count = 0;

			var tasksInfo = GetPendingDeletesForPrefix(path);

			// Already-cancelled deletes are not counted again, because the query skips them.
			foreach (var task in tasksInfo)
			{
				task.Cts.Cancel();
				count++;
			}

			return count;
		}
	}
}
