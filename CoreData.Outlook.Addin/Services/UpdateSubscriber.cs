using System;
using System.Diagnostics;
using System.Reflection;
using System.Windows.Forms;
using CoreData.Common.Services;
using log4net;

namespace CoreData.Outlook.Addin.Services
{
	/// <summary>
	/// Tells the user about update check results in message boxes, since an add-in has no tray icon.
	/// </summary>
	public class UpdateSubscriber : IOutlookUpdateSubscriber
	{
		private const string Title = "CoreData Outlook Addin";

		/// <summary>
		/// An available update is always offered; a failed check or an up-to-date add-in is reported
		/// only when the user asked for the check (forceResult).
		/// </summary>
		public void NotifyUpdateCheckResults(UpdateCheckResult result, bool forceResult = false)
		{
			Log.DebugFormat("Received UpdateCheckResults Event. result: {0}", result?.DisplayInfo);

			if (result == null)
			{
				Log.Error("Update result is NULL! - looks like versions.json is inaccessible");
				if (forceResult)
					MessageBox.Show("Cannot currently check for updates. Try it again later.", Title, MessageBoxButtons.OK, MessageBoxIcon.Warning);
				return;
			}

			if (!result.IsRunningLatestVersion)
			{
				var important = result.IsLatestImportant && result.IsLatestMinorGreater;
				var message = (important ? "Important CoreData Outlook upgrade is available." : "CoreData Outlook upgrade is available.")
					+ Environment.NewLine + "Do you want to download it now?";
				if (MessageBox.Show(message, Title, MessageBoxButtons.YesNo, important ? MessageBoxIcon.Warning : MessageBoxIcon.Information) == DialogResult.Yes)
				{
					try
					{
						Process.Start(result.UpdateUrl);
					}
					catch (Exception e)
					{
						Log.Error($"Unable to open update url: {result.UpdateUrl}", e);
						MessageBox.Show("Unable to download the update: " + e.Message, Title, MessageBoxButtons.OK, MessageBoxIcon.Error);
					}
				}
				return;
			}

			if (forceResult)
				MessageBox.Show("You are running the latest version of CoreData Outlook.", Title, MessageBoxButtons.OK, MessageBoxIcon.Information);
		}

		private static readonly ILog Log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);
	}
}
