/*
 * Receives success and error reports for a task; each call returns a bool to its caller.
 */
using System;
using CoreData.Desktop.Engine.Async.Tasks;

namespace CoreData.Desktop.Engine.Async.Reporters
{
    public interface ITaskReporter
    {
        bool ReportSuccess(ICoreDataTask task, string message);
        bool ReportError(ICoreDataTask task, string message, Exception reason);
    }
}
