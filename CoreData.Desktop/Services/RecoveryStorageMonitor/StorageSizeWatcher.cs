/*
 * Turns file system activity on the recovery drive into free-space notifications. Start waits
 * until the recovery store has a root directory, then watches the drive tree for creations, size
 * changes and renames. Each event reads the drive's available free bytes and raises
 * FreeSizeChanged with them. Stop disables the watcher and detaches the handlers.
 */
using CoreData.Desktop.Engine.Filesystem;
using System;
using System.IO;
using System.Threading.Tasks;

namespace CoreData.Desktop.Services.RecoveryStorageMonitor
{
	public class StorageSizeWatcher : IStorageSizeWatcher
	{
		private const int RootDirCheckInterval = 1000;

		#region Constructors

		public StorageSizeWatcher(ILocalRecoveryStore localRecoveryStore)
		{
			_localRecoveryStore = localRecoveryStore;
			_fileSystemWatcher = new FileSystemWatcher();
		}

		#endregion

		#region IStorageSizeWatcher Members

		public async Task<bool> Start()
		{
			// Polls once a second with no cancellation, so Start does not finish until
			// RootDirectory is non-empty.
			while (string.IsNullOrEmpty(_localRecoveryStore.RootDirectory))
			{
				await Task.Delay(RootDirCheckInterval).ConfigureAwait(false);
			}
			// The watched path is RecoveryDrive, not RootDirectory, and subdirectories are
			// included.
			_fileSystemWatcher.Path = _localRecoveryStore.RecoveryDrive;
			_fileSystemWatcher.IncludeSubdirectories = true;
			_fileSystemWatcher.NotifyFilter = NotifyFilters.Size;
			_fileSystemWatcher.Created += FileSystemSizeChanged;
			_fileSystemWatcher.Changed += FileSystemSizeChanged;
			_fileSystemWatcher.Renamed += FileSystemSizeChanged;

			_fileSystemWatcher.EnableRaisingEvents = true;
			return true;
		}

		public bool Stop()
		{
			_fileSystemWatcher.EnableRaisingEvents = false;
			_fileSystemWatcher.Created -= FileSystemSizeChanged;
			_fileSystemWatcher.Changed -= FileSystemSizeChanged;
			_fileSystemWatcher.Renamed -= FileSystemSizeChanged;
			return true;
		}

		public event EventHandler<long> FreeSizeChanged;

		protected virtual void RaiseSizeChanged(long freeSpace)
		{
			FreeSizeChanged?.Invoke(this, freeSpace);
		}

		private void FileSystemSizeChanged(object sender, FileSystemEventArgs e)
		{
			// Reports the whole drive's available free space, not the size of the changed file, so
			// every event carries the current total.
			var recoveryDriveInfo = new DriveInfo(_localRecoveryStore.RecoveryDrive);
			RaiseSizeChanged(recoveryDriveInfo.AvailableFreeSpace);
		}

		#endregion

		#region Private variables

		private readonly ILocalRecoveryStore _localRecoveryStore;
		private readonly FileSystemWatcher _fileSystemWatcher;

		#endregion
	}
}
