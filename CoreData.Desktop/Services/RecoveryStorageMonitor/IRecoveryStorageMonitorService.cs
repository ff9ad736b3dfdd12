/*
 * Disposable service whose ThresholdExceeded says whether recovery storage is running low.
 */
using CoreData.Common.Services;
using System;

namespace CoreData.Desktop.Services.RecoveryStorageMonitor
{
    public interface IRecoveryStorageMonitorService : IService, IDisposable
    {
        bool ThresholdExceeded { get;}
    }
}
