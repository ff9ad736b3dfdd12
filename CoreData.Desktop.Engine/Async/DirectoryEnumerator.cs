/*
 * Runs a directory listing for a virtual path through the task manager and blocks the caller until
 * the listing finishes or times out. Execute looks up EnumDirTask entries for the same path while
 * holding a lock. It then either joins those entries or queues a new task, and picks a way to wait
 * before the lock is released. The wait itself happens only after the lock is released. When a
 * question interval is configured, the wait goes through the interactive task; otherwise it is a
 * plain timed wait.
 */
using System;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using CoreData.Common.Config;
using CoreData.Common.Tasks;
using CoreData.Desktop.Engine.Async.Tasks;
using CoreData.Rest.Contracts.Nodes;
using log4net;
using Task = System.Threading.Tasks.Task;

namespace CoreData.Desktop.Engine.Async
{
    public class DirectoryEnumerator : IDirectoryEnumerator
    {
        private static readonly ILog Log = log4net.LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);
        private readonly IConfiguration _configuration;
        private readonly IInteractiveTask _interactiveTask;
        /// <summary>
        /// Keeps the lookup of existing tasks and the queuing of a new one together, so two Execute
        /// calls on this instance cannot interleave between them.
        /// </summary>
        private readonly object _sync = new object();
        private readonly ITaskManager _taskManager;

        public DirectoryEnumerator(IConfiguration configuration, ITaskManager taskManager, IInteractiveTask interactiveTask)
        {
            _configuration = configuration;
            _taskManager = taskManager;
            _interactiveTask = interactiveTask;
        }

        public InteractiveTaskResult Execute(string virtualPath)
        {
            Log.Debug($"Enumerating directory: {virtualPath}");
            TaskInfo<EnumDirTask>[] enumTasks;
            Func<InteractiveTaskResult> waitAction;

            // The wait delegate is only built inside the lock and is invoked after it is released,
            // so a long wait on one path does not hold up other callers' lookups.
            lock (_sync)
            {
                //Activate an existing task where applicable
                enumTasks = _taskManager.GetTasksInfo<EnumDirTask>(t => t.VirtualPath == virtualPath).ToArray();

                if (!enumTasks.Any())
                {
                    CancellationTokenSource cancelSource = new CancellationTokenSource();
                    var enumDirTask = new EnumDirTask(virtualPath);
                    var enumTask = _taskManager.QueueTask(enumDirTask, cancelSource);
                    // A zero interval means no interactive prompting; any other value passes the
                    // cancellation source, QuestionInterval and Timeout to _interactiveTask.Run.
                    if (_configuration.VirtualNavAwaitQuestionInterval != 0)
                    {
                        waitAction = () => _interactiveTask.Run(enumTask.Task, cancelSource, "Listing directory: " + virtualPath, QuestionInterval, Timeout);
                    }
                    else
                    {
                        // Wait returns true only if the task completes within Timeout; a faulted
                        // task surfaces as an AggregateException, caught below.
                        waitAction = () => enumTask.Task.Wait(Timeout) ? InteractiveTaskResult.success : InteractiveTaskResult.timeout;
                    }
                }
                else if (enumTasks.Length == 1)
                {
                    Log.Info($"Found active ENUM task for {virtualPath}");
                    // An existing task is joined rather than duplicated, and the wait succeeds as
                    // soon as any matching task completes.
                    waitAction = () =>
                    {
                        return Task.WhenAny(enumTasks.Select(info => info.Task)).Wait(Timeout) ? InteractiveTaskResult.success : InteractiveTaskResult.timeout;
                    };
                }
                else
                {
                    // Several matching tasks get the same WhenAny wait as one; this case is only
                    // logged at error level.
                    Log.Error($"Found > 1 active ENUM tasks for {virtualPath}");
                    waitAction = () =>
                    {
                        return Task.WhenAny(enumTasks.Select(info => info.Task)).Wait(Timeout) ? InteractiveTaskResult.success : InteractiveTaskResult.timeout;
                    };
                }
            }

            try
            {
                return waitAction();
            }
            catch (AggregateException ae)
            {
                Log.Error($"Failed to enum directory: {virtualPath}", ae.InnerException);
                throw ae.InnerException;
            }
        }

        /// <summary>
        /// Both values are re-read from configuration on every access; for example,
        /// VirtualNavApiTimeout 30 gives a 30-second wait.
        /// </summary>
        private TimeSpan Timeout => TimeSpan.FromSeconds(_configuration.VirtualNavApiTimeout);
        private TimeSpan QuestionInterval => TimeSpan.FromSeconds(_configuration.VirtualNavAwaitQuestionInterval);
    }
}
