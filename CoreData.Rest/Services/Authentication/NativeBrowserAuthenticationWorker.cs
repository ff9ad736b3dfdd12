/*
 * Keeps a backend session alive through a token pair stored on disk. Init builds a per-user path
 * from the application-data folder and the executing assembly's company and product names, and it
 * creates a Store folder there. SaveTokenInfo and LoadTokenInfo keep the token pair as
 * AES-encrypted JSON in a file named "id" in that folder. TryRestoreSession loads that pair and
 * posts it to the refresh endpoint, then saves the returned pair. It turns the new access token
 * into sessionid and sessionaudit cookies on the context and finally validates the session.
 * FlushStorage deletes the file, and SignOut calls the logout URL with the context.
 */
using CoreData.Common;
using CoreData.Common.Config;
using CoreData.Common.Authentication;
using CoreData.Common.Authentication.Browser;
using CoreData.Rest.Services;
using CoreData.Rest.Backend;
using CoreData.Common.Encryption;
using CoreData.Common.Extensions;
using log4net;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Reflection;
using System.Text;
using System.Threading;
using HtmlAgilityPack;

namespace CoreData.Rest.Services.Authentication
{
    public class NativeBrowserAuthenticationWorker : BaseAuthenticationWorker
    {
        /// <summary>
        /// The logger.
        /// </summary>
        private static readonly ILog Log = CoreData.Common.Extensions.LogExtensions.GetCurrentClassLogger();
        private const string STORAGE_FOLDER_NAME = "Store";
        private const string REFRESH_SESSION_PATH = "accounts/login/app/refresh/";
        private const string AUTHENTICATION_PATH_FORMAT = "accounts/login/app/?app_notify_path={0}&app_notify_port={1}&app_name={2}&username={3}";
        private const int DEFAULT_TIMEOUT_SECONDS = 60;


        private string _environmentPath;
        private string _authenticationHost;

        /// <summary>
        /// _environmentPath is only set by Init, which is why the constructor calls Init before any
        /// storage path is read.
        /// </summary>
        private string StorageDirectory { get { return Path.Combine(_environmentPath, STORAGE_FOLDER_NAME); } }
        private string StorageFilePath { get { return Path.Combine(StorageDirectory, "id"); } }
        private bool IsSecureProxy
        {
            get
            {
                if (string.IsNullOrWhiteSpace(_authenticationHost))
                    return false;

                var uri = new Uri(_authenticationHost);

                return uri.Scheme == Uri.UriSchemeHttps;
            }
        }

        private readonly IConfiguration _configuration;
        private CancellationToken _cancellationToken;

        public NativeBrowserAuthenticationWorker(IConfiguration configuration, ICoreDataBackend backend, AuthenticationDetails authenticationDetails, IAuthenticationStateService authenticationStateService, CancellationToken cancellationToken) : base(backend, authenticationDetails, authenticationStateService)
        {
            _configuration = configuration;
            _cancellationToken = cancellationToken;
            Log.Info("Create NativeBrowser Auth worker");
            // Init runs during construction, so the storage directory exists before any save, load
            // or flush.
            Init();
        }

        protected override bool CanPerformConcurrentAuthAttempt
        {
            get { return false; }
        }

        /// <summary>
        /// The token file is removed before the base flush, so a later RefreshToken finds no file
        /// and returns null without sending a request.
        /// </summary>
        public override void FlushStorage()
        {
            if (File.Exists(StorageFilePath))
                File.Delete(StorageFilePath);

            base.FlushStorage();
        }

        public override void SignOut(string baseUri, WebContext context)
        {
            const string Operation = "NativeBrowserAuthenticationWorker";

            // With a null context the method returns without logging or sending any request.
            if (context == null)
                return;

            Log.Info($"{Operation}: Attempting to sign user out");

            try
            {
                var logout = $"{baseUri.BaseURI()}accounts/logout/";
                Stopwatch elapsed = Stopwatch.StartNew();

                // Only a 200 response is logged as a sign-out. Exceptions from the request are
                // logged in the catch below and never reach the caller.
                using (var response = Backend.Client.HttpRequest(HttpMethod.GET, logout, context))
                {
                    if (response.StatusCode == HttpStatusCode.OK)
                    {
                        Log.Info($"{Operation}: User signed out. Elapsed {elapsed.Elapsed}");
                    }
                }
            }
            catch (Exception e)
            {
                Log.Error(e);
            }
        }

        public override bool TryRestoreSession(WebContext context)
        {
            // The refresh runs first so that ValidateSession sees the new cookies. If no token
            // file exists, nothing is added and validation uses whatever cookies the context
            // already holds.
            RefreshToken(context, Details.Url);

            var result = ValidateSession(context);
            return result == BackendVerifyResultStatus.Authenticated;
        }

        protected override string ValidateUrl { get { return "api/auth/validate/"; } }
        protected override bool ParseLoginForm { get { return false; } }

        /// <summary>
        /// Both cookies built from the session id carry the same value.
        /// </summary>
        private void AddCookies(WebContext context, string sessionId)
        {
            var cookies = CreateCookieUsingJson(sessionId);
            foreach (var cookie in cookies)
            {
                context.Cookies.Add(cookie);
            }
        }

        protected override bool SetTokenAuthentication(WebContext context)
        {
            return base.SetTokenAuthentication(context);
        }

        protected override BackendVerifyResult PrepareTokenResult(WebContext context)
        {
            if (SetTokenAuthentication(context) == true)
                return null;

            return new BackendVerifyResult(BackendVerifyResultStatus.AuthenticationFailed, null);
        }


        private void Init()
        {
            Assembly assembly = Assembly.GetExecutingAssembly();
            FileVersionInfo fileVersionInfo = FileVersionInfo.GetVersionInfo(assembly.Location);

            // The first listed suffix the company name ends with, compared case-insensitively, is
            // cut off and the rest trimmed. A name ending in "ehf." does not end in "ehf", so the
            // second entry handles it.
            string companyFolder = fileVersionInfo.CompanyName;
            string[] companyFolderNameSeparator = { "ehf", "ehf." };
            foreach (string sep in companyFolderNameSeparator)
            {
                if (companyFolder.EndsWith(sep, StringComparison.CurrentCultureIgnoreCase))
                {
                    companyFolder = companyFolder.Substring(0, companyFolder.Length - sep.Length).Trim();
                    break;
                }
            }
            // The token file then resolves to ApplicationData\<company>\<product>\Store\id.
            _environmentPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), companyFolder, fileVersionInfo.ProductName);

            if (!Directory.Exists(StorageDirectory))
                Directory.CreateDirectory(StorageDirectory);
        }

        private List<Cookie> CreateCookieUsingJson(string value, string host = null, int? port = null)
        {
            // Uses local time in round-trip format, with K adding the UTC offset.
            var date = DateTime.Now.ToString("yyyy-MM-ddTHH:mm:ss.fffffffK");

            // Json.NET matches these names to Cookie's properties case-insensitively and ignores
            // unmatched members by default. Domain is the host part of the authentication host,
            // and discard true marks this as the session cookie.
            var sessionCookie = new
            {
                comment = "",
                comment_url = (string)null,
                discard = true,
                domain = new Uri(_authenticationHost).Host,
                port_list = false,
                discard_timestamp = "0001-01-01T00:00:00",
                name = "sessionid",
                path = "/",
                secure = IsSecureProxy,
                value = value,
                version = 0,
                expired = false,
                timestamp = date,
                port = port.HasValue ? port.ToString() : string.Empty
            };

            // Differs from the session cookie only in its name and in discard being false.
            var auditCookie = new
            {
                comment = "",
                comment_url = (string)null,
                discard = false,
                domain = new Uri(_authenticationHost).Host,
                port_list = false,
                discard_timestamp = "0001-01-01T00:00:00",
                name = "sessionaudit",
                path = "/",
                secure = IsSecureProxy,
                value = value,
                version = 0,
                expired = false,
                timestamp = date,
                port = port.HasValue ? port.ToString() : string.Empty
            };


            // Joining the two serialized objects into a JSON array lets a single deserialize call
            // return both cookies as a two-element list.
            var json = "[" + Newtonsoft.Json.JsonConvert.SerializeObject(sessionCookie) + ", " + Newtonsoft.Json.JsonConvert.SerializeObject(auditCookie) + "]";

            return Newtonsoft.Json.JsonConvert.DeserializeObject<List<Cookie>>(json);
        }

        /// <summary>
        /// Any old file is deleted first. The configured SSO username is then written into the
        /// token before it is serialized and encrypted, so the stored JSON includes it.
        /// </summary>
        private void SaveTokenInfo(TokenResponse token)
        {
            if (File.Exists(StorageFilePath))
                File.Delete(StorageFilePath);

            token.user_name = _configuration.SsoUsername;

            File.WriteAllBytes(StorageFilePath, EncryptionHelper.EncryptAES(JsonConvert.SerializeObject(token)));
        }

        /// <summary>
        /// Returns null when no file exists. Given a context, it also adds the decrypted access
        /// token to it as sessionid and sessionaudit cookies.
        /// </summary>
        private TokenResponse LoadTokenInfo(WebContext context = null)
        {
            if (!File.Exists(StorageFilePath))
                return null;

            byte[] loaded = File.ReadAllBytes(StorageFilePath);
            var text = EncryptionHelper.DecryptAES(loaded);
            var tokenInfo = JsonConvert.DeserializeObject<TokenResponse>(text);

            if (context != null)
                AddCookies(context, tokenInfo.access_token);

            return tokenInfo;
        }

        private TokenResponse RefreshToken(WebContext context, string baseUri)
        {
            const string Operation = "NativeBrowserAuthenticationWorker";

            var refreshSessionUrl = baseUri + REFRESH_SESSION_PATH;

            TokenResponse data = LoadTokenInfo();
            if (data == null)
                return null;

            // Both tokens are escaped for the form body; for example, an access token "a+b" is
            // sent as "a%2Bb".
            var tokenData = $"access_token={Uri.EscapeDataString(data.access_token)}&refresh_token={Uri.EscapeDataString(data.refresh_token)}";

            // Starting from a new instance means a failed request returns an empty TokenResponse,
            // unlike the null returned when no token is stored.
            TokenResponse responseData = new TokenResponse();

            Log.Info($"{Operation}: Attempting to refresh token");

            using (var stream = new MemoryStream(Encoding.UTF8.GetBytes(tokenData)))
            {
                try
                {
                    using (var response = Backend.Client.HttpRequest(HttpMethod.POST, refreshSessionUrl, context, stream, "application/x-www-form-urlencoded", request => request.ContentType = "application/x-www-form-urlencoded", false))
                    {
                        using (var responseStream = response.GetResponseStream())
                        {
                            var readStream = responseStream.ReadToEnd();
                            Log.Info($"{Operation}: successfuly received tokens pair");
                            responseData = JsonConvert.DeserializeObject<TokenResponse>(readStream);
                            // The new pair is written to disk before the cookies are added, so the
                            // next LoadTokenInfo reads the refreshed tokens.
                            SaveTokenInfo(responseData);
                            AddCookies(context, responseData.access_token);

                            return responseData;
                        }
                    }
                }
                catch (Exception)
                {

                }
            }

            return responseData;
        }

        /// <summary>
        /// Returns the X-Remote-User-Name header of a 200 response to a GET on baseUri. It returns
        /// null for any other status, for a missing header, or after a logged exception.
        /// </summary>
        private string GetRemoteUserName(WebContext context, string baseUri)
        {
            const string Operation = "NativeBrowserAuthenticationWorker";

            string username = null;

            Log.Info($"{Operation}: Attempting to retrieve remote user name");

            try
            {
                Stopwatch elapsed = Stopwatch.StartNew();

                using (var response = Backend.Client.HttpRequest(HttpMethod.GET, baseUri, context))
                {
                    if (response.StatusCode == HttpStatusCode.OK)
                    {
                        elapsed.Stop();
                        username = response.Headers.Get("X-Remote-User-Name");

                        Log.Info($"{Operation}: Retrieved user name {username}. Elapsed {elapsed.Elapsed}");
                    }
                }
            }
            catch (Exception e)
            {
                Log.Error(e);
            }

            return username;
        }
    }
}
