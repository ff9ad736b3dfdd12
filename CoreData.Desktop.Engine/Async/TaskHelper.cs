/*
 * Runs one task through its runner until it succeeds or the runner refuses a retry. Each attempt
 * holds one permit of the shared throttle semaphore. The permit is released when the attempt ends,
 * and also while tasks the attempt depends on are still running. Failures go to the task's
 * reporter, or to the default reporter when that one declines. Each retry waits for either the
 * configured delay or a runner-specific one.
 */
using System;
using System.Linq;
using System.Net;
using System.Threading;
using System.Threading.Tasks;
using CoreData.Common.Config;
using CoreData.Desktop.Engine.Async.Exceptions;
using CoreData.Desktop.Engine.Async.Reporters;
using CoreData.Desktop.Engine.Async.Runners;
using CoreData.Desktop.Engine.Async.Tasks;
using log4net;

namespace CoreData.Desktop.Engine.Async
{
	public class TaskHelper : ITaskHelper
	{
		private readonly IConfiguration _configuration;
		private readonly ITaskRunnerManager _taskRunnerManager;
		private readonly ILog _log = LogManager.GetLogger(System.Reflection.MethodBase.GetCurrentMethod().DeclaringType);

		public TaskHelper (IConfiguration configuration, ITaskRunnerManager taskRunnerManager)
		{
			_configuration = configuration;
			_taskRunnerManager = taskRunnerManager;
		}

		public async Task WithRetry (ICoreDataTask task, CancellationToken ct, ITaskReporter reporter, ITaskReporter defaultReporter, SemaphoreSlim throttler)
		{
			_log.Info("WithRetry() starts");
			var countLoop = 0;
			var runner = _taskRunnerManager.GetRunner(task);

			var delay = _configuration.TaskRetryDelay;
			// A runner's Throttle overrides the configured delay, and zero or negative means no
			// wait. Example: Throttle -5 gives delay 0, so the retry starts at once.
			var retryOptions = runner?.RetryOptions;
			if (retryOptions != null)
			{
				if(retryOptions.Throttle.HasValue)
					delay = retryOptions.Throttle.Value <= 0 ? 0 : retryOptions.Throttle.Value;
			}

			while (true)
			{
				_log.Info($"WithRetry() runs {countLoop++} loop, token {(ct.IsCancellationRequested ? "is cancelled" : "is not cancelled")}");
				// Checked before a permit is taken, so a cancelled token ends the loop no later
				// than the next pass, even after a retried failure.
				ct.ThrowIfCancellationRequested();

				try
				{
					await throttler.WaitAsync(ct);
					_log.Debug("WithRetry() enters SemaphoreSlim");
				}
				catch (Exception e) when (e is ObjectDisposedException || e is OperationCanceledException)
				{
					_log.Warn("WithRetry() doesn't enter SemaphoreSlim");
					throw;
				}

				try
				{
					_log.Debug("WithRetry() runs Inner Task");
					// The permit is given back while dependencies are awaited, so that they can
					// take one and run.
					await WaitDependedTasks(task, ct, runner, throttler);
					ct.ThrowIfCancellationRequested();
					await runner.RunTask(task, ct);
					break;
				}
				catch (TaskWebException te)
				{
					_log.Error("WithRetry() throws TaskWebException when runs the inner task", te);
					var mustThrow = false;
					var message = te.Message;
					// A 410 Gone ends the loop whatever the runner says. It is reported with this
					// fixed message instead of the server's.
					if (te.StatusCode == HttpStatusCode.Gone)
					{
						mustThrow = true;
						message = "Task could not be finished because parent folder has been removed or file is locked or file has been changed";
					}
					if(ProcessTaskException(message, te, task, reporter, defaultReporter, runner))
						mustThrow = true;
					if (mustThrow)
					{
						throw;
					}
				}
				catch (Exception ex)
				{
					_log.Error("WithRetry() throws Exception when runs the inner task", ex);
					if (ProcessTaskException(ex.Message, ex, task, reporter, defaultReporter, runner))
					{
						throw;
					}
				}
				finally
				{
					_log.Debug("WithRetry() releases SemaphoreSlim");
					// Released on every path, including success, so a pass holds its permit only
					// during its own attempt.
					throttler.Release();
				}

				// Reached only after a failure that the runner allows to retry.
				task.Progress.Status = Tasks.TaskStatus.RetryPending;
				if (delay > 0)
					await Task.Delay(delay, ct);
			}
			_log.Info("WithRetry() ends");
		}

		private static async Task WaitDependedTasks (ICoreDataTask task, CancellationToken ct, ITaskRunner runner, SemaphoreSlim throttler)
		{
			// The list is fetched again after each wait, so dependencies still in process are
			// waited for as well. The loop ends only when none remain.
			var waitdeps = runner.GetDependedTasksInProcess(task);
			while (waitdeps.Length > 0)
			{
				ct.ThrowIfCancellationRequested();
				// Taken again whatever the outcome, since the caller's finally releases it.
				throttler.Release();
				try { await Task.WhenAll(waitdeps.Select(p => p.Task)).ConfigureAwait(false); }
				finally { await throttler.WaitAsync().ConfigureAwait(false); }
				waitdeps = runner.GetDependedTasksInProcess(task);
			}
		}

		private static bool ProcessTaskException(string message, Exception te, ICoreDataTask task, ITaskReporter reporter, ITaskReporter defaultReporter, ITaskRunner runner)
		{
			// A false result means the reporter did not handle the error, so the default reporter
			// gets it. The method returns true when the caller must rethrow.
			if (!reporter.ReportError(task, message, te))
			{
				defaultReporter.ReportError(task, message, te);
			}

			return !runner.ShouldRetry(task, te);
		}
	}
}
