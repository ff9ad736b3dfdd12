/*
 * Registers the engine's services with a DryIoc container. Every registration but the settings
 * provider uses Reuse.Singleton, so each interface resolves to one shared instance per container.
 * The settings provider is the existing AppSettingsProvider.Default object rather than a type to
 * construct.
 */
using System.Net.Http;
using CoreData.Common;
using CoreData.Common.Config;
using CoreData.Desktop.Engine.Async;
using CoreData.Desktop.Engine.Node.Cache;
using CoreData.Desktop.Engine.Client;
using CoreData.Desktop.Engine.Filesystem;
using CoreData.Desktop.Engine.Local;
using CoreData.Desktop.Engine.Node;
using CoreData.Desktop.Engine.Node.VersionCache;
using CoreData.Desktop.Engine.Async.Persistance;
using CoreData.Desktop.Engine.Async.Reporters;
using CoreData.Desktop.Engine.Async.Runners;
using DryIoc;

namespace CoreData.Desktop.Engine
{
    public class Module : IDependencyModule
    {
        public void Register(Container container)
        {
            // IfAlreadyRegistered.Throw makes a second registration of ISettingsValueProvider on
            // the same container throw instead of replacing the first, for example if Register
            // runs twice.
            container.UseInstance<ISettingsValueProvider>(AppSettingsProvider.Default, IfAlreadyRegistered.Throw);

            // As a singleton, every component resolving ICoreDataClient from this container gets
            // the same object whose connection CDDEngine.Start sets.
            container.Register<ICoreDataClient, CoreDataClient>(Reuse.Singleton);

            container.Register<ITaskHelper, TaskHelper>(Reuse.Singleton);

            container.Register<ITaskPersistor, TaskPersistor>(Reuse.Singleton);

            // One task manager shared by CDDEngine and NodeFilter, so the engine's AcceptTasks
            // switch and the filters' pending-task queries act on the same tasks.
            container.Register<ITaskManager, TaskManager>(Reuse.Singleton);

            // One node cache, so the clearing done in CDDEngine.Stop reaches every holder of
            // INodeCache.
            container.Register<INodeCache, NodeCache>(Reuse.Singleton);
            container.Register<INodeFilter, NodeFilter>(Reuse.Singleton);
            container.Register<IDelayedRenameManager, DelayedRenameManager>(Reuse.Singleton);
            container.Register<IVersionHistoryCache, VersionHistoryCache>(Reuse.Singleton);

            // local store
            container.Register<ILocalStore, LocalStore>(Reuse.Singleton);

            // local recovery store
            container.Register<ILocalRecoveryStore, LocalRecoveryStore>(Reuse.Singleton);

            // file system
            container.Register<IFileSystem, OsStandardFileSystem>(Reuse.Singleton);
            container.Register<IFileSystemStorages, FileSystemStorages>(Reuse.Singleton);
            container.Register<IOpenFileManager, OpenFileManager>(Reuse.Singleton);

            // engine
            container.Register<ICDDEngine, CDDEngine>(Reuse.Singleton);

            // runner
            container.Register<IDownloadFileTaskRunner, DownloadFileTaskRunner>(Reuse.Singleton);
            container.Register<IUploadFileTaskRunner, UploadFileTaskRunner>(Reuse.Singleton);
            container.Register<IEnumDirTaskRunner, EnumDirTaskRunner>(Reuse.Singleton);
            container.Register<IDeleteFileTaskRunner, DeleteFileTaskRunner>(Reuse.Singleton);
            container.Register<IRenameFileTaskRunner, RenameFileTaskRunner>(Reuse.Singleton);

            // Registered after the individual runners, which it receives through the
            // container.
            container.Register<ITaskRunnerManager, TaskRunnerManager>(Reuse.Singleton);

            container.Register<IDirectoryEnumerator, DirectoryEnumerator>(Reuse.Singleton);

            container.Register<ITaskReportersContainer, TaskReportersContainer>(Reuse.Singleton);
        }
    }
}
