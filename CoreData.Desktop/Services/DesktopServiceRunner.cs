/*
 * Hands the base runner the configuration and the update, CDDS, connection-health, memory-manager
 * and recovery-storage-monitor services, in that order; the runner adds no behaviour of its own.
 */
using CoreData.Common.Config;
using CoreData.Common.Services;
using CoreData.Desktop.Services.RecoveryStorageMonitor;
using CoreData.Engine.CDDS;

namespace CoreData.Desktop.Services
{
	public class DesktopServiceRunner :
		BaseServiceRunner
	{
		public DesktopServiceRunner(IConfiguration configuration, IUpdateService updateService, ICDDSService cddsService,
			IConnectionHealthMonitorService connectionHealthMonitorService, IMemoryManagerService memoryManagerService, IRecoveryStorageMonitorService recoveryStorageMonitorService) :
			base(configuration, new IService[] { updateService, cddsService, connectionHealthMonitorService, memoryManagerService, recoveryStorageMonitorService })
		{
		}
	}
}
