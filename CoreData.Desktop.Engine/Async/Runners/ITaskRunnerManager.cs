/*
 * Resolves the runner that handles a given task.
 */
using CoreData.Desktop.Engine.Async.Tasks;

namespace CoreData.Desktop.Engine.Async.Runners
{
    public interface ITaskRunnerManager
    {
        ITaskRunner GetRunner(ICoreDataTask task);
    }
}
