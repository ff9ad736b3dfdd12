/*
 * Runs a localhost HTTP endpoint on the configured port that browsers call to trigger CDDS
 * actions. StartInternal starts the shared listener and leaves a background loop that takes one
 * connection at a time and runs ProcessRequest on it. Each request is screened in turn: it must be
 * local, OPTIONS preflights are answered directly, the path and parameters must parse, and the
 * derived class must accept it in IsRequestCanBeProcessed. Only then does the subscriber get it.
 * The listener is created lazily and guarded by _listenerLocker, because start, stop, the loop and
 * Dispose all touch it. Stopping the listener makes the pending wait fail, which ends the loop.
 */
using System;
using System.Collections.Specialized;
using System.Drawing;
using CoreData.Common;
using CoreData.Common.Reporters;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Net;
using System.Threading.Tasks;
using System.Threading;
using System.Web;
using System.Windows.Forms;
using CoreData.Common.Services;
using CoreData.Desktop.Engine;
using CoreData.Engine.CDDS;
using CoreData.Common.Config;

namespace CoreData.Engine.CDDS
{
	public abstract class CDDSServiceBase<TCDDSSubscriber> : BaseService, ICDDSService
		where TCDDSSubscriber : ICDDSSubscriber
	{
		#region Win32API constants
		/// <summary>
		/// A listener stopped while a GetContextAsync is pending throws HttpListenerException with
		/// this code. The loop treats that as a normal shutdown and shows no balloon.
		/// </summary>
		public const int ERROR_OPERATION_ABORTED = 995;
		#endregion

		private readonly IAppActivityToken _appActivityToken;
		/// <summary>
		/// Serialises creating, starting, stopping, nulling and closing _cddsListener across the
		/// service thread, the request loop and Dispose.
		/// </summary>
		private object _listenerLocker = new object();

		private HttpListener _cddsListener;
		private bool _disposed;

		protected IConfiguration Configuration { get; }

		protected TCDDSSubscriber Subscriber { get; }

		protected IBubbleProvider BubbleProvider { get; }

		protected CDDSServiceBase(IAppActivityToken appActivityToken, IConfiguration configuration, TCDDSSubscriber subscriber, IBubbleProvider bubbleProvider) : base("CDDS")
		{
			_appActivityToken = appActivityToken;
			Configuration = configuration;
			Subscriber = subscriber;
			BubbleProvider = bubbleProvider;
		}

		/// <summary>
		/// A derived class that returns true gets valid requests passed to the subscriber even when
		/// they carry no Json.
		/// </summary>
		protected virtual bool IsStandAlone => false;

		public string CDDSUrl => string.Format("http://localhost:{0}/", Configuration.ListenerPort);
		
		protected override async Task<bool> StartInternal()
		{
			// In a terminal service environment the service stops itself and reports that it did
			// not start.
			if (Configuration.IsTerminalServiceEnvironment)
			{
				Log.Info("CDDSServiceBase<TCDDSSubscriber>::StartInternal(): CDDS Server is switched to Client mode");
				var stopResult = await Stop().ConfigureAwait(false);
				Log.Debug($"CDDSServiceBase<TCDDSSubscriber>::StartInternal(): CDDS Server {(stopResult == true ? "stops successfully" : "doesn't stop successfully")}");
				return false;
			}

			Log.Info("CDDSServiceBase<TCDDSSubscriber>::StartInternal(): CDDS Server starts listener");
			lock (_listenerLocker)
			{
				// The getter creates the listener on first use, so Start always has an instance to
				// work on.
				CddsListener.Start();
			}
			
			Log.Info("CDDSServiceBase<TCDDSSubscriber>::StartInternal(): HttpListener starts successfully");

			// The loop is not awaited. If it faults, the continuation only logs the error and
			// nothing restarts it.
			Task.Run(async () => await ProcessRequestExecutioning().ConfigureAwait(false)).ContinueWith(task =>
			{
				Log.Error($"CDDSServiceBase<TCDDSSubscriber>::ProcessRequestExecutioning() generates unhandled exception", task.Exception);
			}, TaskContinuationOptions.OnlyOnFaulted);
			
			Log.Info(string.Format("CDDSServiceBase<TCDDSSubscriber>::StartInternal(): Service {0} started", ServiceName));
			return true;
		}
		
		private async Task ProcessRequestExecutioning()
		{
			bool stopRequested = false;
			
			while (IsStopRequested == false && stopRequested == false && CddsListener != null)
			{
				try
				{
					// The next context is awaited only after ProcessRequest returns, so requests
					// are handled one after another.
					HttpListenerContext context = await CddsListener.GetContextAsync().ConfigureAwait(false);
					ProcessRequest(context);
				}
				catch (ObjectDisposedException ex)
				{
					Log.Error($"An exception is generated. HttpListener was disposed, process exiting. Reason: {ex.Message}", ex);
					stopRequested = true; // exit the loop
				}
				catch (HttpListenerException ex)
				{
					// Thrown when being stopped during pending GetContext() (ThreadAbortException)
					if (ex.ErrorCode != ERROR_OPERATION_ABORTED)
					{
						// Other listener errors get a log entry and a balloon, but they still end
						// the loop.
						await ProcessExceptionHandling(false, true, Log.Error, ex, ex.Message);
					}
						
					// expected error while stopping the CDDS service
					// exit the loop
					stopRequested = true;
				}
				catch (Exception ex)
				{
					Log.Debug("CDDSServiceBase<TCDDSSubscriber>::ProcessRequestExecutioning() generates exception");
					// Any other exception, including one rethrown from ProcessRequest, is logged
					// and shown while the loop keeps serving.
					await ProcessExceptionHandling(false, true, Log.Error, ex, ex.Message);
				}
			}
			
			Log.Debug($"CDDSServiceBase<TCDDSSubscriber>::ProcessRequestExecutioning() terminates");
		}

		/// <summary>
		/// Every caller in this class passes stopService false, so this path only logs and shows a
		/// balloon.
		/// </summary>
		private async Task ProcessExceptionHandling(bool stopService, bool showBallon, Action<string, Exception> log, Exception ex, string message)
		{
			log($"CDDSServiceBase<TCDDSSubscriber>: {message}", ex);

			if (showBallon)
			{
				var bubble = new Balloon(ServiceName, message, ToolTipIcon.Error, null, 10000);
				BubbleProvider.ShowBalloonTip(bubble);
			}

			if (stopService)
				await Stop().ConfigureAwait(false);
		}
		
		protected override async Task<bool> StopInternal()
		{
			Log.Info($"CDDSServiceBase<TCDDSSubscriber>::StopInternal(): Service [{ServiceName}] is stopping");
			
			// The base stop runs first, and its result is what this method returns, whatever
			// happens to the listener.
			bool result = await base.StopInternal().ConfigureAwait(false);
			
			try
			{
				if (IsListening)
				{
					Log.Debug($"CDDSServiceBase<TCDDSSubscriber>::StopInternal(): Service [{ServiceName}] is going to stop HttpListener");
					lock (_listenerLocker)
					{
						// Stopping the listener ends the pending GetContextAsync in the loop with
						// an exception, which is how the loop ends.
						CddsListener.Stop();
					}
					
					Log.Info($"CDDSServiceBase<TCDDSSubscriber>::StopInternal(): Service [{ServiceName}] stopped");
				}
				else
				{
					Log.Info($"CDDSServiceBase<TCDDSSubscriber>::StopInternal(): Service [{ServiceName}] has been already stopped");
				}
			}
			catch (ObjectDisposedException e)
			{
				Log.Error($"CDDSServiceBase<TCDDSSubscriber>::StopInternal(): An exception is generated. Reason: {e.Message}", e);
				lock (_listenerLocker)
				{
					// Dropping a disposed listener lets the next access to CddsListener build a
					// fresh one.
					_cddsListener = null;
				}
				return result;
			}
			
			return result;
		}

		#region Handling Request

		/// <summary>
		/// Any path that ends in "/process", whatever its case, is accepted, so both
		/// "/CDDS/Process" and "/x/process" pass. The url, user and json values come from the
		/// query, and any other path returns null.
		/// </summary>
		public CDDSRequest ParseRequest(Uri url)
		{
			// http://localhost:<port>/CDDS/Process?url=<backend url>&user=<user name>
			// no need to unescaped as NameValueCollection will unescaped already

			var absolutePath = url.AbsolutePath;
			var parameters = HttpUtility.ParseQueryString(url.Query);

			// Check for path
			if (!absolutePath.EndsWith("/process", StringComparison.CurrentCultureIgnoreCase))
				return null;

			// Parse request
			return new CDDSRequest(parameters);
		}

		protected void SendResponse(HttpListenerContext context, HttpStatusCode statusCode)
		{
			HttpListenerResponse response = context.Response;
			// The wildcard CORS header is set on every response so that browser pages on any
			// origin can read the result.
			response.Headers["Access-Control-Allow-Origin"] = "*";
			response.StatusCode = (int)statusCode;
			response.StatusDescription = HttpWorkerRequest.GetStatusDescription((int)statusCode);
			// Only a 200 response carries a body, a one-pixel PNG. All other codes go out with an
			// empty body.
			if(statusCode == HttpStatusCode.OK)
			{
				response.ContentType = "image/png";
				// return an image for the response
				using (Image image = new Bitmap(1, 1))
				{
					using (MemoryStream stream = new MemoryStream())
					{
						image.Save(stream, ImageFormat.Png);
						stream.WriteTo(response.OutputStream);
					}
				}
			}
			
			// Closing sends the response and ends the exchange, so nothing may write to this
			// context afterwards.
			response.Close();
		}

		private void ProcessRequest(HttpListenerContext context)
		{
			// Contexts that arrive after the listener stopped are left unanswered.
			if (!IsListening)
			{
				return;
			}

			// Only process connections originating on the local computer
			if (!context.Request.IsLocal)
			{
				string message = string.Format("There is external request from [{0}] to [{1}]", context.Request.RemoteEndPoint, context.Request.LocalEndPoint);
				Log.Error($"CDDSServiceBase<TCDDSSubscriber>: {message}");
				var bubble = new Balloon(ServiceName, message, ToolTipIcon.Error, null, 10000);
				BubbleProvider.ShowBalloonTip(bubble);

				// Requests from other machines get 400 and an error balloon before anything is
				// parsed.
				SendResponse(context, HttpStatusCode.BadRequest);
				return;
			}

			// check if it's the initial pre-flight Cross-origin resource sharing request (OPTIONS method)
			bool isOptions = context.Request.HttpMethod.ToLowerInvariant() == "options";

			// Parse request
			CDDSRequest request = null;
			if (!isOptions)
			{
				request = ParseRequest(context.Request.Url);
				if (request == null || request.IsValid == false)
				{
					// A request that is null because of a wrong path shows an empty DisplayInfo
					// here. Missing host or user, or a wrong path, produce 401 and a warning
					// balloon.
					string message = "Invalid CDDS request: " + request?.DisplayInfo;
					Log.Warn($"CDDSServiceBase<TCDDSSubscriber>: {message}");
					var bubble = new Balloon(ServiceName, message, ToolTipIcon.Warning, null, 10000);
					BubbleProvider.ShowBalloonTip(bubble);
					SendResponse(context, HttpStatusCode.Unauthorized);
					return;
				}
				Log.Debug($"CDDSServiceBase<TCDDSSubscriber>::ProcessRequest(): {request.DisplayInfo} SessionId:{System.Diagnostics.Process.GetCurrentProcess().SessionId}");
			}

			// Diagonostics
			string headers = string.Empty;
			context.Request.Headers.AllKeys.ToList().ForEach(p => { headers += "  " + p + " : " + (context.Request.Headers[p] ?? "null") + "  "; });
			Log.Debug($"CDDSServiceBase<TCDDSSubscriber>::ProcessRequest(): Method: {context.Request.HttpMethod}, headers: '{headers}' SessionId:{System.Diagnostics.Process.GetCurrentProcess().SessionId}");
			
			// Who are we?
			if ((null == request && isOptions) || IsRequestCanBeProcessed(request))
			{
				if (isOptions)
				{
					SendResponse(context, HttpStatusCode.NoContent);
					return;
				}

				HttpStatusCode statusCode = HttpStatusCode.OK;
                // Handle the request
                if (!string.IsNullOrEmpty(request.Json) || IsStandAlone)
				{
					try
					{
						Log.Debug($"CDDSServiceBase<TCDDSSubscriber>::Process: {request.Json}");
						statusCode = request.Process(Subscriber);
					}
					catch (Exception e) when (e.GetBaseException() is FileNotFoundException ex)
					{
						Log.Error($"CDDSServiceBase<TCDDSSubscriber>: Request processing fails. Reason: {ex.Message}", ex);
						var bubble = new Balloon(ServiceName, ex.Message, ToolTipIcon.Error, null, 10000);
						BubbleProvider.ShowBalloonTip(bubble);
						SendResponse(context, HttpStatusCode.NotFound);
						return;
					}
					catch (Exception)
					{
						// The loop logs it; the client still gets its answer.
						SendResponse(context, HttpStatusCode.InternalServerError);
						// The exception is rethrown after the 500 response so the loop's general
						// handler logs it and shows a balloon.
						throw;
					}
				}

				SendResponse(context, statusCode);
			}
			else
			{
				// A request that the derived class rejects gets 401 and a warning naming the host
				// and user it asked for.
				string message = "CDD is configured to use another host or user from the ones specified in request: " + request.DisplayInfo;
				Log.Warn($"CDDSServiceBase<TCDDSSubscriber>: {message}");
				var bubble = new Balloon(ServiceName, message, ToolTipIcon.Warning, null, 10000);
				BubbleProvider.ShowBalloonTip(bubble);
				SendResponse(context, HttpStatusCode.Unauthorized);
			}
		}

		protected abstract bool IsRequestCanBeProcessed(CDDSRequest request);

		#endregion

		protected HttpListener CddsListener
		{
			get
			{
				lock (_listenerLocker)
				{
					// A listener is rebuilt here after Dispose or a disposed-object failure has
					// set the field to null.
					if (_cddsListener == null)
					{
						_cddsListener = new HttpListener();
						_cddsListener.Prefixes.Add(CDDSUrl);
						_cddsListener.AuthenticationSchemes = AuthenticationSchemes.Anonymous;
					}
					return _cddsListener;
				}
			}
		}

		protected bool IsListening
		{
			get
			{
				lock (_listenerLocker)
				{
					// Reads the field directly rather than through CddsListener, so asking does
					// not create a listener.
					return _cddsListener != null && _cddsListener.IsListening;
				}
			}
		}

		protected override void Dispose(bool disposing)
		{
			Log.Debug($"CDDSServiceBase<TCDDSSubscriber>::Dispose({disposing}) runs");
			// Repeated calls return here, so the listener is closed and the base disposal runs
			// only once.
			if (_disposed)
				return;

			if (disposing)
			{
				lock (_listenerLocker)
				{
					_cddsListener?.Close();
					_cddsListener = null;
				}
			}

			// Indicate that the instance has been disposed.
			_disposed = true;

			base.Dispose(disposing);
		}
	}
}
