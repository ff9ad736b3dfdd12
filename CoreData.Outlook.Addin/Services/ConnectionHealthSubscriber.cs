using System.Reflection;
using CoreData.Common.Config;
using log4net;

namespace CoreData.Outlook.Addin.Services
{
	/// <summary>
	/// Records the connection monitor's events. The add-in checks its session itself before each
	/// request (AddinModule.CheckSession), so nothing here stops or restarts work.
	/// </summary>
	public class ConnectionHealthSubscriber : IOutlookConnectionHealthSubscriber
	{
		private static readonly ILog Log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);
		private readonly IConfiguration _configuration;

		public ConnectionHealthSubscriber(IConfiguration configuration)
		{
			_configuration = configuration;
		}

		public void NotifyNoConnection()
		{
			Log.Warn($"Received NoConnection: unable to connect to {_configuration.Url}");
		}

		public void NotifyReconnectionAttempt(int attemptsLeft, int total, bool showNotification = true)
		{
			Log.Warn(string.Format("Received Reconnection attempt: {0} of {1}", attemptsLeft, total));
		}

		public void NotifyConnected(bool showNotification = true)
		{
			Log.Info("Received Connected: connected to " + _configuration.Url);
		}

		/// <summary>
		/// See the desktop subscriber for the meaning of the arguments.
		/// </summary>
		public void NotifyConnectionLost(bool authenticationFailed, bool? reconnectOnTimeout = null, string reconnectMessage = null)
		{
			if (authenticationFailed)
				Log.Error($"Received ConnectionLost: authentication to {_configuration.Url} failed, check your settings");
			else
				Log.Warn(string.Format("Received ConnectionLost Event. Reconnect On Timeout={0}, Message={1}", reconnectOnTimeout, reconnectMessage));
		}
	}
}
