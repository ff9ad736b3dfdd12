/*
 * Common contract for all tasks. Runs is its only settable member, and UploadFileTaskRunner
 * compares it with MaxUploadRetries.
 */
namespace CoreData.Desktop.Engine.Async.Tasks
{
    public interface ICoreDataTask
    {
        TaskProgress Progress { get; }

        bool Persistent { get; }

        bool IsValidToPersist { get; }

        bool VisibleInGUI { get; }

        int Runs { get; set; }

        bool ReconnectOnTimeout { get; }
    }
}
