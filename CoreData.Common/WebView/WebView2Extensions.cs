using System.Collections.Generic;
using System.Threading.Tasks;
using Microsoft.Web.WebView2.WinForms;

namespace CoreData.Common.WebView
{
    public static class WebView2Extensions
    {
        public static Task<WebViewHtmlElementWrapper> GetElementById(this WebView2 webView, string id)
        {
            return WebViewHtmlElementWrapper.FromIdSelectorAsync(webView, id);
        }

        public static Task<WebViewHtmlElementWrapper> GetElementBySelector(this WebView2 webView, string selector)
        {
            return WebViewHtmlElementWrapper.SingleFromSelectorAsync(webView, selector);
        }

        public static Task<List<WebViewHtmlElementWrapper>> GetElementsBySelector(this WebView2 webView, string selector)
        {
            return WebViewHtmlElementWrapper.ElementsFromSelectorAsync(webView, selector);
        }
    }
}
