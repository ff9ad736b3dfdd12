using CoreData.Common.Services;

namespace CoreData.Outlook.Addin.Services
{
	/// <summary>
	/// The add-in's own registration of the update subscriber.
	/// </summary>
	public interface IOutlookUpdateSubscriber : IUpdateSubscriber
	{
	}
}
