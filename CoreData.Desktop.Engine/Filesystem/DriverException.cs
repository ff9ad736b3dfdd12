/*
 * Exception types for the filesystem driver: a base type that can carry a message and inner
 * exception, and two parameterless subtypes that callers can catch separately.
 */
using System;

namespace CoreData.Desktop.Engine.Filesystem
{
    public class DriverException : Exception
    {
        public DriverException()
        {
        }

        public DriverException(string msg, Exception inner) : base(msg, inner)
        {
        }
    }

    public class DriverNotRunningException : DriverException
    {
        public DriverNotRunningException()
        {
        }
    }

    public class RestartRequiredException : DriverException
    {
        public RestartRequiredException()
        {
        }
    }
}
