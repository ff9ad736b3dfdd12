/*
 * Task reporter that shows tray balloons through IBubbleProvider. It shows a success balloon only
 * after a retry, and an error balloon unless the failure says none is required.
 */
using CoreData.Common.Reporters;
using CoreData.Desktop.Engine.Async.Reporters;
using CoreData.Desktop.Engine.Async.Tasks;
using log4net;
using System;
using System.Windows.Forms;

namespace CoreData.Desktop.Reporters
{
    public class BubbleReporter : ITaskReporter
    {
        #region Constants

        private static readonly ILog Log = LogManager.GetLogger(typeof(BubbleReporter));

        #endregion


        #region Private Fields

        private readonly IBubbleProvider _bubbleProvider;

        #endregion


        #region Constructor

        public BubbleReporter(IBubbleProvider bubbleProvider)
        {
            _bubbleProvider = bubbleProvider;
        }

        #endregion


        #region Implementation of IReporter<ICoreDataTask>

        public bool ReportSuccess(ICoreDataTask task, string message)
        {
            // Runs counts executions. A task that succeeds on its first run (Runs 1) gets no
            // balloon and false; one that succeeds on run 2 or later gets a balloon and true.
            if (task.Runs > 1)
            {
                var balloon = new Balloon($"{task} finished successfully after retry", message, ToolTipIcon.Info);

                _bubbleProvider.ShowBalloonTip(balloon);

                return true;
            }

            return false;
        }

        public bool ReportError(ICoreDataTask task, string message, Exception reason)
        {
            Log.Error(task + " failed: " + message, reason);

            // A null reason or any exception other than TaskWebException gives null here, so ??
            // true shows the balloon. Only a TaskWebException with IsNotificationRequired false
            // suppresses it. The error is logged and true is returned either way.
            if ((reason as Engine.Async.Exceptions.TaskWebException)?.IsNotificationRequired ?? true)
            {
                var balloon = new Balloon($"{task} failed", message, ToolTipIcon.Error);

                _bubbleProvider.ShowBalloonTip(balloon);
            }

            return true;
        }

        #endregion
    }
}
