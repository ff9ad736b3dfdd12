/*
 * Turns a CDDS JSON command into a call on the strategy. Process(string) deserialises the message,
 * rewrites rooted parameter values onto the engine base path and dispatches it.
 * Process(CDDSMessage) dispatches an already parsed message. Dispatch looks the MethodAction up in
 * ProcessMap and starts the matching strategy handler. Any failure on the way comes back as a
 * CDDSException that carries the message, when one exists.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using Newtonsoft.Json;

namespace CoreData.Engine.CDDS
{
	public sealed class CoreDataRequestProcessor : ICoreDataRequestProcessor
	{
		private readonly CoreData.Desktop.Engine.ICDDEngine _engine;
		private readonly ICDDSStrategy _cddsStrategy;
		
		public CoreDataRequestProcessor
			(
			CoreData.Desktop.Engine.ICDDEngine engine,
			ICDDSStrategy cddsStrategy
			)
		{
			_engine = engine;
			_cddsStrategy = cddsStrategy;
		}

		private static readonly log4net.ILog Log = log4net.LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

		/// <summary>
		/// Filled on first read of ProcessMap. Only OpenDocument, OpenFolder and DownloadAndCompare
		/// have handlers.
		/// </summary>
		private Dictionary<MethodAction, Func<CDDSMessage, System.Threading.Tasks.Task>> _processMap;

		public Dictionary<MethodAction, Func<CDDSMessage, System.Threading.Tasks.Task>> ProcessMap
		{
			get
			{
				if (null == _processMap)
				{
					_processMap = new Dictionary<MethodAction, Func<CDDSMessage, System.Threading.Tasks.Task>>
					{
						{ MethodAction.OpenDocument, _cddsStrategy.OpenDocument },
						{ MethodAction.OpenFolder, _cddsStrategy.OpenFolder },
						{ MethodAction.DownloadAndCompare, _cddsStrategy.DownloadAndCompare }
					};
				}
				return _processMap;
			}
		}

		public CDDSMessage Process(string json)
		{
			CDDSMessage cddsMessage = null;
			// The message is read through a delegate so the exception gets whatever was
			// deserialised at the moment of failure. If parsing itself failed, that is null.
			SafeProcess(() => cddsMessage, () =>
			{
				if (null == json)
					throw new ArgumentNullException("json");
				Log.Debug("Process Begin");
				cddsMessage = JsonConvert.DeserializeObject<CDDSMessage>(json);
				// A value such as "/Docs/a.txt" becomes EngineBasePath + "/Docs/a.txt". The
				// "versionUrl" parameter is left unchanged, as are values that do not start with a
				// slash. A parameter with a null value makes StartsWith throw, and that comes back
				// as CDDSException.
				cddsMessage.Parameters?.ForEach(args =>
				{
					//Drive letter addition to support windows path
					if (args.Value.StartsWith("/") && args.Name != "versionUrl") //VersionUrl is downloaded from backend
					{
						args.Value = _engine.EngineBasePath + args.Value;
					}
				});
				ProcessMessage(cddsMessage);
				Log.Debug("Process End");
			});
			return cddsMessage;
		}

		public void Process(CDDSMessage cddsMessage)
		{
			SafeProcess(() => cddsMessage, () =>
			{
				ProcessMessage(cddsMessage);
			});
		}

		private void SafeProcess(Func<CDDSMessage> cddsMessage, Action action)
		{
			try
			{
				action();
			}
			catch (Exception ex)
			{
				// The original exception stays as the inner exception, so filters that look at the
				// base exception still see it.
				throw new CDDSException(ex.Message, ex) { CDDSMessage = cddsMessage() };
			}
		}

		private void ProcessMessage(CDDSMessage cddsMessage)
		{
			if (null == cddsMessage)
				throw new ArgumentNullException("cddsMessage");

			var parameters = string.Empty;
			if ((cddsMessage.Parameters != null) && (cddsMessage.Parameters.Count > 0))
			{
				parameters = string.Join(";", cddsMessage.Parameters.Select(p => p.Value));
			}

			Log.Debug("CDDS Message Begin: " + cddsMessage.Method + ", " + parameters);
			// UnknownMethod, and any action without a handler, falls through to
			// NotSupportedException, which SafeProcess then wraps.
			if (ProcessMap.ContainsKey(cddsMessage.MethodAction))
			{
				// Not waited for: the caller runs on the UI thread, which the handler's own work may need.
				ProcessMap[cddsMessage.MethodAction](cddsMessage).ContinueWith(task =>
				{
					// A failing handler is only logged. By then Process has already returned, and
					// the caller never sees the error.
					Log.Error("CDDS Message failed: " + cddsMessage.Method, task.Exception);
				}, System.Threading.Tasks.TaskContinuationOptions.OnlyOnFaulted);
			}
			else
			{
				var message = "Unknown method: " + cddsMessage.Method;
				Log.Error(message);
				throw new NotSupportedException(message);
			}
		}
	}
}
