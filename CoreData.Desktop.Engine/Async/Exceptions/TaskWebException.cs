/*
 * Carries a failure message, a nullable HTTP status code and a flag saying whether the user should
 * be notified, which defaults to true.
 */
using System;
using System.Net;

namespace CoreData.Desktop.Engine.Async.Exceptions
{
    public class TaskWebException : Exception
    {
        public TaskWebException(string message, HttpStatusCode? statusCode, bool isNotificationRequired = true) : base(message)
        {
            StatusCode = statusCode;
            IsNotificationRequired = isNotificationRequired;
        }

        public HttpStatusCode? StatusCode { get; }

        public bool IsNotificationRequired { get; }
    }
}
