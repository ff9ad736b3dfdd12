using System;
using System.Reflection;
using System.Runtime.InteropServices;
using CoreData.Common.Config;

namespace CoreData.Common.SystemInformation
{
    public class SystemInformationUtility : ISystemInformation
    {
        private readonly IConfiguration _configuration;
        private readonly IHardwareIdProvider _hardwareIdProvider;

        public SystemInformationUtility(IConfiguration configuration, IHardwareIdProvider hardwareIdProvider)
        {
            _configuration = configuration;
            _hardwareIdProvider = hardwareIdProvider;
        }

        public string DotNetVersion => RuntimeInformation.FrameworkDescription;

        public string WindowsVersion => Environment.OSVersion.VersionString;

        /// <summary>
        /// The OS part of a browser user agent, e.g. "Windows NT 10.0; Win64; x64".
        /// </summary>
        public string WindowsUserAgent
        {
            get
            {
                var version = Environment.OSVersion.Version;
                return $"Windows NT {version.Major}.{version.Minor}" + (Environment.Is64BitOperatingSystem ? "; Win64; x64" : string.Empty);
            }
        }

        public string PlatformBitness => Environment.Is64BitOperatingSystem ? "x64" : "x86";

        public string HardwareId => _hardwareIdProvider.HardwareId;

        public bool FirstLogin => !string.Equals(_configuration.LastLoginVersion, GetAppVersion(), StringComparison.Ordinal);

        public string GetAppDisplayVersion()
        {
            var version = MainOr(null).GetName().Version;
            return $"{version.Major}.{version.Minor}.{version.Build}";
        }

        public string GetAppVersion(Assembly assembly = null) => MainOr(assembly).GetName().Version.ToString();

        public string GetAssemblyTitle(Assembly assembly = null)
        {
            assembly = MainOr(assembly);
            var title = assembly.GetCustomAttribute<AssemblyTitleAttribute>()?.Title;
            return string.IsNullOrEmpty(title) ? assembly.GetName().Name : title;
        }

        /// <summary>
        /// e.g. "CoreData Desktop/2.1.0.0 (Windows NT 10.0; Win64; x64) Outlook/16.0".
        /// </summary>
        public string GetUserAgent(Assembly assembly, string externalUserAgent)
        {
            var userAgent = $"{GetAssemblyTitle(assembly)}/{GetAppVersion(assembly)} ({WindowsUserAgent})";
            return string.IsNullOrEmpty(externalUserAgent) ? userAgent : userAgent + " " + externalUserAgent;
        }

        private static Assembly MainOr(Assembly assembly) => assembly ?? Runtime.App.Assembly;
    }
}
