/*
 * Declares the log level and location, how chosen files and an issue description are bundled into
 * a SendLogInfo, and SendToCompany for delivering it; ISmtpSender sends mail messages.
 */
using System.Collections.Generic;
using System.Net.Mail;
using log4net.Core;

namespace CoreData.Common.Logging
{
    public interface ILogSender
    {
        /// <summary>
        /// The root logger's level.
        /// </summary>
        Level LogLevel { get; set; }

        string LogLocation { get; }

        SendLogInfo PrepareLogInfo(string[] includedFiles, string issueDescription);

        bool SendToCompany(object sender, SendLogInfo info);
    }

    public interface ISmtpSender
    {
        void SendEmail(IEnumerable<MailMessage> emails);
    }
}
