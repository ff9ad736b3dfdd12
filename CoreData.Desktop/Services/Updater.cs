/*
 * Downloads and launches an application installer after the user confirms a restart.
 * CheckPerformUpdate needs UpdateUrl to be set, asks for confirmation, and calls UpdateVersion
 * only on OK. UpdateVersion fetches the URL through the shared web client into the temp folder,
 * then starts the file, asking for elevation when the process is not running as administrator. The
 * result tells the caller whether the installer is still running after one second.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Reflection;
using System.Windows.Forms;
using CoreData.Common.Authentication;
using CoreData.Common.Utils;
using CoreData.Rest;
using log4net;

namespace CoreData.Desktop.Services
{
	public class Updater : IUpdater
	{
		#region Constructors

		public Updater(IWebClient webClient)
		{
			_webClient = webClient;
		}

		#endregion

		#region IUpdater Members

		public string UpdateUrl { get; set; }

		#endregion

		#region Public methods

		public bool CheckPerformUpdate()
		{
			if (UpdateUrl == null)
			{
				Log.Warn("Update url was not set yet");
				return false;
			}
			var result = MessageBox.Show(
					"You are about to update CoreData Desktop.\r\n" +
					"This action requires restart of CoreData Desktop application, " +
					"please save your work and press 'OK' to continue or 'Cancel' to skip the update.",
					"Updating CoreData Desktop - application restart required",
					MessageBoxButtons.OKCancel, MessageBoxIcon.Warning);
			// Because of short-circuiting, nothing is downloaded when the user cancels.
			return result == DialogResult.OK && UpdateVersion(UpdateUrl);
		}

		#endregion

		#region Private methods

		private bool UpdateVersion(string url)
		{
			// The file name comes from the URL path and ignores any query, so /dl/setup.exe?x=1 is
			// saved as setup.exe in the temp folder.
			var filename = Path.GetFileName(new Uri(url).AbsolutePath);
			var localPath = Path.GetTempPath() + filename;

			var context = new WebContext(_webClient.Client.UserAgent);

			// Authentication-specific redirection handling.
			Action<HttpWebRequest> beforeSendingRequest = delegate(HttpWebRequest request)
			{
				// We cannot use Basic authentication with AllowAutoRedirection as the cross-domain redirects
				// will have the Authorization header attached to them.
				switch (_webClient.Authentication.Protocol)
				{
					case AuthenticationType.Basic:
						// With Basic authentication, any Authorization header is removed and
						// redirects are not followed automatically.
						if (!string.IsNullOrEmpty(request.Headers.AllKeys.FirstOrDefault(key => string.Equals(key, "Authorization", StringComparison.InvariantCultureIgnoreCase))))
						{
							request.Headers.Remove("Authorization");
						}
						request.AllowAutoRedirect = false;
						break;
					case AuthenticationType.NTLM:
					case AuthenticationType.Kerberos:
					case AuthenticationType.Passport:
						request.MaximumAutomaticRedirections = 5;
						request.AllowAutoRedirect = false;
						request.UseDefaultCredentials = false;
						break;
					default:
						break;
				}
			};

			using (var response = _webClient.HttpRequest(HttpMethod.GET, url, context, null, null, beforeSendingRequest, true))
			{
				// read response stream & write it to local filesystem.
				using (var stream = response.GetResponseStream())
				{
					// FileMode.Create overwrites an earlier download with the same name.
					using (var fileStream = new FileStream(localPath, FileMode.Create, FileAccess.Write))
					{
						// If there is no response stream, an empty file is left behind and is
						// still launched.
						stream?.CopyTo(fileStream);
					}
				}
			}

			var processStartInfo = new ProcessStartInfo
			{
				UseShellExecute = true,
				WorkingDirectory = Path.GetDirectoryName(localPath),
				FileName = localPath
			};
			if (!AdminCheck.IsRunningAsAdmin())
			{
				// With shell execute, the runas verb prompts for elevation.
				processStartInfo.Verb = "runas";
			}
			var process = Process.Start(processStartInfo);
			return process != null && !process.WaitForExit(1000); // We wait 1s. If the installer errors quickly we don't want to exit. We will see the dialog when the installer is started.
		}

		#endregion

		#region Private variables

		private readonly IWebClient _webClient;

		private static readonly ILog Log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

		#endregion
	}
}
