/*
 * Keeps one reporter per task type and falls back to the shared console reporter when a task's
 * type has none registered.
 */
using CoreData.Desktop.Engine.Async.Tasks;

namespace CoreData.Desktop.Engine.Async.Reporters
{
    public interface ITaskReportersContainer
    {
        ITaskReporter DefaultReporter { get; }
        ITaskReporter GetReporter(ICoreDataTask task);
        void SetReporter<T>(ITaskReporter reporter) where T : ICoreDataTask;
    }

    public class TaskReportersContainer : ITaskReportersContainer
    {
        private readonly System.Collections.Generic.IDictionary<System.Type, ITaskReporter> _reporters = new System.Collections.Generic.Dictionary<System.Type, ITaskReporter>();

        public TaskReportersContainer()
        {
            DefaultReporter = ConsoleTaskReporter.Instance;
        }

        public ITaskReporter DefaultReporter { get; }

        public ITaskReporter GetReporter(ICoreDataTask task)
        {
            // Lookup uses the exact runtime type, so a reporter set through an interface or base
            // type, such as SetReporter<ICoreDataTask>, is never matched; the default is returned
            // instead.
            if (_reporters.TryGetValue(task.GetType(), out ITaskReporter reporter))
            {
                return reporter;
            }

            return DefaultReporter;
        }

        public void SetReporter<T>(ITaskReporter reporter) where T : ICoreDataTask
        {
            var type = typeof(T);
            // Registering the same type again replaces the earlier reporter.
            _reporters[type] = reporter;
        }
    }
}
