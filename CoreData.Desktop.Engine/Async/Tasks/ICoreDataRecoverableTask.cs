/*
 * Extends the task contract with a virtual path, a list of accepted HTTP status codes and a
 * terminal-failure flag.
 */
using System.Net;

namespace CoreData.Desktop.Engine.Async.Tasks
{
    public interface ICoreDataRecoverableTask : ICoreDataTask
    {
        string VirtualPath { get; }

        HttpStatusCode[] AcceptStatusCodes { get; }

        bool IsTerminalFailure { get; }
    }
}
