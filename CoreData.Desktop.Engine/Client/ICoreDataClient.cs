/*
 * Exposes the backend API and the remote user name. Connection is write-only: callers can supply a
 * connection but cannot read it back here.
 */
using CoreData.Common.Config;
using CoreData.Rest;
using CoreData.Rest.Backend;

namespace CoreData.Desktop.Engine.Client
{
    public interface ICoreDataClient
    {
        /// <summary>
        /// Exposes the backend API object.
        /// </summary>
        ICoreDataBackend Backend { get; }

        string RemoteUserName { get; }

        BackendConnection Connection { set; }
    }
}
