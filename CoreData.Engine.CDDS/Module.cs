using CoreData.Common;
using CoreData.Engine.CDDS.Client;
using DryIoc;

namespace CoreData.Engine.CDDS
{
	/// <summary>
	/// DryIoc registrator module. The desktop module registers the CDDS service, its subscriber,
	/// the processor, the strategy and the Word classes; this one adds what only this project offers.
	/// </summary>
	public class Module : IDependencyModule
	{
		public void Register(Container container)
		{
			container.Register<ICDDSExecutor, CDDSExecutor>(Reuse.Singleton);
			container.Register<ICDDSClient, CDDSClient>(Reuse.Singleton);
		}
	}
}
