/*
 * Wraps a derived service's startup and shutdown with logging and error handling. Start sets
 * Active to true, then awaits the derived StartInternal. Stop awaits StopInternal, then sets
 * Active to false. Any exception is logged and turned into a null result, so callers get the
 * derived step's true/false on completion or null on failure. Active is the state shared with
 * derived code, which reads it through IsStopRequested.
 */
using System;
using log4net;
using CoreData.Common.Extensions;
using System.Threading.Tasks;

namespace CoreData.Common.Services
{
    /// <summary>
    /// Base class for Service objects.
    /// </summary>
    /// <seealso cref="IService" />
    public abstract class BaseService : IService, IDisposable
    {
        protected abstract Task<bool> StartInternal();

        #region Private Fields

        protected static readonly ILog Log = LogExtensions.GetCurrentClassLogger();
        private bool _disposed;

        #endregion

        protected BaseService(string serviceName)
        {
            ServiceName = serviceName;
        }

        public string ServiceName { get; }

        public bool Active { get; private set; }

        /// <summary>
        /// True before the first Start, after a failed Start and after a completed Stop, so derived
        /// loops can poll it to know when to exit.
        /// </summary>
        protected bool IsStopRequested => !Active;

        public async Task<bool?> Start()
        {
            try
            {
                Log.Info(string.Format("BaseService::Start() Service {0} is starting", ServiceName));
                // Set before StartInternal runs so IsStopRequested reads false during the derived
                // startup; both catch blocks reset it to false.
                Active = true;
                return await StartInternal();
            }
            catch (AggregateException exa)
            {
                // Flatten unwraps nested AggregateExceptions, so each underlying failure gets its
                // own log entry.
                var exceptions = exa.Flatten().InnerExceptions;
                Log.Error(string.Format("BaseService::Start() Service [{0}] fails to start. Reason: {1}",
                    ServiceName, exa.Message), exa);

                foreach (var ex in exceptions)
                {
                    Log.Error(string.Format("BaseService::Start() Inner exception: {0}",
                        ex.Message), ex);
                }

                Active = false;
                return null;
            }
            catch (Exception ex)
            {
                Log.Error(string.Format("BaseService::Start() Service [{0}] fails to start. Reason: {1}",
                        ServiceName, ex.Message),
                    ex);
                Active = false;
                return null;
            }
            finally
            {
                // Runs after both success and failure, so only the returned value tells whether
                // the start worked.
                Log.Info(string.Format("BaseService::Start() Service {0} started", ServiceName));
            }
        }

        public async Task<bool?> Stop()
        {
            try
            {
                Log.Info(string.Format("BaseService::Stop() Service [{0}] is stopping", ServiceName));
                var res = await StopInternal();
                // Cleared only once StopInternal completes; if it throws, Active stays true and
                // null is returned.
                Active = false;
                return res;
            }
            catch (AggregateException exa)
            {
                var exceptions = exa.Flatten().InnerExceptions;
                Log.Error(string.Format("BaseService::Stop() Service [{0}] fails to stop. Reason: {1}",
                    ServiceName, exa.Message), exa);

                foreach (var ex in exceptions)
                {
                    Log.Error(string.Format("BaseService::Stop() Inner exception: {0}",
                        ex.Message), ex);
                }

                return null;
            }
            catch (Exception ex)
            {
                Log.Error(string.Format("BaseService::Stop() Service [{0}] fails to stop. Reason: {1}",
                        ServiceName, ex.Message),
                    ex);
                return null;
            }
            finally
            {
                Log.Info(string.Format("BaseService::Stop() Service [{0}] stopped", ServiceName));
            }
        }

        /// <summary>
        /// Stops the service asynchronously.
        /// </summary>
        /// <returns></returns>
        protected virtual Task<bool> StopInternal()
        {
            // The default stop has nothing to release and reports success.
            return Task.FromResult(true);
        }

        #region IDisposable

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        protected virtual void Dispose(bool disposing)
        {
            // Repeated Dispose calls return here, so the flag is set only once.
            if (_disposed) return;
            _disposed = true;
        }

        #endregion
    }
}
