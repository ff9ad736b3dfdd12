using System.Collections.Generic;
using System.Threading.Tasks;

namespace CoreData.Common.WebView
{
    public static class WebViewHtmlElementWrapperExtensions
    {
        public static async Task<WebViewHtmlElementWrapper> FindById(this List<WebViewHtmlElementWrapper> elements, string id)
        {
            foreach (var element in elements)
            {
                var elementId = await element.GetElementId();
                if (elementId == id)
                {
                    return element;
                }
            }
            return WebViewHtmlElementWrapper.Empty;
        }

        public static string TrimQuoting(this string text)
        {
            if (string.IsNullOrWhiteSpace(text)) return string.Empty;
            return text.TrimStart('"').TrimEnd('"');
        }
    }
}
