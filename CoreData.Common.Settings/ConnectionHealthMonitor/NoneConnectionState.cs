/*
 * Implements the state for a connection that is down or not yet confirmed. Pause waits up to the
 * configured check interval for a success event from the client activity sensor, but skips the
 * wait on first entry. EnterInternal treats that event as proof of connection; otherwise it
 * notifies the no-connection subscriber and asks the backend. On success it notifies the
 * connection subscriber and moves to the connected state. On failure it names itself as next, so
 * the loop repeats the wait.
 */
#region Usings

using CoreData.Common.Config;
using CoreData.Common.Services;
using CoreData.Common.StateMachine;
using CoreData.Rest.Backend;
using System;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;

#endregion

namespace CoreData.Common.Settings.ConnectionHealthMonitor
{
    public interface INoneConnectionState : IState, IDisplayInfo
    {
        #region Method
        void Init(IConnectionStateMachine stateMachine, IConnectedState connectedState, IConnectionSubscriber connectionSubscriber, INoConnectionSubscriber noConnectionSubscriber);
        #endregion
    }
    public class NoneConnectionState : BaseConnectionState, INoneConnectionState
    {
        #region Fields

        private readonly IClientActivitySensor _clientActivitySensor;
        private IConnectedState _connectedState;
        private IConnectionSubscriber _connectionSubscriber;
        private INoConnectionSubscriber _noConnectionSubscriber;
        
        /// <summary>
        /// Written by Pause and read by the EnterInternal that follows it in the same Enter call.
        /// </summary>
        private bool _receivedUserActivitySuccess;
        /// <summary>
        /// Remembers that the last backend check ended with AuthenticationFailed. While it is true
        /// and no success event arrives, backend checks are skipped, so the state waits for a real
        /// successful call.
        /// </summary>
        private bool _receivedUnauthorized;

        /// <summary>
        /// Makes the first Pause return at once so the startup check does not wait a full interval;
        /// every later Pause waits.
        /// </summary>
        private bool _firstEntry = true;
        #endregion
        
        #region Ctor

        public NoneConnectionState(IConfiguration configuration, IBackendVerifier backendVerifier,
            IClientActivitySensor clientActivitySensor) : base(configuration, backendVerifier)
        {
            _clientActivitySensor = clientActivitySensor;
        }
        #endregion

        #region Implementation of INoneConnectionState

        public void Init(IConnectionStateMachine stateMachine, IConnectedState connectedState, IConnectionSubscriber connectionSubscriber, INoConnectionSubscriber noConnectionSubscriber)
        {
            StateMachine = stateMachine;
            _connectedState = connectedState;
            _connectionSubscriber = connectionSubscriber;
            _noConnectionSubscriber = noConnectionSubscriber;
            IsInitialized = true;
        }
        #endregion

        #region Implementation of BaseConnectionState

        protected override Task Pause(CancellationToken cancellationToken)
        {
            Log.Debug($"Entering Pause: FirstEntry={_firstEntry}");
            // WaitOne returns false when the interval passes with no signal. No successful call
            // within the interval therefore gives false, and EnterInternal then checks the
            // backend.
            if (!_firstEntry)
            {
                try
                {
                    // Processes pending Windows Forms messages before blocking; any exception from
                    // it is swallowed so the wait still happens.
                    Application.DoEvents();
                }
                catch (Exception)
                {
                }

                // Ждем события об успешном вызове на сервер
                _receivedUserActivitySuccess = _clientActivitySensor.SuccessEvent.WaitOne(Configuration.ConnectionHealthCheckInterval);
                Log.Info(DisplayInfo + ". Success event was" + (_receivedUserActivitySuccess ? "" : "n't") + " received");
            }
            _firstEntry = false;
            return Task.CompletedTask;
        }

        protected override void EnterInternal(CancellationToken cancellationToken)
        {
            // Three cases. A success event gives ok and clears the auth flag. No event with no
            // earlier auth failure runs a backend check. No event after an auth failure leaves ok
            // false without calling the backend.
            bool ok = _receivedUserActivitySuccess;
            if (ok)
                // Если с момента проверки к серверу был сделан реальный запрос вручную
                // и про это получено событие, будем считать, что с сервером все ок
                _receivedUnauthorized = false;
            else if (!_receivedUnauthorized)
            {
                // Проверка соединения
                _noConnectionSubscriber.NotifyNoConnection();
                var verifyResult = VerifyConnection();
                // A null result, from a thrown check, counts as not ok and leaves the auth flag
                // false, so the next round checks again.
                ok = verifyResult != null && verifyResult.IsValid;
                _receivedUnauthorized = verifyResult?.Status == BackendVerifyResultStatus.AuthenticationFailed;
            }

            if (ok)
            {
                _connectionSubscriber.NotifyConnected(true);
                // The true argument is passed on every transition to the connected state.
                StateMachine.NextState = _connectedState;
            }
            else
                StateMachine.NextState = this;
        }
        #endregion
    }
}
