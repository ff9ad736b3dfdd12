using System;
using System.Collections.Generic;
using System.Reflection;
using System.Text;
using log4net;

namespace CoreData.Common
{
    public static class UrlHelper
    {
        private static readonly ILog Log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        private static readonly IDictionary<string, string> EscapeVirtualPathRules =
            new SortedList<string, string> { { "%2f", "/" } };

        public static string SanitizeUrl(string url)
        {
            if (url == null)
            {
                return null;
            }
            if (url.EndsWith("/"))
            {
                return url;
            }
            return url + "/";
        }

        public static string BaseURI(this string url)
        {
            var sanitizedUrl = SanitizeUrl(url);
            if (sanitizedUrl == null)
            {
                return null;
            }
            if (!sanitizedUrl.StartsWith("https://") && !sanitizedUrl.StartsWith("http://"))
            {
                sanitizedUrl = "https://" + sanitizedUrl;
            }
            return sanitizedUrl;
        }

        public static bool SameHostname(string url, string baseUrl)
        {
            if (url == null || baseUrl == null)
            {
                return false;
            }
            Uri target;
            Uri destination;
            try
            {
                target = new Uri(url);
            }
            catch (UriFormatException e)
            {
                Log.Warn("Unable to parse Url: " + url, e);
                return false;
            }
            try
            {
                destination = new Uri(baseUrl);
            }
            catch (UriFormatException e)
            {
                Log.Warn("Unable to parse Url: " + baseUrl, e);
                return false;
            }
            return Uri.Compare(target, destination, UriComponents.Host, UriFormat.SafeUnescaped, StringComparison.OrdinalIgnoreCase) == 0;
        }

        public static string EscapeVirtualPath(string refPath)
        {
            var sb = new StringBuilder(Uri.EscapeDataString(refPath));
            foreach (var rule in EscapeVirtualPathRules.Keys)
            {
                sb.Replace(rule.ToLower(), EscapeVirtualPathRules[rule]);
                sb.Replace(rule.ToUpper(), EscapeVirtualPathRules[rule]);
            }
            return sb.ToString();
        }
        
        public static string ExtendUrl(string url, Uri parentUri)
        {
            if (parentUri == null)
            {
                return null;
            }
            if (string.IsNullOrWhiteSpace(url))
            {
                return null; //Nothing to do - return null
            }

            //Fix link is some incorrect state, /link/link
            if (url.IndexOf('/') == -1)
            {
                url = "/" + url;
            }

            //Check hostname and return in case of DNS, IPv4 or IPv6 host
            var hostType = Uri.CheckHostName(url);
            if (hostType == UriHostNameType.Dns || hostType == UriHostNameType.IPv4 || hostType == UriHostNameType.IPv6)
            {
                return url;
            }

            var absolutePath = parentUri.GetLeftPart(UriPartial.Authority);

            return new Uri(new Uri(absolutePath), url).AbsoluteUri;
        }
    }
}
