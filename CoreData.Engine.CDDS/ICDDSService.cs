using CoreData.Common.Services;

namespace CoreData.Engine.CDDS
{
	/// <summary>
	/// The local request server, started and stopped by the service runner.
	/// </summary>
	public interface ICDDSService : IService
	{
	}
}
