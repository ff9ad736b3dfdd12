/*
 * Runs the connection state machine as a service. StartInternal wires the three states to each
 * other and to this object, makes the none state current and starts a background loop. The loop
 * raises OnEnter and awaits the current NextState's Enter, again and again. Each state sets
 * NextState before it returns, so the loop follows the chain the states build. The loop ends when
 * the service goes inactive or the app token is cancelled, and any exception from a state stops
 * the service.
 */
#region Usings

using CoreData.Common.Config;
using CoreData.Common.Services;
using CoreData.Common.StateMachine;
using CoreData.Rest.Backend;
using System;
using System.Threading.Tasks;

#endregion

namespace CoreData.Common.Settings.ConnectionHealthMonitor
{
    public class ConnectionHealthMonitorService : BaseService, IConnectionHealthMonitorService, IConnectionStateMachine
    {
        #region Fields

        private readonly IConfiguration _configuration;
        private readonly IAppActivityToken _appActivityToken;
        private readonly IBackendVerifier _backendVerifier;
        private readonly IConnectionHealthSubscriber _subscriber;
        private readonly INoneConnectionState _none;
        private readonly IConnectedState _connected;
        private readonly IReconnectionState _reconnect;
        #endregion

        #region Ctor

        public ConnectionHealthMonitorService(IConfiguration configuration, IAppActivityToken appActivityToken, IBackendVerifier backendVerifier, IConnectionHealthSubscriber subscriber,
            INoneConnectionState none, IConnectedState connected, IReconnectionState reconnect) : base("Connection monitor")
        {
            _configuration = configuration;
            _backendVerifier = backendVerifier;
            _appActivityToken = appActivityToken;
            _subscriber = subscriber;
            _none = none;
            _connected = connected;
            _reconnect = reconnect;
        }
        #endregion

        #region Event
        public event EventHandler<IState> OnEnter;
        /// <summary>
        /// Raised on the loop's thread just before each Enter, with the state about to run;
        /// handlers run synchronously and delay that state.
        /// </summary>
        protected void RaiseOnEnter(IState state)
        {
            OnEnter?.Invoke(this, state);
        }

        #endregion

        #region Implementation of BaseService
        protected override async Task<bool> StartInternal()
        {
            // Each Init only stores references, so the order of these calls among themselves is
            // free, but all three must finish before the loop starts. The one subscriber fills
            // every subscriber role.
            _none.Init(this, _connected, _subscriber, _subscriber);
            _connected.Init(this, _reconnect, _none, _subscriber);
            _reconnect.Init(this, _connected, _none, _subscriber, _subscriber, _subscriber);
            // The loop begins in the none state, whose first Pause skips the wait, so the backend
            // is checked at once.
            NextState = _none;
            // Not awaited: StartInternal returns true as soon as the loop is scheduled, and the
            // loop's bool result is discarded.
            _ = Task.Run(() => StartStateLoop());
            return await Task.FromResult(true);
        }
        public IState NextState { get; set; }
        #endregion
        #region Methods

        private async Task<bool> StartStateLoop()
        {
            while (Active && !_appActivityToken.Token.IsCancellationRequested)
            {
                try
                {
                    // NextState is read again for Enter after the event. If a state returns
                    // without changing it, the same state runs on the next pass.
                    RaiseOnEnter(NextState);
                    // A false result from Enter does not end the loop by itself; the while
                    // condition rechecks Active before the next state.
                    await NextState.Enter(_appActivityToken.Token);
                }
                catch (OperationCanceledException ex)
                {
                    Log.Warn($"Service [{ServiceName}] cancelled. Reason: {ex.Message}", ex);
                    await Stop().ConfigureAwait(false);
                    return false;
                }
                catch (Exception ex)
                {
                    Log.Fatal($"Service [{ServiceName}] going down...", ex);
                    await Stop().ConfigureAwait(false);
                    return false;
                }
            }
            return true;
        }
        #endregion
    }
}
