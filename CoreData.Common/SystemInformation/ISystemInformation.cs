using System.Reflection;

namespace CoreData.Common.SystemInformation
{
    public interface ISystemInformation
    {
        string DotNetVersion { get; }
        string WindowsVersion { get; }
        string WindowsUserAgent { get; }
        string PlatformBitness { get; }
        string HardwareId { get; }

        /// <summary>
        /// True when this version has not yet recorded a login (LastLoginVersion differs).
        /// </summary>
        bool FirstLogin { get; }

        string GetAppDisplayVersion();

        /// <summary>
        /// A null assembly means the program's main assembly.
        /// </summary>
        string GetAppVersion(Assembly assembly = null);

        string GetAssemblyTitle(Assembly assembly = null);

        string GetUserAgent(Assembly assembly, string externalUserAgent);
    }
}
