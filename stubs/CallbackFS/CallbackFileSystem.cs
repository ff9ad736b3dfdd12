// Stand-in for the kernel file-system driver's .NET front class (a device driver, not to be had here): the
// static install/status calls answer as an installed, running driver of this process, the storage and mount
// calls keep the mounted state, and while mounted the volume is served over HTTP on the loopback
// (see CallbackFileSystem.Kernel.cs). No licence key is asked for or kept.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Threading;

namespace CallbackFS
{
    public partial class CallbackFileSystem
    {
        private const uint StateStopped = 1, StateRunning = 4;
        private static readonly HashSet<string> Uninstalled = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        private static readonly Dictionary<string, string> Icons = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        private static string _product;

        private readonly object _sync = new object();
        private readonly List<string> _mountingPoints = new List<string>();
        private HttpListener _listener;

        public CbFsMountEvent OnMount { get; set; }
        public CbFsMountEvent OnUnmount { get; set; }
        public CbFsGetVolumeSizeEvent OnGetVolumeSize { get; set; }
        public CbFsGetVolumeLabelEvent OnGetVolumeLabel { get; set; }
        public CbFsGetVolumeIdEvent OnGetVolumeId { get; set; }
        public CbFsOpenFileEvent OnCreateFile { get; set; }
        public CbFsOpenFileEvent OnOpenFile { get; set; }
        public CbFsFileHandleEvent OnCleanupFile { get; set; }
        public CbFsFileHandleEvent OnCloseFile { get; set; }
        public CbFsGetFileInfoEvent OnGetFileInfo { get; set; }
        public CbFsEnumerateDirectoryEvent OnEnumerateDirectory { get; set; }
        public CbFsCloseDirectoryEnumerationEvent OnCloseDirectoryEnumeration { get; set; }
        public CbFsReadFileEvent OnReadFile { get; set; }
        public CbFsWriteFileEvent OnWriteFile { get; set; }
        public CbFsSetSizeEvent OnSetAllocationSize { get; set; }
        public CbFsSetSizeEvent OnSetEndOfFile { get; set; }
        public CbFsSetFileAttributesEvent OnSetFileAttributes { get; set; }
        public CbFsFileEvent OnFlushFile { get; set; }
        public CbFsIsDirectoryEmptyEvent OnIsDirectoryEmpty { get; set; }
        public CbFsCanFileBeDeletedEvent OnCanFileBeDeleted { get; set; }
        public CbFsFileEvent OnDeleteFile { get; set; }
        public CbFsRenameOrMoveFileEvent OnRenameOrMoveFile { get; set; }

        /// <summary>Bytes per sector, the unit of OnGetVolumeSize.</summary>
        public int SectorSize { get; set; } = 512;
        public bool StoragePresent { get; private set; }
        public bool Active { get; private set; }
        public int MountingPointCount { get { lock (_sync) return _mountingPoints.Count; } }

        /// <summary>The driver is this process's stand-in: installed unless uninstalled here; its version is this assembly's.</summary>
        public static void GetModuleStatus(string productName, uint module, ref bool installed, ref int fileVersionHigh, ref int fileVersionLow, ref SERVICE_STATUS serviceStatus)
        {
            lock (Uninstalled) installed = !Uninstalled.Contains(productName);
            var version = typeof(CallbackFileSystem).Assembly.GetName().Version;
            fileVersionHigh = (version.Major << 16) | version.Minor;
            fileVersionLow = (Math.Max(version.Build, 0) << 16) | Math.Max(version.Revision, 0);
            serviceStatus.currentState = installed ? StateRunning : StateStopped;
        }

        /// <summary>
        /// The supportPnP, pathToInstall and modulesToInstall arguments are ignored here; only the
        /// package file's existence is checked, whereas the library's Install puts the driver
        /// modules on the system.
        /// </summary>
        public static void Install(string cabFileName, string productName, string pathToInstall, bool supportPnP, uint modulesToInstall, ref uint rebootNeeded)
        {
            if (!File.Exists(cabFileName)) throw new ECBFSError("Driver package not found: " + cabFileName, 2);
            lock (Uninstalled) Uninstalled.Remove(productName);
            // A reboot is never reported by this stub, while the library's installer can ask for
            // one after putting in the driver.
            rebootNeeded = 0;
        }

        public static void Uninstall(string cabFileName, string productName, string installedPath, ref uint rebootNeeded)
        {
            lock (Uninstalled) Uninstalled.Add(productName);
            rebootNeeded = 0;
        }

        public static void InstallIcon(string iconPath, string iconId, ref bool rebootNeeded)
        {
            if (!File.Exists(iconPath)) throw new ECBFSError("Icon file not found: " + iconPath, 2);
            lock (Icons) Icons[iconId] = iconPath;
            rebootNeeded = false;
        }

        public static void UninstallIcon(string iconId, ref bool rebootNeeded)
        {
            lock (Icons) Icons.Remove(iconId);
            rebootNeeded = false;
        }

        /// <summary>Binds the process to the installed driver; storage calls fail with code 21 before it.</summary>
        public static void Initialize(string productName)
        {
            lock (Uninstalled)
            {
                if (Uninstalled.Contains(productName)) throw new ECBFSError("Driver is not installed: " + productName, 1060);
            }
            _product = productName;
        }

        public void CreateStorage()
        {
            lock (_sync)
            {
                if (_product == null) throw new ECBFSError(ECBFSError.errNotInitialized, 21);
                if (StoragePresent) throw new ECBFSError(ECBFSError.errStorageIsActive, 170);
                StoragePresent = true;
            }
        }

        /// <summary>
        /// The flags and authenticationId arguments are ignored and the point is only recorded in a
        /// list, whereas the library creates the mounting point in the system with them.
        /// </summary>
        public void AddMountingPoint(string mountingPoint, uint flags, object authenticationId)
        {
            lock (_sync)
            {
                if (!StoragePresent) throw new ECBFSError(ECBFSError.errStorageNotActive, 21);
                if (_mountingPoints.Contains(mountingPoint)) throw new ECBFSError("Mounting point exists: " + mountingPoint, 183);
                _mountingPoints.Add(mountingPoint);
            }
        }

        public void DeleteMountingPoint(int index)
        {
            lock (_sync)
            {
                if (index < 0 || index >= _mountingPoints.Count) throw new ECBFSError(ECBFSError.errInvalidMountingPointIndex, 87);
                _mountingPoints.RemoveAt(index);
            }
        }

        /// <summary>Calls OnMount and starts serving the volume; a port already taken fails with code 170.</summary>
        public void MountMedia(int timeout)
        {
            // The timeout argument is ignored here, whereas the library hands it to the driver for
            // its operations.
            lock (_sync)
            {
                if (!StoragePresent) throw new ECBFSError(ECBFSError.errStorageNotActive, 21);
                if (Active) throw new ECBFSError(ECBFSError.errStorageIsActive, 170);
                var listener = new HttpListener();
                listener.Prefixes.Add(Prefix);
                try
                {
                    listener.Start();
                }
                catch (Exception e) when (e is HttpListenerException || e is System.Net.Sockets.SocketException)
                {
                    throw new ECBFSError("Cannot serve the volume at " + Prefix + ": " + e.Message, 170);
                }
                try
                {
                    OnMount?.Invoke(this);
                }
                catch
                {
                    listener.Close();
                    throw;
                }
                _listener = listener;
                Active = true;
                new Thread(() => Listen(listener)) { IsBackground = true, Name = "Volume " + Prefix }.Start();
            }
        }

        /// <summary>Stops serving and calls OnUnmount; while requests hold files open it fails with code 170 unless forced.</summary>
        public void UnmountMedia(bool forceUnmount)
        {
            lock (_sync)
            {
                if (!Active) throw new ECBFSError(ECBFSError.errStorageNotActive, 21);
                lock (_open)
                {
                    if (_open.Count > 0 && !forceUnmount) throw new ECBFSError("The volume is in use", 170);
                }
                Active = false;
                _listener.Close();
                _listener = null;
                OnUnmount?.Invoke(this);
            }
        }

        /// <summary>Drops the storage and its mounting points; a mounted one is unmounted only when forced.</summary>
        public void DeleteStorage(bool forceUnmount)
        {
            lock (_sync)
            {
                if (Active)
                {
                    if (!forceUnmount) throw new ECBFSError(ECBFSError.errStorageIsActive, 170);
                    // UnmountMedia runs with force, so files that requests still hold open do not
                    // stop the drop, and OnUnmount is still called before the mounting points are
                    // cleared.
                    UnmountMedia(true);
                }
                _mountingPoints.Clear();
                StoragePresent = false;
            }
        }

        /// <summary>Tells the system that an entry changed; nothing outside caches listings here, so it is only traced.</summary>
        public void NotifyDirectoryChange(string fileName, CbFsNotifyFileAction action)
        {
            if (Active) Trace.WriteLine($"Directory change {action}: {fileName}");
        }
    }
}
