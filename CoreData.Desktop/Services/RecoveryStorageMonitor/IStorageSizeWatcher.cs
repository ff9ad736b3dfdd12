/*
 * Watcher that can be started and stopped and raises the free byte count when it changes.
 */
using System;
using System.Threading.Tasks;

namespace CoreData.Desktop.Services.RecoveryStorageMonitor
{
    public interface IStorageSizeWatcher
    {
        Task<bool> Start();
        bool Stop();
        event EventHandler<long> FreeSizeChanged;
    }
}
