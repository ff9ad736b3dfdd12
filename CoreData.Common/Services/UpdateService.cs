namespace CoreData.Common.Services
{
    using CoreData.Common.Config;
    using System;
    using System.Threading.Tasks;

    /// <summary>
    /// Update service class, implementing update and report functionality and inheriting the BaseService class
    /// </summary>
    public class UpdateService : BaseService, IUpdateService
    {
        private readonly IAppActivityToken _appActivityToken;

        private readonly IConfiguration _configuration;

        private readonly IUpdateInfoProvider _updateInfoProvider;

        private readonly IUpdateSubscriber _subscriber;

        /// <summary>
        /// Initializes a new instance of the UpdateService class
        /// </summary>
        /// <param name="appActivityToken">Represents the application activity token </param>
        /// <param name="configuration">Represents that configuration object having the settings</param>
        /// <param name="updateInfoProvider">Provider to supply info for version update etc</param>
        /// <param name="subscriber">Subscriber object to notify the update chck results</param>
        public UpdateService(IAppActivityToken appActivityToken, IConfiguration configuration, IUpdateInfoProvider updateInfoProvider, IUpdateSubscriber subscriber)
            : base("Application update")
        {
            this._appActivityToken = appActivityToken;
            this._configuration = configuration;
            this._updateInfoProvider = updateInfoProvider;
            this._subscriber = subscriber;
        }

        /// <inheritdoc/>
        protected override Task<bool> StartInternal()
        {
            // The check loop runs on its own, as the connection health monitor does, so that the
            // service runner's start completes.
            _ = Task.Run(() => CheckForUpdatesLoop());
            return Task.FromResult(true);
        }

        private async Task<bool> CheckForUpdatesLoop()
        {
            int updateCheckIntervalMinutes = this._configuration.UpdateCheckInterval;
            // The setting is in minutes, so 5 becomes 300000 milliseconds.
            int updateCheckIntervalMilliseconds = this._configuration.UpdateCheckInterval * 60 * 1000;

            // The loop ends when the service is deactivated or the application token is cancelled.
            while (this.Active && !this._appActivityToken.Token.IsCancellationRequested)
            {
                Log.DebugFormat("{0}: updateCheckIntervalMinutes = {1}", this.ServiceName, updateCheckIntervalMinutes);

                try
                {
                    // The wait comes before the check, so the first check runs one full interval
                    // after start. Cancelling the token throws OperationCanceledException, which
                    // ends the wait at once.
                    await Task.Delay(updateCheckIntervalMilliseconds, this._appActivityToken.Token).ConfigureAwait(false);

                    Log.DebugFormat("{0}: AutoUpdate = {1}", this.ServiceName, this._configuration.AutoUpdate);
                    // AutoUpdate is read again every cycle, so changing it takes effect without a
                    // restart.
                    if (this._configuration.AutoUpdate)
                    {
                        // This can be null when the feed cannot be read. The subscriber receives
                        // it as it is.
                        var result = await this._updateInfoProvider.CheckForUpdatesAsync().ConfigureAwait(false);

                        this._subscriber.NotifyUpdateCheckResults(result, false);
                    }
                }
                catch (OperationCanceledException cancelEx)
                {
                    // Cancellation stops the service and ends the loop with false, without
                    // rethrowing.
                    Log.WarnFormat(
                        @"Service [" + this.ServiceName + "] cancelled. Reason: " + cancelEx.Message, cancelEx);

                    await this.Stop().ConfigureAwait(false);
                    return false;
                }
                catch (Exception ex)
                {
                    // Any other failure stops the service and then ends the loop's task with it.
                    Log.Fatal("Service [" + this.ServiceName + "] could not be started. Reason: " + ex.Message, ex);

                    await this.Stop().ConfigureAwait(false);
                    throw;
                }

                Log.Debug(this.ServiceName + ": end of cycle");
            }

            return true;
        }
    }
}
