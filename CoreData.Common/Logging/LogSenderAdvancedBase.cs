/*
 * Sends prepared log archives to the configured support address, either through the injected SMTP
 * sender or through the system mail client. SendViaSmtp builds one message for each non-empty
 * attachment path. It passes the whole list to the sender in a single call and disposes every
 * message afterwards. SendViaDefaultMailClient puts all attachments on one message and shows it in
 * a popup. Both methods throw ArgumentNullException when info is null or has no attachments.
 */
using CoreData.Common.Services;
using log4net;
using System;
using System.Collections.Generic;
using System.Net.Mail;

namespace CoreData.Common.Logging
{
	public abstract class LogSenderAdvancedBase : LogSenderBase
	{

		private readonly ISmtpSender _smtpSender;

		protected LogSenderAdvancedBase(Config.IConfiguration configuration, SystemInformation.ISystemInformation systemInformation, ISmtpSender smtpSender, IMarshal marshal) : base(configuration, systemInformation, marshal) {
			_smtpSender = smtpSender;
		}

		protected void SendViaSmtp(SendLogInfo info)
		{
			if (info == null)
			{
				throw new ArgumentNullException("info");
			}

			if (info.Attachments == null || info.Attachments.Count == 0)
			{
				throw new ArgumentNullException("Attachments");
			}

			// The sender address is built as username@host of the server URL.
			var emailFrom = $"{Configuration.Username}@{new Uri(Configuration.Url).Host}";
			var emailTo = Configuration.SendLogEmailTo;

			// The first eight characters of a new GUID's text tag the batch, so subjects read
			// "[id-1] Subject", "[id-2] Subject" and the parts can be matched up.
			var messageId = Guid.NewGuid().ToString().Substring(0, 8);
			var index = 1;

			List<MailMessage> messages = new List<MailMessage>();
			try
			{
				foreach (var archive in info.Attachments)
				{
					// Null or empty paths are skipped without using up an index, so the numbers in
					// the subjects stay consecutive.
					if (!string.IsNullOrEmpty(archive))
					{
						var message = new MailMessage(new MailAddress(emailFrom, Configuration.Username), new MailAddress(emailTo, Constants.Settings.CoreDataSupport))
						{
							Subject = $"[{messageId}-{index}] {info.Subject}",
							Body = info.Body
						};

						message.Attachments.Add(new Attachment(archive));

						messages.Add(message);

						index++;
					}
				}

				// here we're sending log archive(s) via email Smtp
				_smtpSender.SendEmail(messages);
			}
			finally
			{
				// release copy
				foreach (var item in messages)
				{
					// Disposing in finally releases each message's attachment streams even when
					// building or sending throws partway through.
					item?.Dispose();
				}
			}
		}

		protected bool SendViaDefaultMailClient(SendLogInfo info, ILog log)
		{
			log.Info("SendViaDefaultMailClient() starts (" + info?.Subject + ")");

			bool result = false;
			if (info == null)
			{
				throw new ArgumentNullException("info");
			}

			if (info.Attachments == null || info.Attachments.Count == 0)
			{
				throw new ArgumentNullException("Attachments");
			}


			var messageId = Guid.NewGuid().ToString().Substring(0, 8);

			SystemMailApiClient client = new SystemMailApiClient();
			try
			{
				// add attachments and recipient
				foreach (var attachment in info.Attachments)
				{
					if (!string.IsNullOrEmpty(attachment))
					{
						client.AddAttachment(attachment);
					}
				}
				client.AddRecipientTo(Configuration.SendLogEmailTo);

				// send mail message
				var code = client.SendMailPopup("[" + messageId + "-1] " + info.Subject, info.Body, message =>
				{
					// An exception thrown here is logged again by the catch below and rethrown, so
					// an error reported through this callback reaches the caller as an exception
					// rather than as false.
					log.Info("SendViaDefaultMailClient() - MAPI client returned an error result: (" + message + ")");
					throw new Exception(message);
				});

				// Only MApiResult.Success gives true; any other code returned without the callback
				// firing gives false.
				result = code == MApiResult.Success;
				log.Info("SendViaDefaultMailClient() result is ('" + code.ToString() + "')");
			}
			catch (Exception ex)
			{
				log.Info("SendViaDefaultMailClient() throws an error (" + ex.Message + ")");
				throw;
			}

			return result;
		}
	}
}
