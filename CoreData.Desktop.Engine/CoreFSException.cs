/*
 * Exceptions for file system operations that carry a Windows error code in ErrorCode alongside the
 * message. CoreFSConflictException mirrors all four base constructors, so catching CoreFSException
 * also catches conflicts, and both fall back to ERROR_ACCESS_DENIED when no code is given.
 */
using System;
using CoreData.Common.Utils;
using CoreData.Desktop.Engine.Async.Tasks;
using CoreData.Desktop.Engine.Node.Cache;
using CoreData.Rest.Contracts.Nodes;

namespace CoreData.Desktop.Engine
{
    public class CoreFSException : Exception
    {
        /// <summary>
        /// Has a public setter, so the code can still be changed after construction.
        /// </summary>
        public uint ErrorCode { get; set; }

        /// <summary>
        /// Constructors without an error code default ErrorCode to ERROR_ACCESS_DENIED.
        /// </summary>
        public CoreFSException(string message)
            : base(message)
        {
            ErrorCode = WinErrors.ERROR_ACCESS_DENIED;
        }

        public CoreFSException(string message, uint errorCode)
            : base(message)
        {
            ErrorCode = errorCode;
        }

        public CoreFSException(string message, Exception inner)
            : base(message, inner)
        {
            ErrorCode = WinErrors.ERROR_ACCESS_DENIED;
        }

        public CoreFSException(string message, uint errorCode, Exception inner)
            : base(message, inner)
        {
            ErrorCode = errorCode;
        }
    }

    /// <summary>
    /// Distinguishes conflicts by type only; it adds no members and takes its code from the same
    /// base constructors.
    /// </summary>
    public class CoreFSConflictException : CoreFSException
    {
        public CoreFSConflictException(string message)
            : base(message)
        {
        }

        public CoreFSConflictException(string message, uint errorCode)
            : base(message, errorCode)
        {
        }

        public CoreFSConflictException(string message, Exception inner)
            : base(message, inner)
        {
        }

        public CoreFSConflictException(string message, uint errorCode, Exception inner)
            : base(message, errorCode, inner)
        {
        }
    }
}
