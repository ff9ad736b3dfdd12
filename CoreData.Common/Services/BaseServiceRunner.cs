namespace CoreData.Common.Services
{
    using CoreData.Common.Config;
    using log4net;
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using System.Threading.Tasks;

    /// <summary>Service runner abstract class responsible for initializing configurations with appropriate Service type instances and handling their start and stop.
    /// Inherits the Base Service class</summary>
    public abstract class BaseServiceRunner : BaseService, IServiceRunner
    {
        /// <summary>
        /// Holds the attempt count and the delay between attempts that StartService reads on every
        /// start.
        /// </summary>
        private readonly IConfiguration _configuration;

        private readonly IService[] _services;

        private readonly IDictionary<string, bool> _serviceState;

        /// <summary>
        /// Initializes a new instance of the <see cref="BaseServiceRunner"/> class, with specified configuration settings and launcher services
        /// </summary>
        /// <param name="configuration">Represents configuration settings object</param>
        /// <param name="services">Represents list of services to be executed by application</param>
        protected BaseServiceRunner(IConfiguration configuration, IService[] services)
            : base("Services runner")
        {
            // An empty array is rejected here as well, so the Aggregate call in StartInternal
            // always has at least one result to join.
            if (services == null || !services.Any())
            {
                throw new ArgumentNullException(nameof(services));
            }

            this._configuration = configuration;
            this._services = services;

            // The key is ServiceName, or the type name when ServiceName is null. Two services with
            // the same key make ToDictionary throw, so names must be unique. Every service starts
            // as not running.
            this._serviceState = this._services.ToDictionary(
                StateKey,
                _ => false);
        }

        /// <summary>The key of a service's recorded state, the same in the constructor and every lookup.</summary>
        private static string StateKey(IService service) => service.ServiceName ?? service.GetType().Name;

        /// <summary>
        /// Start a single service type witin T
        /// </summary>
        /// <typeparam name="TService">Service type to be started</typeparam>
        public async Task StartSingleService<TService>() where TService : IService
        {
            // Only the first service assignable to TService is started. Any later matches are
            // ignored.
            var service = this._services.FirstOrDefault(a => a is TService);

            if (service == null)
            {
                return;
            }

            // The service is started only when it is recorded as not running, so calling this
            // twice does not start it twice.
            if (!this._serviceState[StateKey(service)])
            {
                await this.StartService(service, this._configuration.MaxRetryServiceStartAttempts);
            }
        }

        /// <summary>
        /// Stop a single service type within T
        /// </summary>
        /// <typeparam name="TService">Service type to be stoped</typeparam>
        /// <returns></returns>
        public async Task StopSingleService<TService>() where TService : IService
        {
            var service = this._services.FirstOrDefault(a => a is TService);

            if (service == null)
            {
                return;
            }

            // The service is stopped only when it is recorded as running.
            if (this._serviceState[StateKey(service)])
            {
                await this.StopService(service);
            }
        }

        protected override async Task<bool> StartInternal()
        {

            Log.Debug("BaseServiceRunner::StartInternal() starts");

            // Every service gets the same retry budget from configuration.
            var numberOfAttemptsLeft = this._configuration.MaxRetryServiceStartAttempts;
            // All services start concurrently. One service's retries and delays do not hold up the
            // others.
            bool[] results = await Task.WhenAll(this._services.Select((IService service) => this.StartService(service, numberOfAttemptsLeft))).ConfigureAwait(true);
            // This gives a comma-separated list in service order, for example "True, False, True".
            var result = results.Select((x) => x.ToString()).Aggregate((x, y) => x + ", " + y);
            Log.Info("BaseServiceRunner::StartInternal() ends, results=(" + result + ")");


            // The runner counts as started only if every service started.
            return results.All((x) => x);
        }

        /// <inheritdoc/>
        protected override async Task<bool> StopInternal()
        {
            // The base stop runs first, and the services are stopped after it.
            var result = await base.StopInternal();

            bool[] results = await Task.WhenAll(this._services.Select(service => this.StopService(service)));
            // The non-short-circuit & keeps the base result in the outcome even when a service
            // failed to stop.
            return results.All((x) => x) & result;
        }

        /// <summary>
        /// Start a single service with specific restart attempts counter
        /// </summary>
        /// <param name="service">Service object to be executed</param>
        /// <param name="numberOfAttemptsLeft">Attempts counter representing the available restarts before the service fails</param>
        /// <returns>Returns True or False, based on status of execution. True indicates successful execution</returns>
        private async Task<bool> StartService(IService service, int numberOfAttemptsLeft)
        {
            Log.Info($"Starting service {service.ServiceName}, {numberOfAttemptsLeft} attempts...");

            // Null marks an attempt that threw, and false marks one that returned a non-true
            // result. Only true counts as running.
            bool? running = false;
            // The configured value counts restarts, so the first try is added. For example, 3
            // gives 4 attempts, and 0 or a negative value gives exactly 1.
            int maxAttempts = 1 + Math.Max(0, numberOfAttemptsLeft);
            for (int attempt = 0; attempt < maxAttempts; attempt++)
            {
                try
                {
                    running = await service.Start().ConfigureAwait(true);

                    if (running == true)
                    {
                        break;
                    }

                    Log.Warn($"Attempt #{(attempt + 1)} to run the service [{service.ServiceName}] fails. "
                        + $"Restart attempts left: {maxAttempts - attempt - 1}");
                }
                catch (Exception e)
                {
                    Log.Warn($"Attempt #{(attempt + 1)} to run the service [{service.ServiceName}] fails. "
                        + $"Restart attempts left: {maxAttempts - attempt - 1}", e);

                    running = null;
                }

                // wait a bit
                if (attempt == maxAttempts - 1)
                {
                    Log.Error($"# of max [{service.ServiceName}] start attempts reached. It won't be restarted anymore!");
                }
                else
                {
                    // There is a delay only between attempts, never after the last one.
                    await Task.Delay(this._configuration.ServiceStartAttemptInterval);
                }
            }

            try
            {
                // The state is recorded whether the start succeeded or not, so StartSingleService
                // can retry a service that failed.
                this._serviceState[StateKey(service)] = running == true;
            }
            catch (Exception)
            {
            }

            return running == true;
        }

        /// <summary>
        /// Stop a single service based on the service name
        /// </summary>
        /// <param name="service">Service type object to be executed</param>
        /// <returns>Returns True or False, based on status of execution. True indicates successful execution</returns>
        private async Task<bool> StopService(IService service)
        {
            Log.InfoFormat(@"Stopping service [{0}]..", service.ServiceName);
            try
            {
                // A successful stop marks the service as not running. A failed stop leaves it
                // marked as running.
                var result = await service.Stop().ConfigureAwait(false) == true;

                try
                {
                    this._serviceState[StateKey(service)] = !result;
                }
                catch (Exception)
                {
                }

                return result;
            }
            catch (Exception e)
            {
                // A stop that throws is logged and reported as false, and the recorded state is
                // left as it was.
                Log.Error($"Service [{service.ServiceName}] stop fails. Reason: " + e.Message, e);
            }

            return false;
        }
    }
}
