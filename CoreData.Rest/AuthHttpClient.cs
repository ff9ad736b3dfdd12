/*
 * Sends HTTP requests and file uploads to a backend through HttpWebRequest, and every public call
 * goes through TryExecuteAsync. Each call wraps its URL, method and WebContext in an
 * HttpRequestContext and passes a lambda that builds a fresh request with CreateRequest, which
 * copies cookies and headers from the WebContext and adds user agent, trace and authentication
 * settings. TryExecuteAsync logs the call with secrets masked and reports success or failure to
 * the activity sensor. On a 401 it lets UnauthorizedExceptionOccurs handlers re-authenticate and
 * then replays the call once with the new WebContext. The timeout and the stopwatch are static, so
 * all instances share them.
 */
using CoreData.Common.Authentication;
using CoreData.Common.Aspects;
using CoreData.Common.Config;
using CoreData.Common.Extensions;
using CoreData.Common.SystemInformation;
using CoreData.Rest.Backend;
using CoreData.Rest.Services.Authentication;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Net;
using System.Text;
using log4net;
using System.Threading;
using System.Threading.Tasks;
using System.IO;
using System.Collections.Specialized;
using Krystalware.UploadHelper;
using System.Diagnostics;
using CoreData.Common;
using CoreData.Rest.Exceptions;
using AuthenticationType = CoreData.Common.Authentication.AuthenticationType;

namespace CoreData.Rest
{
    public class AuthHttpClient : IWebClient
    {
        private static readonly ILog Log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);
        /// <summary>
        /// Started once in the static constructor and never stopped, so its ElapsedMilliseconds
        /// works as a shared clock; each duration is the difference of two readings.
        /// </summary>
        private static readonly Stopwatch Watch;

        private readonly IConfiguration _configuration;
        private readonly IClientActivitySensor _clientActivitySensor;
        /// <summary>
        /// Built on first access to Client; the default Lazy mode runs the factory once even with
        /// concurrent callers, so OnInitializeContext fires at most once per instance.
        /// </summary>
        private readonly Lazy<WebClientContext> _client;
        /// <summary>
        /// Static, so SetTimeout on any instance changes the limit for every instance;
        /// CreateRequest copies it into each request's Timeout, and the call sites also wrap the
        /// awaited task with it.
        /// </summary>
        private static TimeSpan Timeout = TimeSpan.FromSeconds(60);
        /// <summary>
        /// Shared by SaveUploadedInfoAsync, which posts form fields only.
        /// </summary>
        private static readonly UploadFile[] EmptyUploadFiles = new UploadFile[0];

        static AuthHttpClient()
        {
            Watch = new Stopwatch();
            Watch.Start();
        }

        /// <summary>
        /// Raised inside the Lazy factory just before the context is built, so only handlers
        /// subscribed before the first use of Client, RemoteUserName or a request ever see it.
        /// </summary>
        public event Action OnInitializeContext;
        /// <summary>
        /// Makes UnauthorizedExceptionOccurs handlers run one at a time when several calls get a
        /// 401 at once.
        /// </summary>
        private readonly object _unauthorizedExceptionLock = new object();

        public AuthHttpClient(IConfiguration configuration, IMainAssemblyInfo mainAssemblyInfo, ISystemInformation systemInformation, IClientActivitySensor clientActivitySensor)
        {
            _configuration = configuration;
            _clientActivitySensor = clientActivitySensor;
            _client = new Lazy<WebClientContext>(() => PrepareWebClientContext(mainAssemblyInfo, systemInformation));
        }

        private WebClientContext PrepareWebClientContext(IMainAssemblyInfo mainAssemblyInfo,
            ISystemInformation systemInformation)
        {
            // Copying the delegate to a local before the null check keeps an unsubscribe on
            // another thread from racing the invocation.
            var handler = OnInitializeContext;
            handler?.Invoke();

            return new WebClientContext(systemInformation.GetAssemblyTitle(mainAssemblyInfo.Assembly),
                systemInformation.GetUserAgent(mainAssemblyInfo.Assembly, mainAssemblyInfo.ExternalUserAgent));
        }

        public WebClientContext Client => _client.Value;
        /// <summary>
        /// Must be set before the first request: CreateRequest and IsAuthenticated read its
        /// Protocol, and Basic authentication reads Username and Password.
        /// </summary>
        public AuthenticationContext Authentication { get; set; }
        /// <summary>
        /// Reads and writes go to the lazily built context, so touching this property also triggers
        /// OnInitializeContext.
        /// </summary>
        public string RemoteUserName { get => Client.RemoteUserName; set => Client.RemoteUserName = value; }

        /// <summary>
        /// The value is in milliseconds; 30000 gives a 30-second limit.
        /// </summary>
        public void SetTimeout(int msTimeout)
        {
            Timeout = TimeSpan.FromMilliseconds(msTimeout);
        }

        /// <summary>
        /// Raised under _unauthorizedExceptionLock when a call that allows replay gets a 401;
        /// handlers report the outcome through the args' Status and, on success, the WebContext to
        /// use for the replay.
        /// </summary>
        public event EventHandler<UnauthorizedExceptionEventArgs> UnauthorizedExceptionOccurs;

        /// <summary>
        /// Synchronous upload that passes false for replay, so a 401 is logged and rethrown without
        /// raising UnauthorizedExceptionOccurs. ContentLength comes from data.Length, and the body
        /// is copied from the stream's current position.
        /// </summary>
        public HttpWebResponse Post(string uri, WebContext context, Action<HttpWebRequest> prepareRequest, Stream data)
        {
            // Allocated outside the lambda so one 64 KB buffer serves every write of the copy
            // loop.
            var buffer = new byte[65536];

            return InternalSendEx(HttpMethod.POST, uri, context,
                req =>
                {
                    prepareRequest?.Invoke((HttpWebRequest)req);
                    req.ContentLength = data.Length;

                    using (var stream = req.GetRequestStream())
                    {
                        int len;
                        while ((len = data.Read(buffer, 0, 65536)) != 0)
                        {
                            stream.Write(buffer, 0, len);
                        }
                    }
                }, false);
        }

        /// <summary>
        /// Runs HttpRequestAsyncInternal under the static Timeout; with
        /// reprocessUnauthorizedException left true, a 401 can lead to one replay with the
        /// WebContext supplied by an UnauthorizedExceptionOccurs handler.
        /// </summary>
        public async Task<HttpWebResponse> HttpRequestAsync(HttpMethod method, string uri, WebContext context, Action<HttpWebRequest> prepareRequest, CancellationToken ct, Stream data, string contentType, IProgress<int> progress, bool reprocessUnauthorizedException = true)
        {
            var requestContext = new HttpRequestContext(method, uri, context);
            return
                await
                    TryExecuteAsync(reprocessUnauthorizedException, requestContext, async (rc) =>
                    {
                        return await HttpRequestAsyncInternal(rc.Method, rc.Url, rc.WebContext, prepareRequest, ct, data, contentType, progress).Timeout(Timeout).ConfigureAwait(false);
                    }).ConfigureAwait(false);
        }

        [PerformanceAspect(ApplyToStateMachine = false)]
        private async Task<HttpWebResponse> HttpRequestAsyncInternal(HttpMethod method, string uri, WebContext context, Action<HttpWebRequest> prepareRequest, CancellationToken ct, Stream data, string contentType, IProgress<int> progress)
        {
            // Built inside the replayed lambda, so a replay gets a new request carrying the
            // WebContext that TryExecuteAsync swapped in.
            var request = CreateRequest(method, uri, context);
            prepareRequest?.Invoke(request);

            if (data != null)
            {
                request.ContentLength = data.Length;
                // A retry after a 401 sends the whole body again.
                data.Position = 0;
                if (contentType != null)
                {
                    request.ContentType = contentType;
                }

                using (var reqStream = await request.GetRequestStreamAsync().ConfigureAwait(false))
                {
                    // Copies in 4096-byte chunks, passing ct and progress on to the CopyToAsync
                    // overload used here.
                    await data.CopyToAsync(reqStream, 4096, ct, progress).ConfigureAwait(false);
                }
            }

            var response = await request.GetResponseAsync().ConfigureAwait(false);

            // A non-HTTP response yields null; HttpWebRequest reports 4xx and 5xx statuses by
            // throwing a WebException, which TryExecuteAsync handles.
            return response as HttpWebResponse;
        }

        /// <summary>
        /// Synchronous counterpart of HttpRequestAsync; the body lambda runs again on each attempt,
        /// which is why it rewinds data and reuses one buffer.
        /// </summary>
        public HttpWebResponse HttpRequest(HttpMethod method, string uri, WebContext context, Stream data = null, string contentType = null, Action<HttpWebRequest> prepareRequest = null, bool reprocessUnauthorizedException = true)
        {
            var buffer = new byte[65536];
            return InternalSendEx(method, uri, context,
                req =>
                {
                    prepareRequest?.Invoke((HttpWebRequest)req);

                    if (data != null)
                    {
                        req.ContentLength = data.Length;
                        // A retry after a 401 sends the whole body again.
                        data.Position = 0;
                        if (contentType != null)
                        {
                            req.ContentType = contentType;
                        }

                        using (var stream = req.GetRequestStream())
                        {
                            int len;
                            while ((len = data.Read(buffer, 0, 65536)) != 0)
                            {
                                stream.Write(buffer, 0, len);
                            }
                        }
                    }
                }, reprocessUnauthorizedException);
        }

        [PerformanceAspect]
        private HttpWebResponse InternalSendEx(HttpMethod method, string uri, WebContext context, Action<WebRequest> prepareRequest, bool reprocessUnauthorizedException)
        {
            var requestContext = new HttpRequestContext(method, uri, context);
            // Blocks on Result, so the calling thread waits for the whole call including any
            // replay, and failures surface wrapped in an AggregateException.
            return
                TryExecuteAsync(reprocessUnauthorizedException, requestContext, async (reqContext) =>
                {
                    var req = CreateRequest(reqContext.Method, reqContext.Url, reqContext.WebContext);
                    prepareRequest?.Invoke(req);

                    Log.Debug($"InternalSendEx(): AllowAutoRedirect={req.AllowAutoRedirect}, Method={reqContext.Method}, Uri={req.RequestUri}");

                    var response = await req.GetResponseAsync().Timeout(Timeout).ConfigureAwait(false) as HttpWebResponse;

                    // Locks the WebContext, the same object CreateRequest locks while reading it,
                    // and merges the cookies the server set for this URL back into it so later
                    // requests send them.
                    lock (reqContext.WebContext)
                    {
                        reqContext.WebContext.Cookies.Add(req.CookieContainer.GetCookies(new Uri(reqContext.Url)));
                    }

                    Log.Debug($"InternalSendEx(): Response code={response?.StatusCode}, Uri={response?.ResponseUri}");

                    return response;

                }).Result;
        }

        /// <summary>
        /// Posts one UploadFile built from filename, the field name "file" and contentType, with no
        /// other form data; it returns true whenever no exception was thrown and blocks on Result
        /// like InternalSendEx.
        /// </summary>
        public bool UploadFile(string uri, string filename, string contentType, WebContext context)
        {
            var requestContext = new HttpRequestContext(HttpMethod.POST, uri, context);
            return TryExecuteAsync(true, requestContext, async (rc) =>
            {
                var req = CreateRequest(rc.Method, rc.Url, rc.WebContext);
                var files =
                    new[]
                    {
                        new UploadFile(filename, "file", contentType)
                    };
                var formData = new NameValueCollection();
                HttpWebResponse response = null;
                try
                {
                    response = await HttpUploadHelper.UploadAsync(req, files, formData, null, CancellationToken.None).ConfigureAwait(false);

                    Log.Debug($"UploadFile(): Response code={response?.StatusCode}, Uri={response?.ResponseUri}");
                }
                finally
                {
                    // The finally disposes the response and each file's Data even when the upload
                    // throws, since the caller only gets a bool back.
                    response?.Dispose();
                    foreach (var uploadFile in files.Select(p => p.Data))
                        uploadFile?.Dispose();
                }

                return true;

            }).Result;
        }

        /// <summary>
        /// Unlike UploadFile, the response is returned undisposed, so the caller owns it; the
        /// content's starting position is captured once, before any attempt, so a seekable stream
        /// is rewound to it on replay.
        /// </summary>
        [PerformanceAspect(ApplyToStateMachine = false)]
        public async Task<HttpWebResponse> UploadFileAsync(string uri, string parentRef, string docType, string title,
            string filename, Stream content, WebContext context, CancellationToken ct, IProgress<int> progress)
        {
            var requestContext = new HttpRequestContext(HttpMethod.POST, uri, context);
            var start = content.CanSeek ? content.Position : 0;
            return
                await
                    TryExecuteAsync(true, requestContext, async (rc) =>
                    {
                        // A retry after a 401 sends the content again from where it started.
                        if (content.CanSeek) content.Position = start;
                        var req = CreateRequest(rc.Method, rc.Url, rc.WebContext);
                        var files = new[] {
                                new UploadFile(content, "content", filename)
                        };
                        // Sends parent, filename and title as form fields next to the content
                        // part.
                        var formData = new NameValueCollection
                        {
                            ["parent"] = parentRef,
                            ["filename"] = filename,
                            ["title"] = title
                        };
                        return await HttpUploadHelper.UploadAsync(req, files, formData, progress, ct).ConfigureAwait(false);
                    }).ConfigureAwait(false);
        }

        /// <summary>
        /// Posts form fields only, using the shared empty file array, with replay after a 401
        /// enabled; the task from TryExecuteAsync is returned directly rather than awaited.
        /// </summary>
        public Task<HttpWebResponse> SaveUploadedInfoAsync(HttpMethod method, string uri, WebContext context, NameValueCollection formData, CancellationToken ct, IProgress<int> progress)
        {
            var requestContext = new HttpRequestContext(method, uri, context);
            return TryExecuteAsync(true, requestContext, (rc) =>
            {
                var req = CreateRequest(rc.Method, rc.Url, rc.WebContext);

                // get server call
                return HttpUploadHelper.UploadAsync(req, EmptyUploadFiles, formData, progress, ct);
            });
        }

        /// <param name="reprocessUnauthorizedException">True if http request should be replayed in the event of an unauthorized exception</param>
        private async Task<T> TryExecuteAsync<T>(bool reprocessUnauthorizedException, HttpRequestContext requestContext, Func<HttpRequestContext, Task<T>> call)
        {
            // Set before the try so the catch blocks have a start time even if logging throws; it
            // is read again just before the call so the reported time leaves the logging out.
            var before = Watch.ElapsedMilliseconds;

            try
            {
                var header = new List<string>();
                // Logs every header name but replaces Authorization and Cookie values with ***,
                // matched without regard to case; cookies below are logged by name and domain
                // only.
                foreach (var key in requestContext.WebContext.Headers.AllKeys)
                {
                    var headerValue = string.Equals(key, "Authorization", StringComparison.OrdinalIgnoreCase) ||
                                      string.Equals(key, "Cookie", StringComparison.OrdinalIgnoreCase)
                        ? "***"
                        : requestContext.WebContext.Headers[key];
                    header.Add(key + "=" + headerValue);
                }

                var cookie = new List<string>();
                foreach (Cookie item in requestContext.WebContext.Cookies)
                {
                    cookie.Add(item.Name + "=*** (" + item.Domain + ")");
                }

                Log.InfoFormat("HttpRequestContext: Url={0}, Headers={1}, Cookies={2}", requestContext.Url, requestContext.WebContext.Headers.Count, requestContext.WebContext.Cookies.Count);
                Log.Info("HttpRequestContext: Headers: '" + string.Join(" | ", header) + "',    Cookies: '" + string.Join(" | ", cookie) + "'");

                before = Watch.ElapsedMilliseconds;
                var result = await call(requestContext).ConfigureAwait(false);

                Backend.HttpLog.Info(
                    Backend.FormatResult(result) + " | Async " + Backend.FormatCallAttempt(requestContext) +
                    Backend.FormatElapsedTime(Watch.ElapsedMilliseconds - before) + " | " + requestContext.Method + " " +
                    requestContext.Url);

                // A result that is not an HttpWebResponse, such as UploadFile's bool, gives a null
                // code, which GetValueOrDefault turns into 0 before the Is2xx check.
                var responseCode = (result as HttpWebResponse)?.StatusCode;

                // Success is reported only when the status passes Is2xx and IsAuthenticated finds
                // a session, so a 2xx without one reports nothing to the sensor.
                if (responseCode.GetValueOrDefault().Is2xx() &&
                    IsAuthenticated((result as HttpWebResponse), requestContext.WebContext))
                {
                    _clientActivitySensor.RaiseSuccess();
                }

                return result;
            }
            catch (TimeoutException tex)
            {
                // A timeout is logged as (504) GatewayTimeout, counts as a sensor failure and is
                // rethrown.
                Backend.HttpLog.Error(Backend.FormatHttpStatus(HttpStatusCode.GatewayTimeout) + " | Async " + Backend.FormatCallAttempt(requestContext) + Backend.FormatElapsedTime(Watch.ElapsedMilliseconds - before) + " | " + requestContext.Method + " " + requestContext.Url + " " + Backend.FormatFailedMessage(tex));
                Log.Error("Call timed out", tex);
                _clientActivitySensor.RaiseFailure();
                throw;
            }
            catch (WebException webex)
            {
                // Response is null when the failure came before any reply, as on a connection
                // failure; the null checks below rely on that.
                var webResponse = (HttpWebResponse) webex.Response;
                Backend.HttpLog.Error(Backend.FormatHttpStatus(webResponse?.StatusCode, webex) + " | Async " + Backend.FormatCallAttempt(requestContext) + Backend.FormatElapsedTime(Watch.ElapsedMilliseconds - before) + " | " + requestContext.Method + " " + requestContext.Url + " " + Backend.FormatFailedMessage(webex));
                Log.Error($"Call async execution failed (web): {requestContext.Url}, Status={webex.Status}, Http Status={webResponse?.StatusCode}", webex);

                // Check if we can find an unauthorized http status and thus raise the exception + process the authentication
                if (reprocessUnauthorizedException && webex.Status == WebExceptionStatus.ProtocolError && webResponse != null && webResponse.StatusCode == HttpStatusCode.Unauthorized)
                {
                    var unauthorizedExceptionEventArgs = new UnauthorizedExceptionEventArgs(_configuration);
                    lock (_unauthorizedExceptionLock)
                    {
                        UnauthorizedExceptionOccurs?.Invoke(this, unauthorizedExceptionEventArgs);
                    }

                    if (unauthorizedExceptionEventArgs.Status == BackendVerifyResultStatus.Authenticated)
                    {
                        // Replays with the handler's WebContext as attempt #2; passing false means
                        // a second 401 is logged and rethrown without calling the handlers again,
                        // so there is at most one replay, and the replay's own failure leaves this
                        // catch unchanged.
                        requestContext.WebContext = unauthorizedExceptionEventArgs.WebContext;
                        requestContext.Attempt += 1;
                        return await TryExecuteAsync(false, requestContext, call).ConfigureAwait(false);
                    }

                    // Any handler result other than Authenticated ends here: AuthenticationFailed
                    // is reported as an auth failure, any other status as a plain failure, and the
                    // original exception is then rethrown.
                    if (unauthorizedExceptionEventArgs.Status == BackendVerifyResultStatus.AuthenticationFailed)
                    {
                        _clientActivitySensor.RaiseAuthFailure();
                    }
                    else
                    {
                        _clientActivitySensor.RaiseFailure();
                    }
                }
                else if (webex.Status == WebExceptionStatus.ProtocolError && webResponse != null && webResponse.StatusCode == HttpStatusCode.ServiceUnavailable)
                {
                    // A 503 or a failed connection also counts as a sensor failure; other web
                    // errors, such as a 404, only reach the logs.
                    _clientActivitySensor.RaiseFailure();
                }
                else if (webex.Status == WebExceptionStatus.ConnectFailure)
                {
                    _clientActivitySensor.RaiseFailure();
                }

                throw;
            }
            catch (OperationCanceledException ocEx)
            {
                // Cancellation is logged as a warning and is not reported to the sensor.
                Log.Warn(Backend.FormatFailedMessage(ocEx) ?? "");
                throw;
            }
            catch (Exception ex)
            {
                // Any other exception is logged under a (400) BadRequest status and rethrown
                // without a sensor report.
                Backend.HttpLog.Error(Backend.FormatHttpStatus(HttpStatusCode.BadRequest) + " | Async " + Backend.FormatCallAttempt(requestContext) + Backend.FormatElapsedTime(Watch.ElapsedMilliseconds - before) + " | " + requestContext.Method + " " + requestContext.Url + " " + Backend.FormatFailedMessage(ex));
                Log.Error("Call execution failed", ex);
                throw;
            }
        }

        /// <summary>
        /// Builds a fresh request for each attempt: no keep-alive, no Expect: 100-continue, the
        /// static Timeout, and a new CookieContainer filled from the WebContext.
        /// </summary>
        private HttpWebRequest CreateRequest(HttpMethod method, string uri, WebContext context)
        {
            // WebRequest.Create returns another WebRequest type for non-HTTP schemes such as
            // file:, and that case ends here with an exception.
            if (!(WebRequest.Create(uri) is HttpWebRequest request))
            {
                throw new NullReferenceException("request");
            }

            request.KeepAlive = false;
            request.ServicePoint.Expect100Continue = false;
            request.Timeout = (int)Timeout.TotalMilliseconds;
            request.CookieContainer = new CookieContainer();
            // This lock matches the one InternalSendEx takes while merging cookies back, so the
            // collections are not read while they are being updated.
            lock (context)
            {
                request.CookieContainer.Add(context.Cookies);
                request.Headers.Add(context.Headers);
            }
            request.AllowAutoRedirect = false;
            request.Method = method.ToString();

            // add any specified custom user agent
            if (Client?.UserAgent != null)
            {
                // Reading Client builds the lazy context on the first request, which is when
                // OnInitializeContext fires.
                request.UserAgent = Client.UserAgent;
            }
            if (Client?.CoreDataApp != null)
            {
                request.Headers.Add("X-Coredata-Application", Client.CoreDataApp);
            }
            // A trace marker in log4net's logical thread context is forwarded as the
            // X-Business-Transaction-Id header.
            var exectracemarker = log4net.LogicalThreadContext.Properties["exectracemarker"]?.ToString();
            if (!string.IsNullOrEmpty(exectracemarker))
            {
                request.Headers["X-Business-Transaction-Id"] = exectracemarker;
            }
            
            // Basic keeps automatic redirects off and sends explicit credentials; any other
            // protocol follows up to five redirects and uses the default credentials of the
            // current security context.
            switch (Authentication.Protocol)
            {
                case AuthenticationType.Basic:
                    PrepareBasicAuth(request, Authentication.Username, Authentication.Password);
                    request.AllowAutoRedirect = false;
                    break;

                default:
                    request.MaximumAutomaticRedirections = 5;
                    request.AllowAutoRedirect = true;
                    request.UseDefaultCredentials = true;
                    break;
            }

            return request;
        }

        /// <summary>
        /// Sets both a credential cache for RequestUri and a preemptive Authorization header, so
        /// the first request already carries credentials without waiting for a challenge; the
        /// header reads Authentication directly rather than the parameters.
        /// </summary>
        private void PrepareBasicAuth(WebRequest req, string username, string password)
        {
            var cache = new CredentialCache
            {
                {req.RequestUri, "Basic", new NetworkCredential(username, password)}
            };

            req.Credentials = cache;
            var authHeaderValue = BuildBasicAuthHeaderValue();
            req.Headers.Add("Authorization", authHeaderValue);
        }

        private string BuildBasicAuthHeaderValue()
        {
            var credentials = Authentication.Username + ":" + Authentication.Password;
            // For user "u" and password "p" the credentials are "u:p", UTF-8 bytes 75 3A 70,
            // giving "Basic dTpw".
            return "Basic " + Convert.ToBase64String(Encoding.UTF8.GetBytes(credentials));
        }

        /// <summary>
        /// An X-doc-type response header alone counts as authenticated; otherwise Basic needs a
        /// non-empty sessionid cookie with path /api/auth/ in the WebContext, and other protocols
        /// need a non-empty Authorization header there. Only InternalSendEx merges response cookies
        /// into the WebContext, so on other paths the cookie check sees only cookies already
        /// present.
        /// </summary>
        private bool IsAuthenticated(HttpWebResponse webResponse, WebContext webContext)
        {
            var authenticated = false;
            // Comparing with true turns a null response into false instead of a null bool.
            if (webResponse?.Headers.AllKeys.Contains("X-doc-type") == true)
            {
                Log.Info("IsAuthenticated(): Find document header so we must be authenticated");
                return true;
            }
            
            switch (Authentication.Protocol)
            {
                case AuthenticationType.Basic:
                    foreach (Cookie cookie in webContext.Cookies)
                    {
                        if (string.Equals(cookie.Name, "sessionid", StringComparison.InvariantCultureIgnoreCase) &&
                            string.Equals(cookie.Path, "/api/auth/", StringComparison.InvariantCultureIgnoreCase) && !string.IsNullOrEmpty(cookie.Value))
                        {
                            authenticated = true;
                            break;
                        }
                    }
                    break;

                default:
                    authenticated = !string.IsNullOrEmpty(webContext.Headers.Get("Authorization"));
                    break;
            }

            Log.Info($"IsAuthenticated(): Protocol={Authentication.Protocol}, IsAuthenticated={authenticated}");
            return authenticated;
        }

        /// <summary>
        /// Formats the parts of the one-line summary written to HttpLog, such as "(200) OK | Async
        /// #1 (42 ms) | GET" followed by the URL.
        /// </summary>
        private static class Backend
        {
            /// <summary>
            /// Called in Backend's field initializer, so this logger is named after the nested
            /// Backend type and is separate from Log.
            /// </summary>
            public static readonly ILog HttpLog = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

            public static string FormatFailedMessage(Exception ex)
            {
                if (ex == null)
                {
                    return "failed";
                }
                return "failed (" + ex.GetType().Name + ")";
            }

            /// <summary>
            /// Without a code, the status is OK when no exception is given and BadGateway when one
            /// is: a null code with a WebException gives "(502) BadGateway", while a 401 gives
            /// "(401) Unauthorized".
            /// </summary>
            public static string FormatHttpStatus(HttpStatusCode? code = null, Exception ex = null)
            {
                if (!code.HasValue)
                {
                    code = ex == null ? HttpStatusCode.OK : HttpStatusCode.BadGateway;
                }

                return $"({(int)code}) {code}";
            }

            /// <summary>
            /// Non-HTTP results, such as UploadFile's true, have no code and so print "(200) OK".
            /// </summary>
            public static string FormatResult(object result)
            {
                return FormatHttpStatus((result as HttpWebResponse)?.StatusCode);
            }

            public static string FormatElapsedTime(long duration)
            {
                return $" ({duration} ms)";
            }

            public static string FormatCallAttempt(HttpRequestContext requestContext)
            {
                return $"#{requestContext.Attempt}";
            }
        }

        /// <summary>
        /// Carries one call through TryExecuteAsync; WebContext and Attempt can be set so that a
        /// 401 replay can swap the context and count the attempt.
        /// </summary>
        private class HttpRequestContext
        {
            public HttpRequestContext(HttpMethod method, string url, WebContext webContext)
            {
                Method = method;
                Url = url;
                WebContext = webContext;
                // Attempts count from 1, so a replay is logged as #2.
                Attempt = 1;
            }

            [Newtonsoft.Json.JsonIgnore]
            public int Attempt { get; set; }

            [Newtonsoft.Json.JsonIgnore]
            public HttpMethod Method { get; }

            /// <summary>
            /// JSON serialization writes Method as its name through this string property, while
            /// Attempt and the enum property are ignored.
            /// </summary>
            [Newtonsoft.Json.JsonProperty("Method")]
            protected string HttpMethod => Method.ToString();

            public string Url { get; }
            public WebContext WebContext { get; set; }
        }
    }
}
