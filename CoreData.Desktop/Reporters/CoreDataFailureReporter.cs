/*
 * Turns a terminal web failure of a recoverable task into a manual recovery of the file, with
 * message text chosen by HTTP status. Successes always return false. Errors are handled only when
 * the reason is a TaskWebException, the task is recoverable, its accepted status codes include the
 * status and it reports a terminal failure. Every other case returns false.
 */
using System;
using System.Linq;
using System.Net;

using CoreData.Desktop.Engine.Async.Exceptions;
using CoreData.Desktop.Engine.Async.Reporters;
using CoreData.Desktop.Engine.Async.Tasks;

namespace CoreData.Desktop.Reporters
{
    public class CoreDataFailureReporter(IRecoverable recoverable) : ITaskReporter
    {
        #region Methods Implementation of ITaskReporter

        public bool ReportSuccess(ICoreDataTask task, string message)
        {
            return false;
        }

        public bool ReportError(ICoreDataTask task, string message, Exception reason)
        {
            if (reason is not TaskWebException webException || task is not ICoreDataRecoverableTask recoverableTask)
                return false;

            // A missing status becomes default(HttpStatusCode), value 0. It matches only if
            // AcceptStatusCodes contains 0; otherwise the method returns false.
            var statusCode = webException.StatusCode ?? default(HttpStatusCode);
            // Both conditions must hold. An accepted 409 on a task that is not yet a terminal
            // failure still returns false.
            if (recoverableTask.AcceptStatusCodes.Contains(statusCode) && recoverableTask.IsTerminalFailure)
            {
                // The recoverable receives the task's virtual path together with the
                // status-specific message text.
                recoverable.ManuallyRecoverFile(recoverableTask.VirtualPath, GetTitle(statusCode, recoverableTask));
                return true;
            }

            return false;
        }


        #endregion

        #region Methods

        /// <summary>
        /// Maps 409, 410 and 403 to their own messages and every other status to a general one.
        /// Every message except the 410 one names the file's virtual path.
        /// </summary>
        private static string GetTitle(HttpStatusCode statusCode, ICoreDataRecoverableTask recoverableTask)
        {
            switch (statusCode)
            {
                case HttpStatusCode.Conflict:
                    return $"CoreData Desktop was unable to save \"{recoverableTask.VirtualPath}\", "
                           + "possibly because another user has saved a newer version of the file that "
                           + "you are trying to save. Please try to save to a different location";
                case HttpStatusCode.Gone:
                    return "Task could not be finished because parent folder has been removed or file is locked "
                           + "or file has been changed";
                case HttpStatusCode.Forbidden:
                    return $"CoreData Desktop was unable to save \"{recoverableTask.VirtualPath}\". "
                           + "You may not have permission to save to this location. A copy has been kept "
                           + "in the recovery store so you can save it to a different location";
                default:
                    return $"CoreData Desktop was unable to save \"{recoverableTask.VirtualPath}\" "
                           + "and has stopped retrying. A copy has been kept in the recovery store so "
                           + "you can save it to a different location";
            }
        }

        #endregion
    }
}
