using CoreData.Desktop.Engine.Async.Tasks;

namespace CoreData.Desktop.Engine.Async.Runners
{
    public interface IUploadFileTaskRunner : ITaskRunner<UploadFileTask>
    {
    }
}
