using System;
using System.Net;

namespace CoreData.Rest.Services.Authentication
{

    /// <summary>
    /// Holds the response uri and headers of a web response.
    /// </summary>
    public class ResponseWrapper
    {
        /// <summary>
        /// Copies the headers into a new collection, so the wrapper keeps them after the response
        /// is disposed.
        /// </summary>
        public ResponseWrapper(HttpWebResponse response)
        {
            ResponseUri = response.ResponseUri;
            Headers = new WebHeaderCollection { response.Headers };
        }

        /// <summary>
        /// Prevents a default instance of the <see cref="ResponseWrapper"/> class from being created.
        /// </summary>
        protected ResponseWrapper()
        {
            ResponseUri = null;
            Headers = new WebHeaderCollection();
        }

        /// <summary>
        /// Gets the uri of the response.
        /// </summary>
        public Uri ResponseUri { get; protected set; }

        /// <summary>
        /// Gets the web header collection of the response.
        /// </summary>
        public WebHeaderCollection Headers { get; protected set; }
    }
}
