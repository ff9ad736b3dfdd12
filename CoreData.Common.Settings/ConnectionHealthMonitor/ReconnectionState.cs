/*
 * Runs the reconnect phase of a connection state machine, with each cycle made of Pause and then
 * EnterInternal. Pause skips waiting on the first attempt and afterwards blocks on the client
 * success event. EnterInternal then chooses the next state from that event or from a backend
 * verification. A success resets the counter and moves to the connected state. An exhausted
 * counter with a failed check, or a disabled verifier, reports loss and hands off to the none
 * state. The counter and success flag are shared between both methods, and Init wires the
 * neighbouring states and subscribers before use.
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
    public interface IReconnectionState : IState, IDisplayInfo
    {
        #region Method

        void Init(
            IConnectionStateMachine stateMachine,
            IConnectedState connectedState,
            INoneConnectionState noneConnectionState,
            IConnectionSubscriber reconnectionSubscriber,
            IReconnectionAttemptSubscriber reconnectionAttemptSubscriber,
            IConnectionLoseSubscriber connectionLoseSubscriber);

        #endregion
    }

    /// <summary>
    /// Retries up to MaxRetryConnectionAttempts times; then it reports the connection lost and
    /// falls back to NoneConnectionState.
    /// </summary>
    public class ReconnectionState : BaseConnectionState, IReconnectionState
    {
        #region Fields

        private readonly IClientActivitySensor _clientActivitySensor;
        private IConnectedState _connectedState;
        private INoneConnectionState _noneConnectionState;
        private IConnectionSubscriber _connectionSubscriber;
        private IReconnectionAttemptSubscriber _reconnectionAttemptSubscriber;
        private IConnectionLoseSubscriber _connectionLoseSubscriber;
        /// <summary>
        /// Equal to MaxRetryConnectionAttempts means this is the first attempt; Pause and
        /// EnterInternal both rely on that.
        /// </summary>
        private int _attemptsLeft;
        /// <summary>
        /// Set only by Pause's wait on later attempts and cleared by Reset, so a success from an
        /// earlier visit is never counted on a first attempt.
        /// </summary>
        private bool _receivedUserActivitySuccess;
        #endregion

        #region Ctor

        public ReconnectionState(IConfiguration configuration, IBackendVerifier backendVerifier, IClientActivitySensor clientActivitySensor) : base(configuration, backendVerifier)
        {
            _clientActivitySensor = clientActivitySensor;
        }
        #endregion

        #region Implementation of IReconnectionState
        
        public void Init(IConnectionStateMachine stateMachine, IConnectedState connectedState, INoneConnectionState noneConnectionState, IConnectionSubscriber connectionSubscriber, IReconnectionAttemptSubscriber reconnectionAttemptSubscriber, IConnectionLoseSubscriber connectionLoseSubscriber)
        {
            StateMachine = stateMachine;
            _connectedState = connectedState;
            _noneConnectionState = noneConnectionState;
            _connectionSubscriber = connectionSubscriber;
            _reconnectionAttemptSubscriber = reconnectionAttemptSubscriber;
            _connectionLoseSubscriber = connectionLoseSubscriber;
            // Reset runs before IsInitialized is set so the first cycle starts with a full counter
            // and a cleared flag.
            Reset();
            IsInitialized = true;
        }
        #endregion

        #region Implementation of BaseConnectionState

        protected override Task Pause(CancellationToken cancellationToken)
        {
            try
            {
                Application.DoEvents();
            }
            catch (Exception)
            {
            }
            // The first attempt runs at once; later attempts wait up to one health-check interval
            // for a success event.
            if (_attemptsLeft != Configuration.MaxRetryConnectionAttempts)
            {
                // WaitOne returns false on timeout, and each later attempt overwrites the previous
                // result.
                _receivedUserActivitySuccess = _clientActivitySensor.SuccessEvent.WaitOne(Configuration.ConnectionHealthCheckInterval);
                Log.Info(DisplayInfo + ". Success event was" + (_receivedUserActivitySuccess ? "" : "n't") + " received");
            }
            return Task.CompletedTask;
        }

        protected override void EnterInternal(CancellationToken cancellationToken)
        {
            // Если не первая попытка
            bool isRepeatedAttempt = _attemptsLeft != Configuration.MaxRetryConnectionAttempts;
            // A success event only counts while a connection object exists.
            bool ok = _receivedUserActivitySuccess && BackendVerifier.Connection != null;
            if (!ok)
            {
                // A disabled verifier announces no attempt; the block below then ends the
                // reconnect after a single verify call.
                if (BackendVerifier.Enabled)
                {
                    Log.WarnFormat("# of attempts left : {0}", _attemptsLeft);
                    // The last argument is true only on the first attempt.
                    _reconnectionAttemptSubscriber.NotifyReconnectionAttempt(_attemptsLeft, Configuration.MaxRetryConnectionAttempts, !isRepeatedAttempt);
                }
                // Проверка доступности
                var verifyResult = VerifyConnection();
                // Если это уже последняя попытка и она не удалась, отключиться
                if ((_attemptsLeft-- <= 0 && (verifyResult == null || !verifyResult.IsValid)) || !BackendVerifier.Enabled)
                {
                    // Reset before leaving so the next visit starts again as a first attempt.
                    Reset();
                    // Reached when the counter was already zero before this attempt's decrement
                    // and verification failed, or when the verifier is disabled. With
                    // MaxRetryConnectionAttempts = 3 the counter reads 3, 2, 1, 0 across four
                    // verify calls before this point. The flag passed tells whether the final
                    // result failed authentication.
                    _connectionLoseSubscriber.NotifyConnectionLost(verifyResult != null && verifyResult.AuthenticationFailed);
                    StateMachine.NextState = _noneConnectionState;
                    return;
                }
                // A failed result here leaves the counter already decremented, so the next cycle
                // waits in Pause before retrying.
                ok = verifyResult != null && verifyResult.IsValid;
            }

            if (ok)
            {
                // Restores the full counter so a later visit starts as a first attempt again.
                Reset();
                // isRepeatedAttempt is false only when the first, unwaited attempt succeeded.
                _connectionSubscriber.NotifyConnected(isRepeatedAttempt);
                StateMachine.NextState = _connectedState;
            }
            else
                StateMachine.NextState = this;
        }
        #endregion

        #region Methods

        private void Reset()
        {
            _receivedUserActivitySuccess = false;
            // Pause compares against this same configured value, so right after a reset the next
            // Pause skips its wait.
            _attemptsLeft = Configuration.MaxRetryConnectionAttempts;
        }
        #endregion
    }
}
