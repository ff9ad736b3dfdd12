/*
 * Declares a named service with asynchronous start and stop, and a runner that is itself a service
 * and can start or stop one service by type; the update and connection-health services add no
 * members.
 */
using System.Threading.Tasks;

namespace CoreData.Common.Services
{
    public interface IService
    {
        string ServiceName { get; }

        /// <summary>
        /// True when started, false when refused, null on failure.
        /// </summary>
        Task<bool?> Start();

        Task<bool?> Stop();
    }

    public interface IServiceRunner : IService, System.IDisposable
    {
        Task StartSingleService<TService>() where TService : IService;
        Task StopSingleService<TService>() where TService : IService;
    }

    public interface IUpdateService : IService
    {
    }

    public interface IConnectionHealthMonitorService : IService
    {
    }
}
