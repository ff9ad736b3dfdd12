namespace CoreData.Common.Services
{
    using System;
    using System.Collections.Generic;
    using System.Net;
    using System.Reflection;
    using System.Threading.Tasks;
    using Config;
    using log4net;
    using Newtonsoft.Json;
    using SystemInformation;

    /// <summary>Provider to retrieve version update information (download, update URL, Log URL etc.)</summary>
    /// <seealso cref="CoreData.Common.Services.IUpdateInfoProvider" />
    public abstract class UpdateInfoProvider : IUpdateInfoProvider
    {
        private static readonly ILog Log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        private readonly IConfiguration _configuration;

        /// <summary>Gets the system information.</summary>
        protected readonly ISystemInformation SystemInformation;

        /// <summary>Initializes a new instance of the <see cref="UpdateInfoProvider"/> class.</summary>
        /// <param name="configuration">The configuration.</param>
        /// <param name="systemInformation">The system information.</param>
        protected UpdateInfoProvider(IConfiguration configuration, ISystemInformation systemInformation)
        {
            this._configuration = configuration;
            this.SystemInformation = systemInformation;
        }

        /// <summary>Gets the version key.</summary>
        /// <value>The version key.</value>
        public abstract string VersionKey { get; }

        /// <summary>Gets the assembly.</summary>
        /// <value>The assembly.</value>
        protected abstract Assembly Assembly { get; }

        /// <summary>Forces the check for updates.</summary>
        /// <returns></returns>
        public UpdateCheckResult ForceCheckForUpdates()
        {
            Log.InfoFormat("Check for update task forced");
            try
            {
                // This blocks the calling thread until the check finishes.
                var checkUpdatesTask = this.CheckForUpdatesAsync();

                return checkUpdatesTask.Result;
            }
            catch (Exception e)
            {
                Log.Error("Check for update task failed", e);
                // Failures, including exceptions wrapped by Result, are logged and turned into
                // null.
                return null;
            }
        }

        /// <summary>Checks for updates asynchronous.</summary>
        /// <returns>Update check result</returns>
        public async Task<UpdateCheckResult> CheckForUpdatesAsync()
        {
            SystemInformation.VersionInfo latest;
            try
            {
                // Any network, parse or missing-key failure, or a feed version that does not parse,
                // gives a null result instead of an exception.
                latest = await this.GetLatestVersion().ConfigureAwait(false);

                // This is the running assembly's version, and it is passed in as the current version.
                var currentVersion = new Version(this.SystemInformation.GetAppVersion(this.Assembly));
                // Subclasses can rewrite the download URL through TransformUpdateUrl.
                var updateUrl = this.TransformUpdateUrl(latest.binary);
                return new UpdateCheckResult(currentVersion, latest, updateUrl);
            }
            catch (Exception e)
            {
                Log.WarnFormat("Unable to retrieve latest CoreData version. {0}", e);
                return null;
            }
        }

        /// <summary>Transforms the update URL.</summary>
        /// <param name="updateUrl">The update URL.</param>
        /// <returns>Trnasformed update URL</returns>
        protected virtual string TransformUpdateUrl(string updateUrl)
        {
            return updateUrl;
        }

        /// <summary>Gets the latest version.</summary>
        /// <returns>Latest version information</returns>
        /// <exception cref="T:Newtonsoft.Json.JsonSerializationException">" was missing from server response</exception>
        private async Task<SystemInformation.VersionInfo> GetLatestVersion()
        {
            var request = WebRequest.Create(this._configuration.VersionUrl);

            using (var response = await request.GetResponseAsync().ConfigureAwait(false))
            using (var stream = response.GetResponseStream())
            {
                // The response is a JSON object keyed by product. Only the entry for VersionKey is
                // used.
                var result = JsonConvert.DeserializeObject<Dictionary<string, SystemInformation.VersionInfo>>(WebExtensions.ReadToEnd(stream));
                // A missing key is raised as a serialization error, and CheckForUpdatesAsync turns
                // that into null.
                if (!result.ContainsKey(this.VersionKey))
                {
                    throw new JsonSerializationException(this.VersionKey + " was missing from server response");
                }

                return result[this.VersionKey];
            }
        }
    }
}
