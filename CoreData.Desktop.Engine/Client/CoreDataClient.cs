/*
 * Holds the backend for the engine: the write-only Connection setter stores the connection's
 * backend, and the Backend getter returns it or, before any connection was set, logs an error and
 * throws InvalidOperationException.
 */
using System;
using System.Reflection;
using CoreData.Rest;
using CoreData.Rest.Backend;
using log4net;

namespace CoreData.Desktop.Engine.Client
{
    public class CoreDataClient : ICoreDataClient
    {
        static readonly ILog Log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        private ICoreDataBackend _backend;
        public ICoreDataBackend Backend
        {
            get
            {
                if (_backend == null)
                {
                    Log.Error("Backend has not been initialized yet");
                    throw new InvalidOperationException("Backend has not been initialized yet");
                }
                return _backend;
            }
            private set { _backend = value; }
        }

        /// <summary>
        /// Yields null when no backend is set or its inner client is null, instead of throwing like
        /// Backend.
        /// </summary>
        public string RemoteUserName => _backend?.Client.Client?.RemoteUserName;

        public BackendConnection Connection
        {
            set
            {
                Backend = value.Backend;
            }
        }
    }
}
