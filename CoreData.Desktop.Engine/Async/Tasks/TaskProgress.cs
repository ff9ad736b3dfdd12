/*
 * Holds a task's status and percent complete, and renders them as short display text.
 */
namespace CoreData.Desktop.Engine.Async.Tasks
{
    public class TaskProgress
    {
        public TaskStatus Status { get; internal set; }

        public int Progress { get; set; }

        public override string ToString()
        {
            // A running task shows its percentage, so 25 gives "25%". Statuses not listed here,
            // such as Faulted, show "Unknown".
            switch (Status) {
                case TaskStatus.Running:
                    return Progress + "%";
                case TaskStatus.NotStarted:
                    return "Not started";
                case TaskStatus.Done:
                    return "Done";
                case TaskStatus.RetryPending:
                    return "Retry Pending";
                default:
                    return "Unknown";
            }
        }

        public override bool Equals(object obj)
        {
            var other = obj as TaskProgress;
            if (other == null)
                return false;

            // Two progress values are equal only when both status and percentage match.
            return Status == other.Status && Progress == other.Progress;
        }

        public override int GetHashCode()
        {
            return Status.GetHashCode() ^ Progress.GetHashCode();
        }
    }
}
