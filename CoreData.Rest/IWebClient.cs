using CoreData.Rest.Services.Authentication;
using System;
using System.Net;
using System.Threading;
using System.Threading.Tasks;

namespace CoreData.Rest
{
	public interface IWebClient
	{
		event Action OnInitializeContext;
		WebClientContext Client { get; }
		AuthenticationContext Authentication { get; set; }

		/// <summary>
		/// Performs HTTP POST request to the uri
		/// </summary>
		/// <param name="uri">a resource identifier</param>
		/// <param name="context">web context</param>
		/// <param name="prepareRequest">a delegate called to prepare underlying WebRequest</param>
		/// <param name="data">a stream to pass into POST request</param>
		/// <returns>HttpWebResponse</returns>
		HttpWebResponse Post(string uri, WebContext context, Action<HttpWebRequest> prepareRequest, System.IO.Stream data);

		/// <summary>
		/// When reprocessUnauthorizedException is true, an unauthorized response goes through the
		/// UnauthorizedExceptionOccurs handling before the call returns.
		/// </summary>
		HttpWebResponse HttpRequest(HttpMethod method, string uri, WebContext context, System.IO.Stream data = null, string contentType = null, Action<HttpWebRequest> prepareRequest = null, bool reprocessUnauthorizedException = true);
		/// <summary>
		/// The async form takes prepareRequest, data and contentType as required parameters, unlike
		/// HttpRequest.
		/// </summary>
		Task<HttpWebResponse> HttpRequestAsync(HttpMethod method, string uri, WebContext context, Action<HttpWebRequest> prepareRequest, CancellationToken ct, System.IO.Stream data, string contentType, IProgress<int> progress, bool reprocessUnauthorizedException = true);

		bool UploadFile(string uri, string fileName, string contentType, WebContext context);
		/// <summary>
		/// Streams the content as a multipart upload under parentRef; progress reports integer
		/// values.
		/// </summary>
		Task<HttpWebResponse> UploadFileAsync(string uri, string parentRef, string docType, string title, string filename, System.IO.Stream content, WebContext context, CancellationToken ct, IProgress<int> progress);

		/// <summary>
		/// Specifies the amount of time to wait for the upload request to complete.
		/// </summary>
		void SetTimeout(int msTimeout);

		/// <summary>
		/// Raised so that authentication can be refreshed when a request is rejected as
		/// unauthorized.
		/// </summary>
		event EventHandler<Exceptions.UnauthorizedExceptionEventArgs> UnauthorizedExceptionOccurs;
		/// <summary>
		/// Sends the form fields as a separate request after a direct upload to blob storage.
		/// </summary>
		Task<HttpWebResponse> SaveUploadedInfoAsync(HttpMethod method, string uri, WebContext context, System.Collections.Specialized.NameValueCollection formData, CancellationToken ct, IProgress<int> progress);
	}
}
