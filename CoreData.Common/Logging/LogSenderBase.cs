/*
 * Collects log files into size-capped zip archives in a fresh temp folder and wraps them in a
 * SendLogInfo with a subject and a diagnostic body. Derived senders then pass that info on, for
 * example to CreateOutlookMail, which opens an Outlook draft. The send paths reject info without
 * attachments, so PrepareLogInfo must run first and must match at least one file. LogLevel reads
 * and writes the log4net root level directly.
 */
using log4net;
using log4net.Core;
using log4net.Repository.Hierarchy;
using Microsoft.Office.Interop.Outlook;
using System;
using System.Collections.Generic;
using System.ComponentModel.Design;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Windows.Forms;
using _Application = Microsoft.Office.Interop.Outlook._Application;
using Exception = System.Exception;

namespace CoreData.Common.Logging
{
	public abstract class LogSenderBase : ILogSender
	{
		/// <summary>
		/// 10485760 is 10 × 1024 × 1024 bytes. The limit is checked only after a file has been
		/// added, so an archive can exceed it by up to one compressed file.
		/// </summary>
		private const int ArchiveLimitSize = 10485760;

		private readonly SystemInformation.ISystemInformation _systemInformation;

		private readonly IMarshal _marshal;

		public abstract string LogLocation { get; }

		protected CoreData.Common.Config.IConfiguration Configuration { get; }

		public Level LogLevel
		{
			get
			{
				// The cast assumes the default log4net repository is a Hierarchy; any other
				// repository type causes an InvalidCastException.
				Hierarchy hierarchy = (Hierarchy)LogManager.GetRepository();
				return hierarchy.Root.Level;
			}
			set
			{
				Hierarchy hierarchy = (Hierarchy)LogManager.GetRepository();
				hierarchy.Root.Level = value;
				// Raising the change event lets anything watching the repository see the new
				// level.
				hierarchy.RaiseConfigurationChanged(EventArgs.Empty);
			}
		}

		protected LogSenderBase(Config.IConfiguration configuration, SystemInformation.ISystemInformation systemInformation, IMarshal marshal)
		{
			this._systemInformation = systemInformation;
			this._marshal = marshal;

			this.Configuration = configuration;
		}

		public SendLogInfo PrepareLogInfo(string[] includedFiles, string issueDescription)
		{
			Log.Info("PrepareLogInfo() starts");

			// An empty array is allowed. It selects no files and returns info with no attachments,
			// which every send method then rejects.
			if (includedFiles == null)
			{
				throw new ArgumentNullException(nameof(includedFiles));
			}

			DirectoryInfo logDirectory = new DirectoryInfo(this.LogLocation);
			SendLogInfo sendLogInfo = new SendLogInfo()
			{
				Subject = string.Concat("Logs[", logDirectory.Name, "]: ", this.Configuration.Username, "@", this.Configuration.Url)
			};
			this.GenerateBodyText(issueDescription, sendLogInfo);
			Log.Info("PrepareLogInfo() body text generated.");

			string tempFolder = LogSenderBase.PrepareTempFolder();
			// Files are matched by name only, ignoring case, and sorted newest first, so the most
			// recent logs go into the first archive.
			var logFiles = logDirectory.GetFiles().Where((FileInfo p) => p != null && (includedFiles == null || includedFiles.Contains(p.Name, StringComparer.InvariantCultureIgnoreCase))).OrderByDescending((FileInfo p) => p.LastWriteTime).ToList();
			HashSet<string> archives = new HashSet<string>();
			int attachmentNumber = 1;
			string archiveName = null;

			Log.Info(string.Format("PrepareLogInfo() detected {0} files to add to archive.", logFiles.Count));


			foreach (var fileInfo in logFiles)
			{

				try
				{
					Log.Debug("PrepareLogInfo() adds file=\"" + fileInfo.Name + "\"");

					if (string.IsNullOrEmpty(archiveName))
					{
						// For a log folder named "Logs", the first archive is "Logs_01.zip" and
						// the next, after the limit is passed, is "Logs_02.zip".
						archiveName = Path.Combine(tempFolder, Path.ChangeExtension(string.Format("{0}_{1:D2}", logDirectory.Name, attachmentNumber), "zip"));
						archives.Add(archiveName);

						Log.Debug("PrepareLogInfo() create archive=\"" + archiveName + "\"");
					}

					LogSenderBase.AddFileToArchive(archiveName, fileInfo);
					// Once an archive grows past the limit, the name is cleared so the next file
					// starts a new archive with the next number.
					if ((new FileInfo(archiveName)).Length > ArchiveLimitSize)
					{
						attachmentNumber++;
						archiveName = null;
					}
				}
				catch (Exception e)
				{
					Log.Error("PrepareLogInfo() adding file " + fileInfo.Name + " to archive failed with error " + e.Message + ". " + e.StackTrace);
					// Any failure stops the whole preparation after logging. Archives already
					// written are left in the temp folder.
					throw e;
				}
			}

			// attach the file(s) to Mail Body...
			foreach (var attachment in archives)
			{
				sendLogInfo.Attachments.Add(attachment);
			}

			Log.Info("PrepareLogInfo() ends");

			return sendLogInfo;
		}

		public abstract bool SendToCompany(object sender, SendLogInfo info);

		protected void CreateOutlookMail(Microsoft.Office.Interop.Outlook._Application outlookApp, SendLogInfo info)
		{
			if (outlookApp == null)
			{
				throw new ArgumentNullException("outlookApp");
			}

			if (info == null)
			{
				throw new ArgumentNullException("info");
			}

			if (info.Attachments == null || info.Attachments.Count == 0)
			{
				throw new ArgumentNullException("Attachments");
			}

			// These are declared outside the try so that finally can release whatever COM objects
			// were actually obtained, even if creation fails partway.
			MailItem mail = null;
			Attachments attachments = null;
			IList<Microsoft.Office.Interop.Outlook.Attachment> itemAttachments = new List<Microsoft.Office.Interop.Outlook.Attachment>();

			try
			{

				mail = outlookApp.CreateItem(OlItemType.olMailItem) as MailItem;
				mail.To = Configuration.SendLogEmailTo;
				mail.Subject = info.Subject;
				mail.Body = info.Body;
				attachments = mail.Attachments;

				for (int index = 0; index < info.Attachments.Count; index++)
				{
					var file = info.Attachments[index];
					// Outlook's position argument is 1-based, and the display name is the bare
					// file name without its folder.
					var attachment = attachments.Add(file, OlAttachmentType.olByValue, index + 1, Path.GetFileName(file));
					itemAttachments.Add(attachment);
				}

				mail.Save();
				// Display(true) opens the saved draft modally, so this call blocks until the user
				// closes it.
				mail.Display(true);
			}
			catch (Exception e)
			{
				// Errors are shown to the user and not rethrown, so the caller gets no sign of a
				// failure.
				MessageBox.Show(e.Message);
			}
			finally
			{
				// clean...
				this._marshal.ReleaseComObjects(itemAttachments);
				// The individual attachments are released first, then their collection, then the
				// mail item that owns them.
				this._marshal.ReleaseComObject(attachments);
				this._marshal.ReleaseComObject(mail);
			}
		}

		private static string PrepareTempFolder()
		{
			// This yields a path such as %TEMP%\SendLogToCoreData\<random name>.
			string tempFolder = Path.Combine(Path.GetTempPath(), "SendLogToCoreData", Path.GetRandomFileName());
			Log.Info("PrepareTempFolder() starts, create \"" + tempFolder + "\"");

			try
			{
				string directoryName = Path.GetDirectoryName(tempFolder);
				if (Directory.Exists(directoryName))
				{
					// The whole parent folder is removed on each call, clearing archives from
					// earlier runs. A failed delete is only logged, and preparation goes on.
					Directory.Delete(directoryName, true);
				}
			}
			catch (Exception e)
			{
				Log.Error("PrepareTempFolder() throws an exception: " + e.Message, e);
			}

			if (!Directory.Exists(tempFolder))
			{
				Directory.CreateDirectory(tempFolder);

				Log.Debug("PrepareTempFolder() created folder");
			}

			Log.Info("PrepareTempFolder() ends");

			return tempFolder;
		}

		private static void AddFileToArchive(string archiveName, FileInfo fileInfo)
		{
			Log.Info("AddFileToArchive() starts (archiveName=" + archiveName + ", file=" + fileInfo?.Name + ")");

			if (fileInfo == null) // then just nothing to add.
				return;

			// OpenOrCreate with Update mode appends an entry to an existing archive or starts a
			// new one. Disposing the archive writes the zip directory, so the size read in
			// PrepareLogInfo reflects the completed file.
			using (FileStream zipToOpen = new FileStream(archiveName, FileMode.OpenOrCreate))
			using (ZipArchive archive = new ZipArchive(zipToOpen, ZipArchiveMode.Update))
			using (StreamWriter writerOfText = new StreamWriter(archive.CreateEntry(fileInfo.Name).Open()))
			{
				// FileShare.ReadWrite allows reading a log that another writer, such as an active
				// appender, still holds open.
				using (FileStream streamOfSource = new FileStream(fileInfo.FullName, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
				{
					streamOfSource.CopyTo(writerOfText.BaseStream);
				}
			}
		}

		private void GenerateBodyText(string issueDescription, SendLogInfo sendLogInfo)
		{
			DateTime utcTime = DateTime.UtcNow;
			// The date and time are formatted by the current culture.
			StringBuilder stringBuilder = new StringBuilder(string.Concat("UTC: ", utcTime.ToLongDateString(), " ", utcTime.ToShortTimeString()));
			stringBuilder.AppendLine();
			stringBuilder.AppendLine(string.Concat("Url: ", this.Configuration.Url));
			stringBuilder.AppendLine(string.Concat("Username: ", this.Configuration.Username));
			if (!string.IsNullOrEmpty(issueDescription))
			{
				// The heading and its blank lines are added only when a description is present.
				stringBuilder.AppendFormat("{0}{0}Issue Description:{0}{0}", Environment.NewLine);
				stringBuilder.AppendLine(issueDescription);
			}
			stringBuilder.AppendLine();
			// For example, a 64-bit Windows running a 32-bit process gives "Architecture : x64,
			// Process: x32".
			stringBuilder.AppendFormat("Operating System: {0}, Architecture : x{1}, Process: x{2} ", this._systemInformation.WindowsVersion, (Environment.Is64BitOperatingSystem ? 64 : 32), (Environment.Is64BitProcess ? 64 : 32));
			stringBuilder.AppendLine();
			stringBuilder.AppendLine(".NET: " + this._systemInformation.DotNetVersion);
			// base.GetType() returns the runtime type, so the title and version come from the
			// derived sender's assembly.
			stringBuilder.AppendFormat("Application: {0} v.{1}", this._systemInformation.GetAssemblyTitle(base.GetType().Assembly), this._systemInformation.GetAppVersion(base.GetType().Assembly));
			sendLogInfo.Body = stringBuilder.ToString();
		}

		/// <summary>
		/// The logger is named after LogSenderBase and is shared by the static helpers.
		/// </summary>
		private static readonly ILog Log = LogManager.GetLogger(System.Reflection.MethodBase.GetCurrentMethod().DeclaringType);
	}
}
