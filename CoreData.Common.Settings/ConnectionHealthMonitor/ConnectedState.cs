/*
 * Implements the state used while the connection is up. Enter blocks on three wait handles from
 * the client activity sensor until one of them is signaled, then routes the machine. An auth
 * failure notifies the lose subscriber and goes to the none state. A plain failure goes to
 * reconnection, and a stop goes to the none state. Init must supply the machine and both target
 * states before Enter.
 */
#region Usings

using CoreData.Common.Config;
using CoreData.Common.Services;
using CoreData.Common.StateMachine;
using CoreData.Rest.Backend;
using System.Threading;
using System.Threading.Tasks;

#endregion

namespace CoreData.Common.Settings.ConnectionHealthMonitor
{
    public interface IConnectedState : IState, IDisplayInfo
    {
        #region Method

        /// <summary>
        /// Must be called before Enter; ConnectionHealthMonitorService calls it from StartInternal.
        /// </summary>
        void Init(IConnectionStateMachine stateMachine, IReconnectionState reconnectionState,
            INoneConnectionState noneConnectionState,
            IConnectionLoseSubscriber connectionLoseSubscriber);

        #endregion
    }

    public class ConnectedState : BaseConnectionState, IConnectedState
    {
        #region Fields

        private readonly IClientActivitySensor _clientActivitySensor;
        private IConnectionLoseSubscriber _connectionLoseSubscriber;
        private IReconnectionState _reconnectionState;
        private INoneConnectionState _noneConnectionState;
        #endregion

        #region Ctor

        public ConnectedState(IConfiguration configuration, IBackendVerifier backendVerifier, IClientActivitySensor clientActivitySensor) : base(configuration, backendVerifier)
        {
            _clientActivitySensor = clientActivitySensor;
        }
        #endregion

        #region Implementation of IConnectedState
        
        public void Init(IConnectionStateMachine stateMachine, IReconnectionState reconnectionState, INoneConnectionState noneConnectionState, IConnectionLoseSubscriber connectionLoseSubscriber)
        {
            StateMachine = stateMachine;
            _reconnectionState = reconnectionState;
            _noneConnectionState = noneConnectionState;
            _connectionLoseSubscriber = connectionLoseSubscriber;
            IsInitialized = true;
        }
        #endregion

        #region Implementation of BaseConnectionState

        protected override void EnterInternal(CancellationToken cancellationToken)
        {
            // WaitAny returns the array index of the signaled handle, so array order defines the
            // cases: 0 is auth fail, 1 is fail and 2 is stop. If several handles are set, the
            // lowest index wins. For example, auth fail and stop together route through case 0.
            // There is no timeout, so the thread stays here until a handle is signaled.
            switch (WaitHandle.WaitAny(new[] { _clientActivitySensor.AuthFailEvent, _clientActivitySensor.FailEvent, _clientActivitySensor.StopEvent }))
            {
                case 0:
                    Log.Error(DisplayInfo + ". Recieved auth fail event");
                    // Only the auth-failure path notifies the subscriber before switching state.
                    _connectionLoseSubscriber.NotifyConnectionLost(true);
                    StateMachine.NextState = _noneConnectionState;
                    break;
                case 1:
                    Log.Error(DisplayInfo + ". Recieved fail event");
                    StateMachine.NextState = _reconnectionState;
                    break;
                case 2:
                    Log.Error(DisplayInfo + ". Recieved stop engine event");
                    StateMachine.NextState = _noneConnectionState;
                    break;
                default:
                    throw new System.NotSupportedException("Invalid event index");
            }
        }

        /// <summary>
        /// No delay, so Enter moves straight to the Active check and then the blocking wait.
        /// </summary>
        protected override Task Pause(CancellationToken cancellationToken)
        {
            return Task.CompletedTask;
        }
        #endregion
    }
}
