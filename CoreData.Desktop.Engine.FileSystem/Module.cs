using CoreData.Common;
using CoreData.Desktop.Engine.Filesystem;
using DryIoc;

namespace CoreData.Desktop.Engine.FileSystem
{
    /// <summary>
    /// Callback File System Module which will register this class object for injection
    /// </summary>
    public class Module : IDependencyModule
    {
        public void Register(Container container)
        {
            // DriverHelper has no reuse, so each resolve gets a new instance; the other services
            // below are singletons shared by every caller.
            container.Register<IDriverHelper, DriverHelper>();
            container.Register<ICoreFS, CoreFS>(Reuse.Singleton);
            container.Register<IFileSystemWriter, FileSystemWriter>(Reuse.Singleton);
            container.Register<IFileSystemReader, FileSystemReader>(Reuse.Singleton);
            // CBFSHandler is resolved as the single IVirtualFileSystem, so all mounts share one
            // handler.
            container.Register<IVirtualFileSystem, CBFSHandler>(Reuse.Singleton);
        }
    }
}
