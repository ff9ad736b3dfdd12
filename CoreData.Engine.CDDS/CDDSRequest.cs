/*
 * Holds one CDDS call that the local listener has parsed from a query string: the backend host
 * without its scheme, the user and an optional JSON command. IsValid and Key give callers a
 * validity check and a "user@host" identity. IsEqualOriginConnections compares the request with a
 * given connection. Process hands the request to a subscriber, whose return value becomes the HTTP
 * status sent back to the browser.
 */
using System;
using System.Collections.Specialized;
using CoreData.Common;
using System.Text.RegularExpressions;
using CoreData.Common.Utils;
using Newtonsoft.Json;
using CoreData.Desktop.Engine;
using System.Diagnostics;
using System.Net;
using System.Reflection;
using CoreData.Engine.CDDS;

namespace CoreData.Engine.CDDS
{
	[DebuggerDisplay("{DisplayInfo}")]
	public class CDDSRequest : IDisplayInfo
	{
		private static readonly log4net.ILog Log = log4net.LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

		/// <summary>
		/// The parameterless constructor exists only so the JSON serializer can rebuild a request
		/// from its three [JsonProperty] values.
		/// </summary>
		[JsonConstructor]
		private CDDSRequest()
		{
		}

		protected internal CDDSRequest(NameValueCollection queryString)
		{
			if (null == queryString)
				throw new ArgumentNullException("queryString");

			var hostname = UrlHelper.SanitizeUrl(queryString["url"]);

			Host = Regex.Replace(hostname, "^https?://", string.Empty);
			User = queryString["user"];
			Json = queryString["json"];
		}

		[JsonProperty]
		public string Host { get; protected set; }

		[JsonProperty]
		public string User { get; protected set; }

		[JsonProperty]
		public string Json { get; protected set; }

		[JsonIgnore]
		public bool IsValid => !string.IsNullOrEmpty(Host) && !string.IsNullOrEmpty(User);

		[JsonIgnore]
		public string Key => MakeKey(User, Host);

		/// <summary>
		/// For example, user "u" and host "h" give "u@h". Both parts are used as they are, without
		/// changing case.
		/// </summary>
		public static string MakeKey(string user, string host)
		{
			return user + "@" + host;
		}

		[JsonIgnore]
		public string DisplayInfo
		{
			get
			{
				string json = null;
				// The Json part is left out when it is empty, which gives "Host=h; User=u".
				if (!string.IsNullOrEmpty(Json))
				{
					json = "; Json=" + Json;
				}

				return
					"Host=" + Host + "; User=" + User + json;
			}
		}

		public bool IsEqualOriginConnections(string url, string userName)
		{
			Log.Debug("Check Origin Connections: Host= { \"" + UrlHelper.SanitizeUrl(UrlHelper.BaseURI(Host)) + "\", \"" + User + "\" } and Request = { \"" + UrlHelper.SanitizeUrl(UrlHelper.BaseURI(url)) + "\" \"" + userName + "\" }");

			// Both sides go through BaseURI and sanitising before the hostnames are compared. The
			// user names must match exactly apart from case.
			return UrlHelper.SameHostname(UrlHelper.SanitizeUrl(UrlHelper.BaseURI(Host)), UrlHelper.SanitizeUrl(UrlHelper.BaseURI(url))) &&
				   string.Equals(User, userName, StringComparison.OrdinalIgnoreCase);
		}

		/// <summary>
		/// Uses no state from the request: the answer is whatever the supplied check returns for
		/// the key.
		/// </summary>
		public bool IsRequestCanBeProcessed(string key, Func<string, bool> checkKeyFunc)
		{
			return checkKeyFunc(key);
		}

		/// <summary>
		/// Process CDDS request
		/// </summary>
		/// <param name="subscriber">CDDS Subscriber for request notification</param>
		/// <returns>HTTP status code of the operation</returns>
		public HttpStatusCode Process(ICDDSSubscriber subscriber)
		{
			return subscriber.NotifyMessage(this);
		}
	}
}
