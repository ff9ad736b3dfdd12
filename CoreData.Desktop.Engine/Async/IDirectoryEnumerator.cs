using CoreData.Common.Tasks;

namespace CoreData.Desktop.Engine.Async
{
    /// <summary>
    /// Lists a virtual directory.
    /// </summary>
    public interface IDirectoryEnumerator
    {
        /// <summary>
        /// Executes current task
        /// </summary>
        /// <returns>Result of execution</returns>
        InteractiveTaskResult Execute(string virtualPath);
    }
}
