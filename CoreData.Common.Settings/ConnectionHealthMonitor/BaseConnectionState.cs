/*
 * Base class for the connection-monitor states. Enter first checks that Init has run, then awaits
 * the subclass's Pause. If the state machine is no longer active after that, it returns false;
 * otherwise it runs EnterInternal, which picks the following state by assigning
 * StateMachine.NextState. Cancellation and any other exception are logged and rethrown to the
 * caller. VerifyConnection gives subclasses a backend check that turns exceptions into null.
 */
#region Usings

using CoreData.Common.Authentication;
using CoreData.Common.Config;
using CoreData.Common.Extensions;
using CoreData.Common.Services;
using CoreData.Common.StateMachine;
using CoreData.Rest.Backend;
using log4net;
using System;
using System.Diagnostics;
using System.Threading;
using System.Threading.Tasks;

#endregion

namespace CoreData.Common.Settings.ConnectionHealthMonitor
{
    [DebuggerDisplay("{DisplayInfo}")]
    public abstract class BaseConnectionState : IState, IDisplayInfo
    {
        #region Fields

        protected static readonly ILog Log = LogExtensions.GetCurrentClassLogger();

        protected readonly IConfiguration Configuration;
        protected readonly IBackendVerifier BackendVerifier;
        /// <summary>
        /// Not readonly because each subclass assigns it in its own Init after construction; Enter
        /// dereferences it, so Init must run first.
        /// </summary>
        protected IConnectionStateMachine StateMachine;
        #endregion

        #region Methods

        /// <summary>
        /// Runs only after Pause and only while the machine is still active; it must leave
        /// StateMachine.NextState pointing at the state to run next.
        /// </summary>
        protected abstract void EnterInternal(CancellationToken cancellationToken);
        /// <summary>
        /// Awaited before the Active check, so the check reflects the machine as it is after any
        /// wait done here.
        /// </summary>
        protected abstract Task Pause(CancellationToken cancellationToken);
        #endregion

        #region Ctor

        protected BaseConnectionState(IConfiguration configuration, IBackendVerifier backendVerifier)
        {
            Configuration = configuration;
            BackendVerifier = backendVerifier;
        }

        #endregion

        #region Implementation of IState

        public virtual async Task<bool> Enter(CancellationToken cancellationToken)
        {
            // Subclasses set this flag at the end of Init; entering an uninitialized state throws
            // here instead of failing on a null StateMachine.
            if (!IsInitialized)
            {
                var ex = new InvalidOperationException($"Can't enter the state [{DisplayInfo}]");
                Log.Error(ex);
                throw ex;
            }
            Log.Debug("Entered " + DisplayInfo);
            try
            {
                await Pause(cancellationToken).ConfigureAwait(false);

                if (!StateMachine.Active)
                {
                    Log.Warn($"State machine is inactive. State [{DisplayInfo}] won't be proceed");
                    // False means the state did nothing; NextState is left unchanged.
                    return false;
                }
                EnterInternal(cancellationToken);
            }
            catch (OperationCanceledException)
            {
                Log.Warn($"State [{DisplayInfo}] transition canceled");
                // Rethrown so the service loop can catch it and stop the service.
                throw;
            }
            catch (Exception exc)
            {
                Log.Error($"State [{DisplayInfo}] transition failed", exc);
                throw;
            }
            Log.Debug("Exited " + DisplayInfo);
            return true;
        }

        protected bool IsInitialized { get; set; }

        /// <summary>
        /// Returns null both when the verifier throws and when it returns null itself, so callers
        /// must treat null as a failed check.
        /// </summary>
        protected BackendVerifyResult VerifyConnection()
        {
            try
            {
                var result = BackendVerifier.VerifySettings(EAuthenticationAttemptSource.Reconnection);
                Log.Debug(result?.IsValid == true ? "Connection is ok" : "Connection is broken");
                return result;
            }
            catch (Exception e)
            {
                Log.Error($"Connection check failed. State [{DisplayInfo}]", e);
                return null;
            }
        }

        #endregion
        #region Implementation of IDisplayInfo

        /// <summary>
        /// Plain ToString, so the debugger display and log text show the runtime type name unless a
        /// subclass overrides ToString.
        /// </summary>
        public string DisplayInfo => ToString();
        #endregion
    }
}
