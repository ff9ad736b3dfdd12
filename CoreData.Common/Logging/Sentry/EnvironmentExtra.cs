/*
 * Holds the machine and runtime details that SentryAppender attaches as extra data to each Sentry
 * event. The machine name is captured once in the constructor. The other values are read again
 * from the system-information source each time they are accessed.
 */
using System;
using CoreData.Common.SystemInformation;

namespace CoreData.Common.Logging.Sentry
{
    public class EnvironmentExtra
    {
        private readonly ISystemInformation _systemInformation;
        private readonly IMainAssemblyInfo _mainAssemblyInfo;

        public EnvironmentExtra(ISystemInformation systemInformation, IMainAssemblyInfo mainAssemblyInfo)
        {
            _systemInformation = systemInformation;
            _mainAssemblyInfo = mainAssemblyInfo;
            MachineName = Environment.MachineName;
        }

        public string MachineName { get; }
        public string Version => _systemInformation.DotNetVersion;
        public string OsVersion => _systemInformation.WindowsVersion;
        public string OsInfo => _systemInformation.WindowsUserAgent;
        public string UserAgent => _systemInformation.GetUserAgent(_mainAssemblyInfo.Assembly, _mainAssemblyInfo.ExternalUserAgent);
    }
}
