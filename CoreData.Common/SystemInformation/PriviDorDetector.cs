using System;
using System.IO;
using System.Linq;
using CoreData.Common.Extensions;
using CoreData.Common.Registry;
using log4net;
using Microsoft.Win32;

namespace CoreData.Common.SystemInformation
{
    public class PriviDorDetector : IPriviDorDetector
    {
        private static readonly ILog Log = LogExtensions.GetCurrentClassLogger();

        /// <summary>
        /// Order matters: the 64-bit view is probed first and the first view with an existing
        /// executable wins.
        /// </summary>
        private static readonly RegistryView[] RegistryViews = { RegistryView.Registry64, RegistryView.Registry32 };

        private const string InstallRegistryKey = @"SOFTWARE\CoreData Solutions ehf\CoreData Desktop";
        private const string InstallFolderValueName = "InstallFolder";

        private readonly IRegistryValueReader _registryValueReader;
        private readonly IProcessLister _processLister;

        public PriviDorDetector(IRegistryValueReader registryValueReader, IProcessLister processLister)
        {
            _registryValueReader = registryValueReader;
            _processLister = processLister;
        }

        private static string ProcessName => "PriviDor";
        private static string ExecutableFileName => ProcessName + ".exe";

        public bool IsInstalled
        {
            get
            {
                // Check both the native (64-bit) and 32-bit registry views so a 32-bit-on-64-bit
                // installation is detected too, with the 64-bit view first.
                foreach (var view in RegistryViews)
                {
                    var installFolder = _registryValueReader.ReadString(RegistryHive.LocalMachine, view, InstallRegistryKey, InstallFolderValueName);
                    // An empty or whitespace folder counts the same as a missing entry, so the
                    // next view is tried.
                    if (string.IsNullOrWhiteSpace(installFolder))
                    {
                        continue;
                    }

                    // A registry entry alone is not enough, because it can outlive an uninstalled
                    // or moved executable.
                    if (ExecutableExists(installFolder))
                    {
                        return true;
                    }

                    Log.Debug($@"CoreData Desktop registry entry found in the {view} view, but '{ExecutableFileName}' is missing under '{installFolder}'.");
                }

                return false;
            }
        }

        public bool IsRunning
        {
            get
            {
                // This process can run in a Remote Desktop session while the user's CoreData
                // Desktop runs in the console session (or the reverse).
                // Only a desktop in the same Windows session as this process is treated as running.
                var currentSessionId = _processLister.CurrentSessionId;
                // A negative id means the current session could not be read, and then the desktop
                // is reported as not running rather than matching any session.
                if (currentSessionId < 0)
                {
                    return false;
                }

                var processSessionIds = _processLister.GetSessionIds(ProcessName);
                // An empty list, including one returned after an enumeration failure, gives false.
                return processSessionIds.Any(sessionId => sessionId == currentSessionId);
            }
        }

        /// <summary>
        /// Running is checked first so that a running desktop is reported as Running even when the
        /// registry entry or executable cannot be found.
        /// </summary>
        public PriviDorState Detect()
        {
            if (IsRunning)
            {
                return PriviDorState.Running;
            }

            if (IsInstalled)
            {
                return PriviDorState.Installed;
            }

            return PriviDorState.NotInstalled;
        }

        /// <summary>
        /// Probes the filesystem for the desktop executable under the installation folder.
        /// </summary>
        protected virtual bool ExecutableExists(string installFolder)
        {
            try
            {
                // Path.Combine and File.Exists do not throw for a missing file. The catch covers
                // folder strings that Path.Combine rejects, such as ones with invalid characters.
                return File.Exists(Path.Combine(installFolder, ExecutableFileName));
            }
            catch (Exception ex)
            {
                Log.Debug($"Unable to probe '{installFolder}' for '{ExecutableFileName}': {ex.Message}");
                return false;
            }
        }
    }
}
