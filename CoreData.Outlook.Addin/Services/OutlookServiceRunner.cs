using CoreData.Common.Config;
using CoreData.Common.Services;

namespace CoreData.Outlook.Addin.Services
{
	/// <summary>
	/// The add-in's background services: the update check and the connection monitor.
	/// </summary>
	public class OutlookServiceRunner :
		BaseServiceRunner
	{
		public OutlookServiceRunner(IConfiguration configuration, IUpdateService updateService,
			IConnectionHealthMonitorService connectionHealthMonitorService) :
			base(configuration, new IService[] { updateService, connectionHealthMonitorService })
		{
		}
	}
}
