/*
 * Background service that asks a subscriber to check memory status at a fixed interval.
 * StartInternal starts the check loop on a detached task and reports success at once. The loop
 * waits one configured interval, calls the subscriber, and repeats while the service is active and
 * the app token is not cancelled. On cancellation or any other error, the loop stops the service
 * itself.
 */
using System;
using System.Threading.Tasks;
using CoreData.Common.Config;
using CoreData.Common.Services;

namespace CoreData.Desktop.Services
{
    public sealed class MemoryManagerService : BaseService, IMemoryManagerService
    {
        #region Constructors

        public MemoryManagerService(IAppActivityToken appActivityToken, IConfiguration configuration, IMemoryManagerServiceSubscriber subscriber)
            : base("Memory Manager Service")
        {
            _appActivityToken = appActivityToken;
            _configuration = configuration;
            _subscriber = subscriber;
        }

        #endregion

        protected override Task<bool> StartInternal()
        {
            // The check loop runs on its own, as the connection health monitor does, so that the
            // service runner's start completes.
            _ = Task.Run(() => CheckMemoryLoop());
            return Task.FromResult(true);
        }

        private async Task<bool> CheckMemoryLoop()
        {
            // This is integer division, so the logged value is whole seconds: 1500 ms logs 1, and
            // any interval under 1000 ms logs 0.
            var checkIntervalSeconds = _configuration.MemoryManagerInterval / 1000;
            var checkIntervalMilliseconds = _configuration.MemoryManagerInterval;
            while (Active && !_appActivityToken.Token.IsCancellationRequested)
            {
                Log.Debug($"{ServiceName}: Interval = {checkIntervalSeconds}");
                try
                {
                    // The delay comes first, so the first check runs one full interval after
                    // start. Cancelling the token during the wait ends the delay with
                    // OperationCanceledException.
                    await Task.Delay(checkIntervalMilliseconds, _appActivityToken.Token).ConfigureAwait(false);
                    _subscriber.CheckMemoryStatus();
                }
                catch (OperationCanceledException oe)
                {
                    Log.Warn("Service [" + ServiceName + "] cancelled. Reason: " + oe.Message, oe);
                    // The loop stops the service itself because the task it runs on is discarded
                    // by StartInternal.
                    await Stop().ConfigureAwait(false);
                    return false;
                }
                catch (Exception e)
                {
                    Log.Fatal("Service [" + ServiceName + "] going down...", e);
                    await Stop().ConfigureAwait(false);
                    // By the time this rethrow leaves the detached task faulted, the service has
                    // already been stopped.
                    throw;
                }
                Log.Debug($"{ServiceName}: end of cycle");
            }
            return true;
        }

        #region Private variables

        private readonly IAppActivityToken _appActivityToken;
        private readonly IConfiguration _configuration;
        private readonly IMemoryManagerServiceSubscriber _subscriber;

        #endregion
    }
}
