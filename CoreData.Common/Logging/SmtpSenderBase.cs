/*
 * Sends log-report emails through an SmtpClient chosen by the configured send type. For
 * OpenFolder, messages are written as .eml files into a cleared folder under local application
 * data, and that folder is then opened. For any other type, messages go to the configured SMTP
 * server. Each message is tried on its own, and failures are logged and collected. Once every
 * message has been tried, the failures are thrown together as one AggregateException.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Mail;
using System.Reflection;
using log4net;

namespace CoreData.Common.Logging
{
    public abstract class SmtpSenderBase : ISmtpSender
    {
        private readonly ILog _log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        private readonly Config.IConfiguration _configuration;
        private string _sendToLogsDeliveryFolder;

        protected abstract string SendLogsOutput { get; }

        protected SmtpSenderBase(Config.IConfiguration configuration)
        {
            _configuration = configuration;
        }

        /// <summary>
        /// Computed on first access and cached in the field.
        /// </summary>
        private string SendToLogsDeliveryFolder
        {
            get
            {
                if (string.IsNullOrEmpty(_sendToLogsDeliveryFolder))
                {
                    _sendToLogsDeliveryFolder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                        SendLogsOutput);
                }

                return _sendToLogsDeliveryFolder;
            }
        }

        public void SendEmail(IEnumerable<MailMessage> emails)
        {
            _log.Info($"{nameof(SendEmail)}() starts");

            // A null sequence only logs a warning and returns; null entries inside the sequence
            // are skipped below.
            if (emails == null)
            {
                _log.Warn($"{nameof(SendEmail)}() gets the empty list of mails");
                return;
            }

            var exceptions = new List<Exception>();

            // In OpenFolder mode, creating the client empties the delivery folder first, so only
            // this call's messages are left there.
            using (var emailClient = PrepareSmtpClient())
            {
                foreach (var email in emails)
                {
                    if (email == null)
                    {
                        continue;
                    }

                    try
                    {
                        _log.Debug($"{nameof(SendEmail)}() send mail (subject=\"{email.Subject}\", from=\"{email.From}\", to=\"{email.To}\")");
                        emailClient.Send(email);
                    }
                    catch (Exception ex)
                    {
                        _log.Error($"{nameof(SendEmail)}() throws an exception: {ex.Message}", ex);
                        // Sending continues, so one bad message does not block the rest.
                        exceptions.Add(ex);
                    }
                }
            }

            if (_configuration.SendLogsType == SendLogsType.OpenFolder)
            {
                _log.Info($"{nameof(SendEmail)}() open folder");
                // The folder is opened even when some sends failed, before the aggregate is
                // thrown.
                Process.Start(SendToLogsDeliveryFolder);
            }

            _log.Info($"{nameof(SendEmail)}() ends");

            if (exceptions.Count > 0)
            {
                _log.Warn($"{nameof(SendEmail)}() throws catched solutions");
                throw new AggregateException($"{nameof(SendEmail)}() throws catched solutions", exceptions);
            }
        }

        private SmtpClient PrepareSmtpClient()
        {
            if (_configuration.SendLogsType == SendLogsType.OpenFolder)
            {
                return SetupSmtpClientForOpenFolder();
            }

            return SetupCoreDataSmtpClient();
        }

        private SmtpClient SetupCoreDataSmtpClient()
        {
            // A missing Smtp section throws here, before any message is tried and outside the
            // per-message catch.
            if (_configuration.Smtp == null)
            {
                throw new NullReferenceException(nameof(_configuration.Smtp));
            }

            var smtpConfig = _configuration.Smtp;
            // With a null Port the client uses port 25.
            var smtpCoreDataClient = new SmtpClient(smtpConfig.Address, smtpConfig.Port ?? 25)
            {
                EnableSsl = smtpConfig.EnableSsl,
            };
            // Credentials are set only when a user name is given; otherwise none are assigned.
            if (!string.IsNullOrEmpty(smtpConfig.User))
            {
                smtpCoreDataClient.Credentials = new NetworkCredential(smtpConfig.User, smtpConfig.Password);
            }

            return smtpCoreDataClient;
        }

        /// <summary>
        /// Empties the files and subfolders of an existing delivery folder, or creates the folder.
        /// It then returns a client that writes each message as a file there; in this delivery mode
        /// no server at the host name is contacted.
        /// </summary>
        private SmtpClient SetupSmtpClientForOpenFolder()
        {
            // ensure the delivery folder is cleaned
            if (Directory.Exists(SendToLogsDeliveryFolder))
            {
                var sendLogsDeliveryFolder = new DirectoryInfo(SendToLogsDeliveryFolder);
                foreach (var file in sendLogsDeliveryFolder.GetFiles())
                {
                    file.Delete();
                }
                foreach (var directory in sendLogsDeliveryFolder.GetDirectories())
                {
                    directory.Delete(true);
                }
            }
            else
            {
                Directory.CreateDirectory(SendToLogsDeliveryFolder);
            }

            var smtpFolderClient = new SmtpClient("emlfolderhost")
            {
                DeliveryMethod = SmtpDeliveryMethod.SpecifiedPickupDirectory,
                PickupDirectoryLocation = SendToLogsDeliveryFolder
            };
            return smtpFolderClient;
        }
    }
}
