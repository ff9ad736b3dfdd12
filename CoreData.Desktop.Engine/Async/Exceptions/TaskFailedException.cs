/*
 * A plain Exception subtype built from a message alone or with an inner exception.
 * ActionReporter.OnError strips one layer of it.
 */
using System;

namespace CoreData.Desktop.Engine.Async.Exceptions
{
    public class TaskFailedException : Exception
    {
        public TaskFailedException(string message) : base(message)
        {
        }

        public TaskFailedException(string message, Exception inner) : base(message, inner)
        {
        }
    }
}
