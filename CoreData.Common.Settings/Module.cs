/*
 * Registers the three connection states and the health monitor service as DryIoc singletons.
 * RegisterMany maps both service interfaces to one ConnectionHealthMonitorService registration, so
 * they resolve to the same instance.
 */
#region Usings

using CoreData.Common.Settings.ConnectionHealthMonitor;
using DryIoc;

#endregion

namespace CoreData.Common.Settings
{
    public class Module : IDependencyModule
    {
        public void Register(Container container)
        {
            container.Register<INoneConnectionState, NoneConnectionState>(Reuse.Singleton);
            container.Register<IConnectedState, ConnectedState>(Reuse.Singleton);
            container.Register<IReconnectionState, ReconnectionState>(Reuse.Singleton);
            container.RegisterMany(new[] { typeof(Common.Services.IConnectionHealthMonitorService), typeof(IConnectionStateMachine) }, typeof(ConnectionHealthMonitorService), Reuse.Singleton);
        }
    }
}
