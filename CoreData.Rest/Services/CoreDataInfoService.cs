using System;
using CoreData.Rest.Contracts;

namespace CoreData.Rest.Services
{
    /// <summary>
    /// The server's versions, read once from api/v2/version/ and again after Reset.
    /// </summary>
    public class CoreDataInfoService : ICoreDataInfoService
    {
        private readonly ICoreDataBackend _backend;
        private CoreDataVersion _versions;

        public CoreDataInfoService(ICoreDataBackend backend)
        {
            _backend = backend;
        }

        private CoreDataVersion Versions => _versions ?? (_versions = _backend.GetVersions());

        public void Reset()
        {
            _versions = null;
        }

        /// <summary>
        /// A version the server names no minimum for, or that cannot be compared, is supported.
        /// </summary>
        public bool IsSupportedVersion(CoreDataVersions key, string version, out string minVersion)
        {
            minVersion = Versions.GetMinimumVersion(key);
            return !Version.TryParse(minVersion, out var min) || !Version.TryParse(version, out var current) || current >= min;
        }

        public string ApiVersion => Versions.ApiVersion;
    }
}
