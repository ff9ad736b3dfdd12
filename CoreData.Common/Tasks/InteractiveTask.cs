using System;
using System.Diagnostics;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using CoreData.Common.Extensions;
using log4net;

namespace CoreData.Common.Tasks
{
    public class InteractiveTask : IInteractiveTask
    {
        private static readonly ILog Log = LogExtensions.GetCurrentClassLogger();

        /// <summary>
        /// A faulted task throws its AggregateException as Task.Wait does.
        /// </summary>
        public InteractiveTaskResult Run(Task task, CancellationTokenSource cancellationTokenSource, string message, TimeSpan questionInterval, TimeSpan timeout)
        {
            var watch = Stopwatch.StartNew();
            while (true)
            {
                var left = timeout - watch.Elapsed;
                if (left <= TimeSpan.Zero)
                {
                    return InteractiveTaskResult.timeout;
                }
                if (task.Wait(questionInterval < left ? questionInterval : left))
                {
                    return InteractiveTaskResult.success;
                }
                if (watch.Elapsed >= timeout)
                {
                    return InteractiveTaskResult.timeout;
                }

                var answer = MessageBox.Show($"{message}{Environment.NewLine}{Environment.NewLine}This takes longer than expected. Keep waiting?",
                    "CoreData", MessageBoxButtons.YesNo, MessageBoxIcon.Question);
                if (answer != DialogResult.Yes && !task.IsCompleted)
                {
                    Log.Info($"User stopped waiting: {message}");
                    cancellationTokenSource.Cancel();
                    return InteractiveTaskResult.cancelled;
                }
            }
        }
    }
}
