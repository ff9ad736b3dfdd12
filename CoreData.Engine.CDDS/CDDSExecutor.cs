/*
 * Bridges CDDS commands to the virtual file system, the local disk, the shell and the backend.
 * Paths arrive as full Windows-style names and are turned into rooted virtual paths before the
 * node cache is touched. PrefetchNode and PrefetchParentNode load nodes so the cache holds them
 * before a file or folder is opened, while InvalidateCache drops a parent subtree so later lookups
 * go back to the file system. ProcessStart launches work in the background and reports failures as
 * balloons, and PrepareUrl and DownloadFile resolve and fetch backend resources over the current
 * connection.
 */
using System;
using CoreData.Common.Utils;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using CoreData.Common;
using CoreData.Common.Reporters;
using CoreData.Rest;
using CoreData.Rest.Backend;
using CoreData.Rest.Contracts.Nodes;
using HttpMethod = CoreData.Rest.HttpMethod;

namespace CoreData.Engine.CDDS
{
	using System.Windows.Forms;
	using Desktop.Engine.Filesystem;
	using Desktop.Engine.Node.Cache;

	public sealed class CDDSExecutor : ICDDSExecutor
	{
		private readonly ICoreFS _coreFS;
		private readonly INodeCache _nodeCache;
		private readonly IWebClient _client;
		private readonly IBackendVerifier _backendVerifier;
		private readonly IFileSystem _fileSystem;
		/// <summary>
		/// Resolved only on first use of BubbleProvider, so the balloon service is not built until
		/// a launch actually fails.
		/// </summary>
		private readonly Lazy<IBubbleProvider> _bubbleProvider;

		private static readonly log4net.ILog Log = log4net.LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

		public CDDSExecutor
			(
			ICoreFS coreFS,
			INodeCache nodeCache,
			IWebClient client,
			IBackendVerifier backendVerifier,
			IFileSystem fileSystem,
			Lazy<IBubbleProvider> bubbleProvider
			)
		{
			_coreFS = coreFS;
			_nodeCache = nodeCache;
			_client = client;
			_backendVerifier = backendVerifier;
			_fileSystem = fileSystem;
			_bubbleProvider = bubbleProvider;
		}

		public IBubbleProvider BubbleProvider => _bubbleProvider.Value;

		/// <summary>
		/// Drops the first two characters whenever the path contains a colon anywhere, then forces
		/// exactly one leading slash; for example, "C:/Docs/a.txt" becomes "/Docs/a.txt".
		/// </summary>
		private static string StripDriveletter(string fullPath)
		{
			var pathWithoutDriveLetter = fullPath.Contains(":") ? fullPath.Substring(2) : fullPath;
			return "/" + pathWithoutDriveLetter.TrimStart('/');
		}

		public VirtualNode PrefetchNode(string fullFilename)
		{
			// Paths the file system cannot handle return null before any cache or network work
			// happens.
			if (!_fileSystem.CanSupport(fullFilename))
				return null;
			
			var filename = StripDriveletter(fullFilename);

            // make sure we check all the way down through the path up front so that we don't end up with a bunch of cache misses, and then a hit, then more misses
			var node = _coreFS.GetNode(filename, true, null);

            if (node == null)
			{
				// On a miss, the whole cached subtree under the parent is removed, so stale
				// children of a vanished entry are not served later.
				_nodeCache.RemoveNodesRecursively(filename.GetParentPath());
				Log.Debug("PrefetchNode: path not found: " + filename);
			}
			else
			{
				_nodeCache.UpdateDocumentCache(node);
			}

			return node;
		}

		/// <summary>
		/// Walks from the node's parent up through each ancestor, fetching every one and refreshing
		/// its cache entry, until GetParentPath yields null or empty. A null node does nothing.
		/// </summary>
		public void PrefetchParentNode(VirtualNode node)
		{
			if(node == null)
				return;

			var parent = node.Path.GetParentPath();

			while (!string.IsNullOrEmpty(parent))
			{
				VirtualNode parentNode = _coreFS.GetNode(parent, true, true);

				_nodeCache.UpdateDocumentCache(parentNode);

				parent = parent.GetParentPath();
			}

			// This is logged once after the walk, whatever the walk fetched.
			Log.Debug("PrefetchParentNode: path found: " + node.Path.GetParentPath());
		}

		public bool IsFileExists(string fullFilename)
		{
			return File.Exists(fullFilename);
		}

		public bool IsFolderExists(string fullFilename)
		{
			return Directory.Exists(fullFilename);
		}

		public Task ProcessStart(string actionName, string fullFilename, Action preAction = null, string arguments = null, ProcessWindowStyle style = ProcessWindowStyle.Normal)
		{
			// Runs on the thread pool. The returned task does not fault from failures in preAction
			// or the launch, because those are caught, logged and shown as a ten-second error
			// balloon.
			return Task.Run(() =>
			{
				try
				{
					preAction?.Invoke();
					// Shell execution with the "open" verb hands the file or folder to its
					// associated program instead of running it as an executable.
					System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo
					{
						FileName = fullFilename,
						Arguments = arguments ?? string.Empty, // null or empty
						UseShellExecute = true,
						WindowStyle = style,
						Verb = "open"
					});

					Log.DebugFormat("{0} process started: {1}", actionName, fullFilename);
				}
				catch (Exception ex)
				{
					Log.Error( actionName + " failed. Folder: " + fullFilename, ex);
					var bubble = new Balloon(actionName, "Failed to " + actionName + ": " + fullFilename, ToolTipIcon.Error, null, 10000);
					BubbleProvider.ShowBalloonTip(bubble);
				}
			});
		}

		public void InvalidateCache(string fullFilename)
		{
			// Begin by stripping the drive letter from the full file name
			var filename = StripDriveletter(fullFilename);

			// Invalidate the parent's cache since an OpenFolder will find the closest parent anyway. It lets us get
			// rid of the node that might be stale. The parent node will be prefetched for the OpenFolder method
			var parentPath = filename.GetParentPath();

			_nodeCache.RemoveNodesRecursively(parentPath);
		}

		/// <summary>
		/// Any URL not starting with "http" is treated as relative: its leading slashes are trimmed
		/// and the rest is appended to the backend base URI, so a base ending in a slash plus
		/// "/files/v.txt" gives that base followed by "files/v.txt".
		/// </summary>
		public string PrepareUrl(string url)
		{
			// Make a relative path relative to the backend endpoint
			string realUrl = url;
			if (!url.StartsWith("http"))
				realUrl = _backendVerifier.Connection.Backend.BaseUri + url.TrimStart('/');

			return realUrl;
		}

		/// <summary>
		/// Blocks on the asynchronous request and on the copy, so their failures arrive wrapped in
		/// AggregateException. The method returns false for a missing response or stream, and for
		/// web errors, and true once the body has been copied. The caller's stream is always closed
		/// on return.
		/// </summary>
		public bool DownloadFile(string url, FileStream file)
		{
			try
			{
				using (HttpWebResponse response = _client.HttpRequestAsync(HttpMethod.GET, url, _backendVerifier.Connection.Context, r => { r.AllowAutoRedirect = true; }, CancellationToken.None, null, null, null).Result)
				{
					var stream = response?.GetResponseStream();
					if (null == stream)
					{
						Log.Error("Unable to download version file");
						return false;
					}
					stream.CopyToAsync(file).Wait();
				}
			}
			catch (AggregateException ae)
			{
				// An aggregate whose inner error is not a WebException still returns false, but
				// nothing is logged for it.
				if (ae.InnerException is WebException)
					Log.Error("Unable to download version file", ae.InnerException);
				return false;
			}
			catch (WebException wex)
			{
				Log.Error("Unable to download version file", wex);
				return false;
			}
			finally
			{
				file.Close(); // NOTE: must close so we can write
			}

			return true;
		}
	}
}
