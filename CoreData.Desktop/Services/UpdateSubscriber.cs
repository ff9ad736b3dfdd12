/*
 * Passes update-check results on to the tray notifier, logging the result's display info first; a
 * null result is logged without it.
 */
using System.Reflection;
using CoreData.Common.Services;
using CoreData.Desktop.Forms;
using log4net;

namespace CoreData.Desktop.Services
{
	public class UpdateSubscriber : IUpdateSubscriber
	{
		public UpdateSubscriber(ITrayNotifier trayNotifier)
		{
			_trayNotifier = trayNotifier;
		}

		public void NotifyUpdateCheckResults(UpdateCheckResult result, bool userMode = false)
		{
			Log.DebugFormat("Received UpdateCheckResults Event. result: {0}", result?.DisplayInfo);
			// userMode becomes the notifier's interactive flag and defaults to false.
			_trayNotifier.ShowUpdateCheckResults(userMode, result);
		}

		private readonly ITrayNotifier _trayNotifier;

		private static readonly ILog Log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);
	}
}
