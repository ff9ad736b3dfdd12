using CoreData.Common.SystemInformation;
using System.Reflection;

namespace CoreData.Desktop
{
    /// <summary>
    /// Desktop main assembly information.
    /// </summary>
    public class DesktopMainAssemblyInfo : IMainAssemblyInfo
    {
        /// <summary>
        /// Gets or sets the external user agent.
        /// </summary>
        public string ExternalUserAgent { get; set; }

        /// <summary>
        /// Gets the assembly.
        /// </summary>
        public Assembly Assembly => typeof(DesktopMainAssemblyInfo).Assembly;
    }
}
