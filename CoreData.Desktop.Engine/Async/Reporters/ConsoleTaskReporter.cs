/*
 * A single shared reporter that does nothing with either kind of report and returns true for both.
 * The private constructor keeps Instance as the only instance.
 */
using System;
using CoreData.Desktop.Engine.Async.Tasks;

namespace CoreData.Desktop.Engine.Async.Reporters
{
    public class ConsoleTaskReporter : ITaskReporter
    {
        private ConsoleTaskReporter()
        {
        }

        public static ConsoleTaskReporter Instance { get; } = new ConsoleTaskReporter();

        public bool ReportSuccess(ICoreDataTask task, string message)
        {
            return true;
        }

        public bool ReportError(ICoreDataTask task, string message, Exception reason)
        {
            return true;
        }
    }
}
