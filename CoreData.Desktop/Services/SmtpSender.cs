/*
 * Gives the base SMTP sender the relative SendLogsOutput folder "CoreData Solutions\CoreData
 * Desktop\SendLogs".
 */
using System.IO;
using CoreData.Common;
using CoreData.Common.Config;
using CoreData.Common.Logging;

namespace CoreData.Desktop.Services
{
	public class SmtpSender : SmtpSenderBase
	{
		public SmtpSender(IConfiguration configuration)
			: base(configuration)
		{
		}

		protected override string SendLogsOutput
		{
			get { return Path.Combine("CoreData Solutions", "CoreData Desktop", "SendLogs"); }
		}
	}
}
