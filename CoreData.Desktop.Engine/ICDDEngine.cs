/*
 * Declares the engine lifecycle. Initialize takes a driver operation option and returns a bool,
 * and Start takes a backend connection. Stop, StopAllRunningTasks, ClearLocalContent and Dispose
 * are also part of it.
 */
using CoreData.Desktop.Engine.Filesystem;
using System;
using CoreData.Rest.Backend;

namespace CoreData.Desktop.Engine
{
    public interface ICDDEngine : IDisposable
    {
        bool PersistTasks { get; set; }

        bool IsEngineStarted { get; }

        string EngineBasePath { get; }

        bool Initialize(DriverOperationsOptions opts);
        
        void Start(BackendConnection connection);

        void Stop();

        void StopAllRunningTasks();

        void ClearLocalContent(string path);
    }
}
