// Stand-in for the WebView2 environment, its options, web resource requests and process infos (Edge runtime not available under Mono).
using System.Collections.Generic;
using System.IO;
using System.Threading.Tasks;

namespace Microsoft.Web.WebView2.Core
{
    public class CoreWebView2Environment
    {
        /// <summary>
        /// browserExecutableFolder and options are ignored, and userDataFolder is used only to
        /// create the folder.
        /// </summary>
        public static Task<CoreWebView2Environment> CreateAsync(string browserExecutableFolder = null, string userDataFolder = null, CoreWebView2EnvironmentOptions options = null)
        {
            if (!string.IsNullOrEmpty(userDataFolder)) Directory.CreateDirectory(userDataFolder);
            return Task.FromResult(new CoreWebView2Environment());
        }

        public CoreWebView2WebResourceRequest CreateWebResourceRequest(string uri, string method, Stream postData, string headers)
        {
            return new CoreWebView2WebResourceRequest(uri, method, postData, headers);
        }

        /// <summary>Empty: pages load in this process, there are no browser processes.</summary>
        public IReadOnlyList<CoreWebView2ProcessInfo> GetProcessInfos()
        {
            return new CoreWebView2ProcessInfo[0];
        }
    }

    public class CoreWebView2EnvironmentOptions
    {
        public bool AllowSingleSignOnUsingOSPrimaryAccount { get; set; }
        public bool ExclusiveUserDataFolderAccess { get; set; }
    }

    public class CoreWebView2WebResourceRequest
    {
        internal CoreWebView2WebResourceRequest(string uri, string method, Stream content, string headerText)
        {
            Uri = uri;
            Method = method;
            Content = content;
            HeaderText = headerText;
        }

        public string Uri { get; }
        public string Method { get; }
        public Stream Content { get; }
        internal string HeaderText { get; }
    }

    public class CoreWebView2ProcessInfo
    {
        /// <summary>
        /// Never set, so it is always 0.
        /// </summary>
        public int ProcessId { get; }
    }
}
