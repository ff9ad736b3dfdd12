using System;
using System.Reflection;
using System.Windows.Forms;
using System.Threading.Tasks;
using CoreData.Common.Config;
using CoreData.Common.Reporters;
using CoreData.Common.Services;
using CoreData.Desktop.Engine.Filesystem;
using CoreData.Desktop.Forms;
using log4net;
using CoreData.Engine.CDDS.Client;
using CoreData.Desktop.Engine;

namespace CoreData.Desktop.Services
{
	public class ConnectionHealthSubscriber : IConnectionHealthSubscriber
	{
		private readonly IVirtualFileSystem _virtualFileSystem;
		private static readonly ILog Log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);
		private readonly IConfiguration _configuration;
		private readonly ITrayNotifier _trayNotifier;
		private readonly IMainForm _mainForm;
		private readonly Balloon _unableToConnectBalloon = new Balloon("Connection", "Unable to connect to CoreData", ToolTipIcon.Warning, null, 10000);
		private readonly ICDDEngine _engine;
		private readonly ICDDSClient _cddsClient;
		/// <summary>
		/// Counts NoConnection events. It stops growing at 2, and nothing in this class resets it.
		/// </summary>
		private int _noConnectionEventCounter;

		private DateTime _lastTimeoutMessage = DateTime.MinValue;

		public ConnectionHealthSubscriber(IVirtualFileSystem virtualFileSystem, IConfiguration configuration,
			ITrayNotifier trayNotifier, IMainForm mainForm, ICDDEngine engine, ICDDSClient cddsClient)
		{
			_virtualFileSystem = virtualFileSystem;
			_configuration = configuration;
			_trayNotifier = trayNotifier;
			_mainForm = mainForm;
			_engine = engine;
			_cddsClient = cddsClient;
		}

		public void NotifyNoConnection()
		{
			Log.DebugFormat("Received NoConnection. ConnectionDependenciesInitialized={0}; NoConnectionEventCounter={1}", 
				_mainForm.ConnectionDependenciesInitialized, _noConnectionEventCounter);

			// Shutdown starts on a pool thread before the counter logic, so it runs on every
			// event, including repeated ones.
			var task = Task.Run(() =>
			{
				_virtualFileSystem.Shutdown();

				if (_engine.IsEngineStarted)
				{
					_engine.Stop();
				}
				_mainForm.ConnectionDependenciesInitialized = false;
			});

			if (_noConnectionEventCounter > 1) // already shown. (Received more NoConnect events then we need.)
			{
				// Returns without waiting for the shutdown task started above.
				return;
			}

			// Postfix: the old value is compared. The first event gives 0 (false, counter becomes
			// 1), the second gives 1 (true, counter becomes 2). So the balloon can show only on
			// the second event.
			var noConnection = _noConnectionEventCounter++ == 1; // to prevent re-entrancy

			if (!_mainForm.ConnectionDependenciesInitialized && noConnection)
			{
				_trayNotifier.ShowBalloonTip(_unableToConnectBalloon);
			}

			// wait till virtual FS and engine will be stopped
			task.Wait();
		}

		/// <summary>
		/// attemptsLeft equals total only on the first attempt. Later attempts just log, so
		/// unregistering and the notice happen once per retry cycle.
		/// </summary>
		public void NotifyReconnectionAttempt(int attemptsLeft, int total, bool showNotification = true)
		{
			Log.Warn(string.Format("Received Reconnection attempt: {0} of {1}", attemptsLeft, total));

			if (total != attemptsLeft)
			{
				// we should not inform interface about non first attempt
				return;
			}

			if (_cddsClient.IsRegistered)
			{
				_cddsClient.Unregister();
			}

			if (showNotification)
			{
				string msg = "Trying to reconnect to " + _configuration.Url;
				_mainForm.SafeInvoke(() =>
				{
					_mainForm.ShowConnectionState(msg, ToolTipIcon.Warning, true);
				});
			}
		}

		/// <summary>
		/// Registers with the CDDS client on every connected event, after the main form is told it
		/// is connected.
		/// </summary>
		public void NotifyConnected(bool showNotification = true)
		{
			Log.InfoFormat("Received Reconnect Event. 1st connect = {0}", !_mainForm.ConnectionDependenciesInitialized);

			_mainForm.NotifyConnected(true);
			_cddsClient.Register();

			if (showNotification)
			{
				string msg = "Connected to " + _configuration.Url;
				_mainForm.SafeInvoke(() =>
				{
					_mainForm.ShowConnectionState(msg, ToolTipIcon.Info, true);
				});
			}
		}

		/// <summary>
		/// Notify core about connection lost
		/// </summary>
		/// <param name="authenticationFailed">Is reason connection was authentication failure</param>
		/// <param name="reconnectOnTimeout">
		/// Was connection lose caused by any kind of timeout.
		/// Indictate that core should (or not) should try to reconnect.
		/// true - should try to reconnect.
		/// false - should not try to reconnect and retry to connect every now and then (i.e. shouldn't mark itself as offline, etc).
		/// null - same as true (core should try to reconnect)
		/// </param>
		/// <param name="reconnectMessage">Message to display Application connection status</param>
		public void NotifyConnectionLost(bool authenticationFailed, bool? reconnectOnTimeout = null, string reconnectMessage = null)
		{
			Log.Warn(string.Format("Received ConnectionLost Event. Authentication Failed={0}, Reconnect On Timeout={1}", authenticationFailed, reconnectOnTimeout));
			
			// Null counts as true. False keeps the engine and registration and only shows the
			// throttled reconnect message.
			bool shouldLost = reconnectOnTimeout ?? true;
			if (shouldLost)
			{
				if (_cddsClient.IsRegistered)
				{
					_cddsClient.Unregister();
				}
				if (_engine.IsEngineStarted)
					_engine.Stop();
			}

			_mainForm.SafeInvoke(() =>
				{
					if (shouldLost)
					{
						if (authenticationFailed)
						{
							string msg = "Authentication failed, check your settings";
							_mainForm.ShowConnectionState(msg, ToolTipIcon.Error, true);
							MessageBox.Show(msg, "Settings", MessageBoxButtons.OK, MessageBoxIcon.Error);
							_mainForm.MaybeLogin();
						}
						else
						{
							_mainForm.ShowConnectionState("Not connected. Connection lost", ToolTipIcon.Error, true);
						}
					}
					else
					{
						// we have to display message here every minute(because it  disappeal)
						if (_lastTimeoutMessage.AddMinutes(1) < DateTime.Now)
						{
							_lastTimeoutMessage = DateTime.Now;
							_mainForm.ShowConnectionState(reconnectMessage, ToolTipIcon.Error, false);
						}
					}
				});
		}
	}
}
