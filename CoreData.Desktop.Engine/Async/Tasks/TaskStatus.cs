/*
 * States a task moves through, including a pending retry and a fault.
 */
namespace CoreData.Desktop.Engine.Async.Tasks
{
    public enum TaskStatus
    {
        NotStarted,
        RetryPending,
        Running,
        Done,
        Faulted
    }
}
