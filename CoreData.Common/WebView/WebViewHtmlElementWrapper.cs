using System;
using System.Collections.Generic;
using System.Threading.Tasks;

using Microsoft.Web.WebView2.WinForms;

namespace CoreData.Common.WebView
{
    public class WebViewHtmlElementWrapper
    {
        private WebView2 webView;
        public static WebViewHtmlElementWrapper Empty => new WebViewHtmlElementWrapper();

        private bool elementRetrieved;

        private string elementString;

        private string QuerySelector { get; set; }

        public bool ElementExists { get; private set; }

        private WebViewHtmlElementWrapper()
        {
            webView = null;
            QuerySelector = string.Empty;
            ElementExists = false;
            elementRetrieved = true;
            elementString = "null";
        }
        
        private WebViewHtmlElementWrapper(WebView2 webView2, string query)
        {
            QuerySelector = query;
            webView = webView2;
        }


        private async Task<string> GetElementAsync(bool forced = false)
        {
            if (!elementRetrieved || forced)
            {
                var element = await webView.ExecuteScriptAsync(QuerySelector);
                ElementExists = element != "null";
                elementString = element;
                elementRetrieved = true;
                return element;
            }
            else
            {
                return elementString;
            }
        }

        public async Task<string> ReadPropertyAsync(string propName, bool forced = false)
        {
            var value = await ExecuteJsAction(() => webView.ExecuteScriptAsync($"{QuerySelector}.{propName}"));
            return value.TrimQuoting();
        }

        public Task<string> GetInnerHtml(bool forced = false)
        {
            return ReadPropertyAsync("innerHTML", forced);
        }

        public Task<string> GetOuterHtml(bool forced = false)
        {
            return ReadPropertyAsync("outerHTML", forced);
        }

        public Task<string> GetInnerText(bool forced = false)
        {
            return ReadPropertyAsync("innerText", forced);
        }

        public Task<string> GetElementId(bool forced = false)
        {
            return ReadPropertyAsync("id", forced);
        }

        public async Task Enable()
        {
            await ExecuteJsAction(() => webView.ExecuteScriptAsync($"{QuerySelector}.disabled = false;"));
        }

        public async Task Disable()
        {
            await ExecuteJsAction(() => webView.ExecuteScriptAsync($"{QuerySelector}.disabled = true;"));
        }

        private async Task<string> ExecuteJsAction(Func<Task<string>> action, bool forced = false)
        {
            await GetElementAsync(forced);
            return ElementExists ? await action.Invoke() : null;
        }

        public static async Task<WebViewHtmlElementWrapper> FromIdSelectorAsync(WebView2 webView, string id)
        {
            var wrapper = new WebViewHtmlElementWrapper(webView, IdSelector(id));
            await wrapper.GetElementAsync(true);
            return wrapper;
        }

        public static async Task<WebViewHtmlElementWrapper> SingleFromSelectorAsync(WebView2 webView, string selector)
        {
            var wrapper = new WebViewHtmlElementWrapper(webView, SingleQuerySelector(selector));
            await wrapper.GetElementAsync(true);
            return wrapper;
        }


        public static async Task<List<WebViewHtmlElementWrapper>> ElementsFromSelectorAsync(WebView2 webView,
            string selector)
        {
            var result = new List<WebViewHtmlElementWrapper>();
            var queryCountStr = QuerySelectorAll(selector) + ".length";
            var queryCountResult = await webView.ExecuteScriptAsync(queryCountStr);
            int.TryParse(queryCountResult, out var queryCount);
            if (queryCount > 0)
            {
                for (int i = 0; i < queryCount; i++)
                {
                    var query = $"{QuerySelectorAll(selector)}[{i}]";
                    var wrapper = new WebViewHtmlElementWrapper(webView, query);
                    await wrapper.GetElementAsync(true);
                    result.Add(wrapper);
                }
            }

            return result;
        }

        public static string IdSelector(string id)
        {
            return $"document.querySelector('#{EscapeJsString(id)}')";
        }

        public static string SingleQuerySelector(string selector)
        {
            return $"document.querySelectorAll('{EscapeJsString(selector)}')[0]";
        }

        public static string QuerySelectorAll(string selector)
        {
            return $"document.querySelectorAll('{EscapeJsString(selector)}')";
        }

        private static string EscapeJsString(string value)
        {
            return value?.Replace("\\", "\\\\").Replace("'", "\\'");
        }
    }
}
