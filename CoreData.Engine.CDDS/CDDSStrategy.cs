using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading.Tasks;
using CoreData.Common;

namespace CoreData.Engine.CDDS
{
	/// <summary>
	/// Carries out the CDDS methods on the mounted drive. The path is the message's first parameter
	/// other than versionUrl; the processor has already put the drive in front of it.
	/// </summary>
	public sealed class CDDSStrategy : ICDDSStrategy
	{
		private const string VersionUrlParameter = "versionUrl";
		private const string CompareDocuments = "Compare Documents";

		private static readonly log4net.ILog Log = log4net.LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

		private readonly ICDDSExecutor _executor;
		private readonly IWordProcessor _wordProcessor;

		public CDDSStrategy(ICDDSExecutor executor, IWordProcessor wordProcessor)
		{
			_executor = executor;
			_wordProcessor = wordProcessor;
		}

		public Task OpenDocument(CDDSMessage message)
		{
			var path = GetPath(message);
			var node = _executor.PrefetchNode(path);
			if (node == null)
				throw new FileNotFoundException("File not found: " + path, path);

			_executor.PrefetchParentNode(node);
			return _executor.ProcessStart(Constants.Messages.OpenFile, path);
		}

		public Task OpenFolder(CDDSMessage message)
		{
			var path = GetPath(message);
			_executor.InvalidateCache(path);
			_executor.PrefetchParentNode(_executor.PrefetchNode(path));

			// The closest folder that exists is opened: for a file, the folder holding it.
			var folder = path;
			while (!_executor.IsFolderExists(folder))
			{
				var parent = Path.GetDirectoryName(folder);
				if (string.IsNullOrEmpty(parent))
					break;
				folder = parent;
			}

			return _executor.ProcessStart(Constants.Messages.OpenFolder, folder);
		}

		/// <summary>
		/// Downloads the version at versionUrl and has Word compare it with the document on the drive;
		/// the comparison is saved beside the version file and then opened.
		/// </summary>
		public Task DownloadAndCompare(CDDSMessage message)
		{
			var path = GetPath(message);
			var url = _executor.PrepareUrl(GetParameter(message, VersionUrlParameter));
			if (_executor.PrefetchNode(path) == null)
				throw new FileNotFoundException("File not found: " + path, path);

			var name = Path.GetFileNameWithoutExtension(path);
			var extension = Path.GetExtension(path);
			var versionFile = Path.Combine(Path.GetTempPath(), name + " (version)" + extension);
			var comparison = Path.Combine(Path.GetTempPath(), name + " (comparison)" + extension);

			return _executor.ProcessStart(CompareDocuments, comparison, () =>
			{
				if (!_executor.DownloadFile(url, new FileStream(versionFile, FileMode.Create, FileAccess.Write)))
					throw new CDDSException("Unable to download version file: " + url);

				Log.Debug("DownloadAndCompare: " + versionFile + " with " + path);
				_wordProcessor.Compare(versionFile, path, comparison);
			});
		}

		private static string GetPath(CDDSMessage message)
		{
			var parameter = message.Parameters?.FirstOrDefault(p => p.Name != VersionUrlParameter);
			if (string.IsNullOrEmpty(parameter?.Value))
				throw new ArgumentException("No path given to " + message.Method);
			return parameter.Value;
		}

		private static string GetParameter(CDDSMessage message, string name)
		{
			var value = message.Parameters?.FirstOrDefault(p => string.Equals(p.Name, name, StringComparison.OrdinalIgnoreCase))?.Value;
			if (string.IsNullOrEmpty(value))
				throw new ArgumentException("No " + name + " given to " + message.Method);
			return value;
		}
	}
}
