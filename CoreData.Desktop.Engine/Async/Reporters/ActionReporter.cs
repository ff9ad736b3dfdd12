/*
 * Turns a pair of delegates into an ITaskReporter: each report method forwards to its stored
 * function and returns that result.
 */
using CoreData.Desktop.Engine.Async.Exceptions;
using CoreData.Desktop.Engine.Async.Tasks;
using System;

namespace CoreData.Desktop.Engine.Async.Reporters
{
    public class ActionReporter : ITaskReporter
    {
        private Func<ICoreDataTask, string, bool> successHandler;
        private Func<ICoreDataTask, string, Exception, bool> errorHandler;

        public ActionReporter(Func<ICoreDataTask, string, bool> success,
            Func<ICoreDataTask, string, Exception, bool> error)
        {
            successHandler = success;
            errorHandler = error;
        }

        /// <summary>
        /// Builds an error-only reporter whose success reports always return false. Each error
        /// first loses one TaskFailedException layer, then one AggregateException layer (its first
        /// inner exception). For example, a TaskFailedException wrapping an AggregateException
        /// wrapping an IOException hands the handler the IOException.
        /// </summary>
        public static ActionReporter OnError(Func<ICoreDataTask, Exception, bool> handler)
        {
            return new ActionReporter((_, __) => false, (task, m, e) =>
            {
                if (e is TaskFailedException)
                {
                    e = e.InnerException;
                }

                if (e is AggregateException)
                {
                    e = e.InnerException;
                }

                return handler(task, e);
            });
        }

        public bool ReportSuccess(ICoreDataTask task, string message)
        {
            return successHandler(task, message);
        }

        public bool ReportError(ICoreDataTask task, string message, Exception reason)
        {
            return errorHandler(task, message, reason);
        }
    }
}
