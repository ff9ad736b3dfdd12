namespace CoreData.Common.Services
{
    using System.Diagnostics;

    /// <summary>Class represents the results of version update check.</summary>
    /// <seealso cref="CoreData.Common.Services.IDisplayInfo" />
    [DebuggerDisplay("{DisplayInfo}")]
    public class UpdateCheckResult : IDisplayInfo
    {
        /// <summary>Initializes a new instance of the <see cref="UpdateCheckResult"/> class.</summary>
        /// <param name="currentVersion">The current version.</param>
        /// <param name="latest">The latest.</param>
        /// <param name="updateUrl">The update URL.</param>
        public UpdateCheckResult(System.Version currentVersion, SystemInformation.VersionInfo latest, string updateUrl)
        {
            // Both strings must parse as System.Version, otherwise the constructor throws.
            var latestVersion = new System.Version(latest.version);
            var minVersion = new System.Version(latest.minVersion);
            // This is true when the feed version is not newer than the current one. For example,
            // feed 2.1 with current 2.1 gives true.
            this.IsRunningLatestVersion = latestVersion <= currentVersion;
            this.IsLatestImportant = latest.important;
            // This is true when the current version is below the feed's minimum. For example,
            // current 1.9 with minimum 2.0 gives true.
            this.IsLatestMinorGreater = currentVersion < minVersion;
            this.UpdateUrl = updateUrl;
        }

        /// <summary>Gets a value indicating whether this instance is running latest version.</summary>
        public bool IsRunningLatestVersion { get; }

        /// <summary>Gets a value indicating whether this instance is latest important.</summary>
        public bool IsLatestImportant { get; }

        /// <summary>Gets a value indicating whether this instance is latest minor greater.</summary>
        public bool IsLatestMinorGreater { get; }

        /// <summary>Gets the update URL.</summary>
        public string UpdateUrl { get; }

        /// <summary>Gets the display information.</summary>
        public string DisplayInfo =>
            $"IsRunningLatestVersion: {this.IsRunningLatestVersion}"
            + $"; IsLatestImportant: {this.IsLatestImportant}"
            + $"; IsLatestMinorGreater: {this.IsLatestMinorGreater}"
            + $"; UpdateUrl: {this.UpdateUrl}";
    }
}
