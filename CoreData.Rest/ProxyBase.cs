/*
 * Provides the shared HTTP plumbing for backend proxies: a sanitized base URI, the IWebClient and
 * WebContext used by every call, timeout constants, and helpers that turn relative resource paths
 * into requests. Relative calls go through GetResourceUri, which refuses to run without a base
 * URI. GetString and GetStringAsync swallow all errors except that one and return null.
 * RequestAsync resolves the path and hands off to SendAsync, which derived classes also call
 * directly for absolute URLs.
 */
using CoreData.Common;
using CoreData.Common.Config;
using CoreData.Common.Extensions;
using CoreData.Rest.Exceptions;
using log4net;
using System;
using System.IO;
using System.Net;
using System.Threading;
using System.Threading.Tasks;

namespace CoreData.Rest
{

    public class ProxyBase
    {
        /// <summary>
        /// Default timeouts in milliseconds: 45 s for normal calls, 10 s short, and 5 min for
        /// uploads.
        /// </summary>
        internal const int TIMEOUT_MS = 45000;
        protected const int SHORT_TIMEOUT_MS = 10000;
        protected const int UPLOAD_TIMEOUT_MS = 300000;

        private string _baseUri;
        protected DateTime LastActivity;
        protected readonly IConfiguration _configuration;

        public ProxyBase(IWebClient client, IConfiguration configuration)
        {
            Client = client;
            _configuration = configuration;
        }

        /// <summary>
        /// Stores the value after UrlHelper.SanitizeUrl, while the log line shows the raw input.
        /// </summary>
        public string BaseUri
        {
            get => _baseUri;
            set
            {
                _baseUri = UrlHelper.SanitizeUrl(value);
                Log.Debug($"Base Uri set to {value}");
            }
        }

        public IWebClient Client { get; }

        public WebContext Context { get; set; }

        /// <summary>
        /// The encoding is taken from a byte-order mark when present. A null response stream yields
        /// null.
        /// </summary>
        protected string GetString(string resource, int timeout = TIMEOUT_MS)
        {
            try
            {
                using (var response = Request(HttpMethod.GET, resource, timeout: timeout))
                {
                    using (var stream = response.GetResponseStream())
                    {
                        if (stream == null)
                        {
                            return null;
                        }

                        using (var sr = new StreamReader(stream, true))
                        {
                            return sr.ReadToEnd();
                        }
                    }
                }
            }
            catch (BaseUriUndefinedException)
            {
                throw;
            }
            catch (Exception e)
            {
                Log.Warn(e);
                return null;
            }
        }

        /// <summary>
        /// Same error contract as GetString; the timeout argument is not forwarded to RequestAsync.
        /// </summary>
        protected async Task<string> GetStringAsync(string resource, int timeout = TIMEOUT_MS)
        {
            try
            {
                using (var response = await RequestAsync(HttpMethod.GET, resource).ConfigureAwait(false))
                {
                    using (var stream = response.GetResponseStream())
                    {
                        using (var sr = new StreamReader(stream, true))
                        {
                            return await sr.ReadToEndAsync().ConfigureAwait(false);
                        }
                    }
                }
            }
            catch (BaseUriUndefinedException)
            {
                throw;
            }
            catch (Exception ex)
            {
                Log.Warn(ex);
                return null;
            }
        }

        /// <summary>
        /// The timeout is set on the client itself rather than passed with the call. The overload
        /// with body and content type is used only when data is given.
        /// </summary>
        protected HttpWebResponse Request(HttpMethod method, string resource, Stream data = null, string contentType = null, int timeout = TIMEOUT_MS)
        {
            var uri = GetResourceUri(resource);
            Client.SetTimeout(timeout);
            return data != null
                ? Client.HttpRequest(method, uri, Context, data, contentType)
                : Client.HttpRequest(method, uri, Context);
        }

        protected Task<HttpWebResponse> RequestAsync(
            HttpMethod method,
            string resource,
            Action<HttpWebRequest> prepareRequest = null,
            CancellationToken ct = default,
            Stream data = null,
            string contentType = null,
            IProgress<int> progress = null)
        {
            var uri = GetResourceUri(resource);
            return SendAsync(method, uri, prepareRequest, ct, data, contentType, progress);
        }

        /// <summary>
        /// Takes an absolute URI, so it is used as it is for URLs outside BaseUri, such as
        /// pre-signed storage URLs.
        /// </summary>
        protected Task<HttpWebResponse> SendAsync(
            HttpMethod method,
            string uri,
            Action<HttpWebRequest> prepareRequest = null,
            CancellationToken ct = default,
            Stream data = null,
            string contentType = null,
            IProgress<int> progress = null)
        {
            return Client.HttpRequestAsync(method, uri, Context, prepareRequest, ct, data, contentType, progress);
        }

        /// <summary>
        /// Joins the two strings with no separator, so BaseUri "X" and resource "api/v2/version/"
        /// give "Xapi/v2/version/". A null or empty BaseUri throws BaseUriUndefinedException before
        /// any request is sent.
        /// </summary>
        private string GetResourceUri(string resource)
        {
            if (!string.IsNullOrEmpty(BaseUri))
            {
                return BaseUri + resource;
            }

            throw new BaseUriUndefinedException();
        }

        protected static readonly ILog Log = LogExtensions.GetCurrentClassLogger();
    }
}
