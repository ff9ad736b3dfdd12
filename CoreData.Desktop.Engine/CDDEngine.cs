/*
 * Owns the engine lifecycle: the constructor stores the injected services and makes sure the task
 * queue file's folder exists, Initialize forwards driver options to the driver helper, and Start
 * and Stop switch the engine on and off under a shared lock. Start hands the backend connection to
 * the client, initializes the virtual file system and only then lets the task manager accept work.
 * Stop reverses this: it refuses new tasks, cancels the listed ones, empties the node cache and
 * signals the activity sensor. Disposing releases the virtual file system.
 */
using System;
using CoreData.Desktop.Engine.Async;
using CoreData.Desktop.Engine.Async.Tasks;
using CoreData.Desktop.Engine.Client;
using CoreData.Desktop.Engine.Filesystem;
using CoreData.Desktop.Engine.Node.Cache;
using CoreData.Rest.Backend;
using CoreData.Rest.Contracts.Nodes;

namespace CoreData.Desktop.Engine
{
    public class CDDEngine : ICDDEngine
    {
        private readonly IVirtualFileSystem _fileSystem;
        private readonly IDriverHelper _driverHelper;
        private readonly ICoreDataClient _coreDataClient;
        private readonly ICoreFS _coreFS;
        private readonly INodeCache _nodeCache;
        private readonly IClientActivitySensor _clientActivitySensor;
        private readonly ITaskManager _taskManager;
        private readonly CoreData.Common.Config.IConfiguration _configuration;

        private bool _disposed;

        /// <summary>
        /// Pass-through to the task manager; the engine keeps no copy, so reads always reflect the
        /// task manager's current setting.
        /// </summary>
        public bool PersistTasks
        {
            get
            {
                return _taskManager.PersistTasks;
            }

            set
            {
                _taskManager.PersistTasks = value;
            }
        }

        /// <summary>
        /// Set only inside Start and Stop while holding _startStopSyncRoot; read without the lock.
        /// </summary>
        public bool IsEngineStarted { get; private set; }
        public string EngineBasePath => _fileSystem.MountingPoint;

        public CDDEngine(IVirtualFileSystem fileSystem,
                         IDriverHelper driverHelper,
                         CoreData.Common.Config.IConfiguration configuration,
                         ICoreDataClient coreDataClient,
                         ITaskManager taskManager,
                         ICoreFS coreFS,
                         INodeCache nodeCache,
                         IClientActivitySensor clientActivitySensor)
        {
            _fileSystem = fileSystem;
            _configuration = configuration;
            _driverHelper = driverHelper;
            // Called before the remaining fields are assigned, since it needs only _configuration;
            // constructing the engine creates the folder even if Start is never called.
            CreateTaskQueueFilenameFolder();

            _coreDataClient = coreDataClient;
            _taskManager = taskManager;
            _coreFS = coreFS;
            _nodeCache = nodeCache;
            _clientActivitySensor = clientActivitySensor;
        }

        private void CreateTaskQueueFilenameFolder()
        {
            var directoryName = Pri.LongPath.Path.GetDirectoryName(_configuration.TaskQueueFilename);
            if (!Pri.LongPath.File.Exists(directoryName))
            {
                Pri.LongPath.Directory.CreateDirectory(directoryName);
            }
        }

        /// <summary>
        /// Returns whatever the driver helper reports; it does not check or change IsEngineStarted.
        /// </summary>
        public bool Initialize(DriverOperationsOptions opts)
        {
            return _driverHelper.DriverOperations(opts);
        }

        /// <summary>
        /// Shared by Start and Stop, so a start and a stop cannot interleave and the
        /// IsEngineStarted check and update happen together.
        /// </summary>
        private readonly object _startStopSyncRoot = new object();

        public void Start(BackendConnection connection)
        {
            lock (_startStopSyncRoot)
            {
                // A second Start without a Stop in between throws instead of initializing the file
                // system again.
                if (IsEngineStarted)
                {
                    throw new CDDEngineException("Unable to start engine while running");
                }

                // Setting the connection installs its backend on the client, so
                // ICoreDataClient.Backend stops throwing from here on.
                _coreDataClient.Connection = connection;
                _fileSystem.Initialize();
                IsEngineStarted = true;
                // Enabled last, so tasks are accepted only once the connection and file system are
                // in place.
                _taskManager.AcceptTasks = true;
            }
        }

        public void Stop()
        {
            lock (_startStopSyncRoot)
            {
                if (!IsEngineStarted)
                {
                    throw new CDDEngineException("Unable to stop engine if not yet started");
                }

                // New tasks are refused before the cancellation pass, so nothing queued during
                // shutdown escapes it.
                _taskManager.AcceptTasks = false;
                // Only requests cancellation; tasks may still be finishing while the caches below
                // are cleared.
                StopAllRunningTasks();
                _nodeCache.CleanDirectoryCache();
                _nodeCache.Clear();
                _clientActivitySensor.RaiseStop();
                IsEngineStarted = false;
            }
        }

        /// <summary>
        /// Signals the cancellation source of every task the task manager lists at call time; it
        /// neither waits for them to end nor stops new tasks from being accepted.
        /// </summary>
        public void StopAllRunningTasks()
        {
            foreach (var info in _taskManager.GetTasksInfo())
            {
                info.Cts.Cancel();
            }
        }

        /// <summary>
        /// An unknown path does nothing; for a known node the local copy is deleted and the node is
        /// marked as no longer stored locally.
        /// </summary>
        public void ClearLocalContent(string path)
        {
            var vn = _coreFS.GetNode(path);
            if (vn != null)
            {
                vn.RemoveLocalFile();
                vn.LocalStorage = false;
            }
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// Repeat calls return at once after _disposed is set; only the virtual file system is
        /// disposed, and only when disposing is true.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            if (_disposed)
            {
                return;
            }

            if (disposing)
            {
                _fileSystem?.Dispose();
            }

            _disposed = true;
        }
    }

    /// <summary>
    /// Thrown by Start and Stop when the engine is already in the requested state.
    /// </summary>
    public class CDDEngineException : Exception
    {
        public CDDEngineException(string message)
            : base(message)
        {
        }

        public CDDEngineException(string message, Exception innerException)
            : base(message, innerException)
        {
        }
    }
}
