/*
 * Installs, checks and removes the CallbackFS file system driver that ships as a cab file under
 * App.Location, along with its shell icon. DriverOperations is the only public entry point. For
 * install or remove requests made without admin rights, it relaunches App.Path elevated and stops
 * there. Otherwise it reads the driver status, installs the driver if it is missing, requires the
 * service to be running unless it is removing, and uninstalls when asked. A needed reboot or a
 * failure reaches the caller as RestartRequiredException, DriverNotRunningException or
 * DriverException.
 */
using System;
using System.Diagnostics;

using static CoreData.Common.SystemInformation.Runtime;
using CoreData.Common.Utils;
using CoreData.Desktop.Engine.Filesystem;

using log4net;

using Newtonsoft.Json;

using Pri.LongPath;

namespace CoreData.Desktop.Engine.FileSystem
{
    using CoreData.Common.Extensions;

    public class DriverHelper : IDriverHelper
    {
        /// <summary>
        /// Identifies the driver module in every CallbackFileSystem status, install and uninstall
        /// call made here.
        /// </summary>
        private const string DriverGuid = "713CC6CE-B3E2-4fd9-838D-E28F558F6866";
        /// <summary>
        /// Passed unchanged as the flags argument of CallbackFileSystem.Install.
        /// </summary>
        private const uint DriverInstallFlags = 0x00030002;

        /// <summary>
        /// Compared as uint against SERVICE_STATUS.currentState, so any value not listed here falls
        /// through to the default branches below.
        /// </summary>
        private enum SERVICE_STATE : uint
        {
            SERVICE_STOPPED = 1,
            SERVICE_START_PENDING = 2,
            SERVICE_STOP_PENDING = 3,
            SERVICE_RUNNING = 4,
            SERVICE_CONTINUE_PENDING = 5,
            SERVICE_PAUSE_PENDING = 6,
            SERVICE_PAUSED = 7
        }

        private static readonly ILog Log = LogExtensions.GetCurrentClassLogger();
        /// <summary>
        /// Both paths are fixed at construction. Install and uninstall return false without calling
        /// the library if the cab file is absent.
        /// </summary>
        private readonly string _driverPath = Path.Combine(App.Location, "driver", "cbfs.cab");
        private readonly string _iconPath = Path.Combine(App.Location, "coredata.ico");

        public DriverHelper()
        {
        }

        /// <summary>
        /// Any other option yields null, but that never reaches the relaunch, because only install
        /// and remove requests are elevated.
        /// </summary>
        private string OptionsToArgument(DriverOperationsOptions opts)
        {
            switch (opts)
            {
                case DriverOperationsOptions.InstallDriver:
                    return "/installdriver";
                case DriverOperationsOptions.RemoveDriver:
                    return "/uninstalldriver";
                default:
                    return null;
            }
        }

        /// <summary>
        /// Blocks until the elevated child exits, then disposes it. Nothing from the child, such as
        /// its exit code, is passed back to the caller.
        /// </summary>
        private void ExecuteDriverOperationAsAdmin(DriverOperationsOptions opts)
        {
            Log.Debug("Manage driver - Needs elevation");
            // The runas verb makes the shell start the process elevated. If the user declines the
            // prompt, Start throws.
            ProcessStartInfo startProcessInfo = new ProcessStartInfo(App.Path, OptionsToArgument(opts)) { Verb = "runas" };
            Process runAs = new Process { EnableRaisingEvents = true, StartInfo = startProcessInfo };
            Log.Debug("Manage driver - starting elevated process");
            runAs.Start();
            runAs.WaitForExit();
            runAs.Dispose();
            Log.Debug("Manage driver - elevated process finished, finishing.");
        }

        /// <summary>
        /// Returns true for install or remove requests, including ones handed to an elevated
        /// process, and false for any other option. Such other options still install a missing
        /// driver and still require it to be running. Example: InstallDriver run as admin with no
        /// driver present calls InstallDriver; if that reports a reboot and the service is not
        /// running yet, RestartRequiredException is thrown instead of returning.
        /// </summary>
        public bool DriverOperations(DriverOperationsOptions opts)
        {
            bool driverInstalled = false;
            bool reboot = false;
            bool install = opts == DriverOperationsOptions.InstallDriver;
            bool uninstall = opts == DriverOperationsOptions.RemoveDriver;
            if (install || uninstall)
            {
                Log.Debug(install ? "Installing driver" : "Uninstalling driver");
                // Without admin rights the whole operation is delegated to the elevated child, and
                // none of the steps below run in this process.
                if (AdminCheck.IsRunningAsAdmin() == false)
                {
                    ExecuteDriverOperationAsAdmin(opts);
                    return true;
                }
            }

            // Read before any install, so the uninstall branch below acts on the state found on
            // entry.
            bool wasInstalled = IsDriverInstalled(DriverGuid);
            if (!uninstall && wasInstalled == false)
            {
                driverInstalled = InstallDriver(DriverGuid, out reboot);
            }

            // Removal skips this check. For every other option, a driver that is not running stops
            // the caller with an exception. A reboot is reported only when this call just
            // installed the driver and the library asked for one.
            if (!uninstall && !IsDriverRunning(DriverGuid))
            {
                if (driverInstalled && reboot)
                {
                    Log.Info("Driver install requires reboot");
                    throw new RestartRequiredException();
                }
                else
                {
                    Log.Error("Driver not running, exiting...");
                    throw new DriverNotRunningException();
                }
            }

            if (uninstall)
            {
                // wasInstalled comes from IsDriverInstalled, so an installed but stopped driver is
                // still uninstalled.
                if (wasInstalled)
                {
                    // The bool result is not read. A missing cab file leaves reboot false, so this
                    // branch then returns normally.
                    UnInstallDriver(DriverGuid, out reboot);
                    if (reboot)
                    {
                        throw new RestartRequiredException();
                    }
                }
                else
                {
                    Log.Debug("Uninstall driver: driver wasn't installed");
                }
            }
            return install || uninstall;
        }

        /// <summary>
        /// Only isInstalled is returned. The version numbers and the service state are used just
        /// for the log line.
        /// </summary>
        private bool IsDriverInstalled(string guid)
        {
            Log.Debug("Checking if driver installed..");
            bool isInstalled = false;
            int version = 0;
            int minDriverVersion = 0;
            CallbackFS.SERVICE_STATUS status = new CallbackFS.SERVICE_STATUS();
            CallbackFS.CallbackFileSystem.GetModuleStatus(guid, 2, ref isInstalled, ref version, ref minDriverVersion, ref status);
            if (isInstalled)
            {
                string state;
                switch (status.currentState)
                {
                    case (uint)SERVICE_STATE.SERVICE_CONTINUE_PENDING:
                        state = "continue is pending";
                        break;
                    case (uint)SERVICE_STATE.SERVICE_PAUSE_PENDING:
                        state = "pause is pending";
                        break;
                    case (uint)SERVICE_STATE.SERVICE_PAUSED:
                        state = "is paused";
                        break;
                    case (uint)SERVICE_STATE.SERVICE_RUNNING:
                        state = "is running";
                        break;
                    case (uint)SERVICE_STATE.SERVICE_START_PENDING:
                        state = "is starting";
                        break;
                    case (uint)SERVICE_STATE.SERVICE_STOP_PENDING:
                        state = "is stopping";
                        break;
                    case (uint)SERVICE_STATE.SERVICE_STOPPED:
                        state = "is stopped";
                        break;
                    default:
                        state = "in undefined state";
                        break;
                }
                // Each int holds two 16-bit halves: shifting gives the high half and masking the
                // low half, so a version of 0x00050002 logs as 5.2.
                Log.Info(string.Format("Driver (ver {0}.{1}.{2}.{3}) installed, service {4}", version >> 16, version & 0xFFFF, minDriverVersion >> 16, minDriverVersion & 0xFFFF, state));
            }
            else
            {
                Log.Error("Driver not installed!");
            }
            return isInstalled;
        }

        /// <summary>
        /// Removes the icon first, logging and ignoring any icon error, then removes the driver.
        /// Only a driver failure is raised, as a DriverException wrapping the library error.
        /// needReboot reflects the driver step alone; the icon's reboot flag is not used.
        /// </summary>
        private bool UnInstallDriver(string guid, out bool needReboot)
        {
            uint rebootNeeded = 0;
            needReboot = false;
            FileInfo driverFileInfo = new FileInfo(_driverPath);
            if (!driverFileInfo.Exists)
            {
                Log.Warn("Driver file: " + _driverPath + " doesn't exist!");
                return false;
            }
            Log.Debug("Uninstalling driver " + _driverPath);
            bool iconInstallationRequiresReboot = false;
            try
            {
                CallbackFS.CallbackFileSystem.UninstallIcon("CoreDataIcon", ref iconInstallationRequiresReboot);
            }
            catch (CallbackFS.ECBFSError ecbfsIconError)
            {
                Log.Warn($"Failed to uninstall CoreData icon", ecbfsIconError);
            }
            try
            {
                CallbackFS.CallbackFileSystem.Uninstall(_driverPath, guid, "", ref rebootNeeded);
            }
            catch (CallbackFS.ECBFSError ecbfsError)
            {
                throw new DriverException("Unable to uninstall driver: " + _driverPath, ecbfsError);
            }
            needReboot = rebootNeeded != 0;
            if (needReboot)
            {
                Log.Info("Computer reboot is required");
            }
            return true;
        }

        /// <summary>
        /// Installs the icon, then the driver. Unlike uninstall, a driver failure is logged and
        /// returned as false rather than thrown. needReboot ends up true if either step asked for
        /// it, because the driver's result is ORed into the flag that the icon step set.
        /// </summary>
        private bool InstallDriver(string guid, out bool needReboot)
        {
            needReboot = false;
            Log.Info("Installing CBFS: " + _driverPath + System.Environment.NewLine + _iconPath);
            FileInfo driverFileInfo = new FileInfo(_driverPath);
            if (!driverFileInfo.Exists)
            {
                Log.Warn("Driver file: " + _driverPath + " doesn't exist!");
                return false;
            }


            try
            {
                CallbackFS.CallbackFileSystem.InstallIcon(_iconPath, "CoreDataIcon", ref needReboot);
            }
            catch (CallbackFS.ECBFSError ecbfsIconError)
            {
                Log.Warn($"CoreData icon could no be installed from {_iconPath}", ecbfsIconError);
            }

            uint rebootNeeded = 0;

            try
            {
                CallbackFS.CallbackFileSystem.Install(_driverPath, guid, "", false, DriverInstallFlags, ref rebootNeeded);
                needReboot = needReboot || rebootNeeded != 0;
            }
            catch (CallbackFS.ECBFSError ecbfsError)
            {
                Log.Error("Unable to install driver: " + _driverPath, ecbfsError);
                return false;
            }
            return true;
        }

        /// <summary>
        /// Returns true only for the running and start-pending states. Every other listed state, an
        /// unknown value, or a module that is not installed counts as not running.
        /// </summary>
        private bool IsDriverRunning(string guid)
        {
            Log.Debug("Checking if driver is running..");
            bool isInstalled = false;
            int version = 0;
            int minDriverVersion = 0;
            CallbackFS.SERVICE_STATUS status = new CallbackFS.SERVICE_STATUS();
            CallbackFS.CallbackFileSystem.GetModuleStatus(guid, 2, ref isInstalled, ref version, ref minDriverVersion, ref status);
            if (isInstalled == false)
            {
                Log.Error("Driver is not running because it's not installed");
                return false;
            }

            switch (status.currentState)
            {
                case (uint)SERVICE_STATE.SERVICE_CONTINUE_PENDING:
                case (uint)SERVICE_STATE.SERVICE_PAUSE_PENDING:
                case (uint)SERVICE_STATE.SERVICE_PAUSED:
                case (uint)SERVICE_STATE.SERVICE_STOP_PENDING:
                case (uint)SERVICE_STATE.SERVICE_STOPPED:
                    {
                        // currentState is logged as its raw number, not as the enum name.
                        Log.Error($"Driver is not running: {status.currentState}");
                        return false;
                    }
                case (uint)SERVICE_STATE.SERVICE_RUNNING:
                case (uint)SERVICE_STATE.SERVICE_START_PENDING:
                    {
                        Log.Info($"Driver is running: {status.currentState}");
                        return true;
                    }
            }
            Log.Error("Driver is not running: unknown state");
            return false;
        }
    }
}
