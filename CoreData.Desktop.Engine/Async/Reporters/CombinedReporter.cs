/*
 * Sends each success or error report to both wrapped reporters, first then second, and returns
 * true when either of them returns true.
 */
using System;
using CoreData.Desktop.Engine.Async.Tasks;

namespace CoreData.Desktop.Engine.Async.Reporters
{
    public class CombinedReporter : ITaskReporter
    {
        protected readonly ITaskReporter FirstReporter;
        protected readonly ITaskReporter SecondReporter;

        public CombinedReporter(ITaskReporter firstReporter, ITaskReporter secondReporter)
        {
            FirstReporter = firstReporter;
            SecondReporter = secondReporter;
        }

        public bool ReportSuccess(ICoreDataTask task, string message)
        {
            return ExecuteReporters(r => r.ReportSuccess(task, message));
        }

        public bool ReportError(ICoreDataTask task, string message, Exception reason)
        {
            return ExecuteReporters(r => r.ReportError(task, message, reason));
        }

        private bool ExecuteReporters(Func<ITaskReporter, bool> executeReporter)
        {
            var result = executeReporter(FirstReporter);
            // The non-short-circuit |= still runs the second reporter after the first returns
            // true; false from the first and true from the second gives true.
            result |= executeReporter(SecondReporter);
            return result;
        }
    }
}
