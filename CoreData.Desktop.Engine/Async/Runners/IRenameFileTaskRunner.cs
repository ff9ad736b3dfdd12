using CoreData.Desktop.Engine.Async.Tasks;

namespace CoreData.Desktop.Engine.Async.Runners
{
    public interface IRenameFileTaskRunner : ITaskRunner<RenameFileTask>
    {
    }
}
