/*
 * Sends diagnostic logs to support in the way Configuration.SendLogsType selects and reports the
 * outcome in a tray balloon. SendLogs builds the log info with PrepareLogInfo, passes it to
 * SendToCompany and picks a success, cancel or failure message whose wording also depends on the
 * send type. SendToCompany goes through SMTP, the default mail client or a new Outlook mail; only
 * the default-mail-client path can return false, and that is reported as cancelled by the user.
 * Any exception thrown inside SendLogs' try turns into the failure balloon.
 */
using System;
using System.IO;
using System.Reflection;
using System.Windows.Forms;
using CoreData.Common;
using CoreData.Common.Config;
using CoreData.Common.Logging;
using CoreData.Common.Reporters;
using CoreData.Common.SystemInformation;
using CoreData.Desktop.Forms;
using log4net;
using Microsoft.Office.Interop.Outlook;
using _Application = Microsoft.Office.Interop.Outlook._Application;
using Exception = System.Exception;

namespace CoreData.Desktop.Services
{
	public class DesktopLogSender : LogSenderAdvancedBase, IDesktopLogSender
	{
		private readonly ITrayNotifier _trayNotifier;
		private readonly ILog _log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

		public DesktopLogSender(IConfiguration configuration, ISystemInformation systemInformation,
			ISmtpSender smtpSender, IMarshal marshal, ITrayNotifier trayNotifier)
			: base(configuration, systemInformation, smtpSender, marshal)
		{
			_trayNotifier = trayNotifier;
		}

		/// <summary>
		/// Each read creates a new Outlook application object; being virtual, a subclass can return
		/// another instance.
		/// </summary>
		protected virtual _Application OutlookApp => new ApplicationClass();

		public override string LogLocation
		{
			get
			{
				// Resolves to the roaming application data folder plus "CoreData
				// Solutions\CoreData Desktop".
				return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
					"CoreData Solutions", "CoreData Desktop");
			}
		}

		public void SendLogs(object sender, string[] includedFiles, string issueDescription)
		{
			_log.Info("SendLogs() starts");

			try
			{
				var info = PrepareLogInfo(includedFiles, issueDescription);

				// A false result means the user cancelled, not that sending failed; failures
				// arrive in the catch as exceptions.
				Balloon balloon = SendToCompany(sender, info)
					? new Balloon("Send to CoreData", PrepareSuccessfulSentMessage(), ToolTipIcon.Info, null, 10000)
					: new Balloon("Send to CoreData", PrepareCancelMessage(), ToolTipIcon.Warning, null, 10000);
				_trayNotifier.ShowBalloonTip(balloon);
			}
			catch (Exception ex)
			{
				_log.Error("Send To CoreData processing error", ex);
				Balloon balloon = new Balloon("Send to CoreData",
					PrepareFailedSentMessage(ex), ToolTipIcon.Error,
					null, 10000);
				_trayNotifier.ShowBalloonTip(balloon);
			}
			finally
			{
				_log.Info("SendLogs() ends");
			}
		}

		private string PrepareFailedSentMessage(Exception ex)
		{
			string reason;

			switch (Configuration.SendLogsType)
			{
				case SendLogsType.ViaMicrosoftOutlookClient:
					reason = "Error occurred while attaching logs in Microsoft Outlook";
					break;
				case SendLogsType.ViaDefaultMailClientWithLogsLocation:
					reason = "Error occurred on logs preparation";
					break;
				case SendLogsType.ViaDefaultMailClient:
				case SendLogsType.ViaDefaultMailClientWithPassword:
					// Only the mail-client types put the exception's message into the reason.
					reason = "Error occurred during sending a message: " + ex.Message;
					break;
				default:
					throw new NotImplementedException("SendLogsType");
			}

			return "Unable to send logs to CoreData:" + Environment.NewLine + reason;
		}

		private string PrepareSuccessfulSentMessage()
		{
			string reason;
			switch (Configuration.SendLogsType)
			{
				case SendLogsType.ViaDefaultMailClient:
				case SendLogsType.ViaDefaultMailClientWithPassword:
					reason = "Logs are successfully sent to \"CoreData Support<" + Configuration.SendLogEmailTo + ">\"";
					break;
				case SendLogsType.ViaDefaultMailClientWithLogsLocation:
					reason = "Logs are successfully prepared as an attachment";
					break;
				case SendLogsType.ViaMicrosoftOutlookClient:
					reason = "Logs are successfully attached to and the email is opened in Microsoft Outlook";
					break;
				default:
					throw new NotImplementedException("SendLogsType");
			}

			return reason;
		}

		private string PrepareCancelMessage()
		{
			string reason;

			switch (Configuration.SendLogsType)
			{
				case SendLogsType.ViaMicrosoftOutlookClient:
				case SendLogsType.ViaDefaultMailClientWithLogsLocation:
				case SendLogsType.ViaDefaultMailClient:
				case SendLogsType.ViaDefaultMailClientWithPassword:
					reason = "Sending was cancelled by the user.";
					break;
				default:
					throw new NotImplementedException("SendLogsType");
			}

			return reason;
		}

		public override bool SendToCompany(object sender, SendLogInfo info)
		{
			_log.Info("SendToCompany() starts (" +info?.Subject + ")");

			// Starts true, so the SMTP and Outlook paths count as success unless they throw.
			bool success = true;

			switch (Configuration.SendLogsType)
			{
				case SendLogsType.ViaDefaultMailClientWithLogsLocation:
					SendViaSmtp(info);
					break;
				case SendLogsType.ViaDefaultMailClient:
				case SendLogsType.ViaDefaultMailClientWithPassword:
					success = SendViaDefaultMailClient(info, _log);
					break;
				case SendLogsType.ViaMicrosoftOutlookClient:
					CreateOutlookMail(OutlookApp, info);
					break;
				default:
					// An unlisted type throws here, and SendLogs' catch receives it.
					throw new ArgumentOutOfRangeException("SendLogsType");
			}

			return success;
		}
	}
}
