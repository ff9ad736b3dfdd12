using CoreData.Common.Services;

namespace CoreData.Outlook.Addin.Services
{
	/// <summary>
	/// The add-in's own registration of the connection health subscriber.
	/// </summary>
	public interface IOutlookConnectionHealthSubscriber : IConnectionHealthSubscriber
	{
	}
}
