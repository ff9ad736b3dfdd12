/*
 * Lets the base service handle a CDDS request only when the request's origin matches this client's
 * server URL and user. The user is the client's remote user name when that is non-empty, otherwise
 * the configured username, and IsEqualOriginConnections does the comparison.
 */
using CoreData.Common;
using CoreData.Common.Config;
using CoreData.Common.Reporters;
using CoreData.Common.Services;
using CoreData.Desktop.Engine.Client;
using CoreData.Engine.CDDS;

namespace CoreData.Desktop.Services
{
	public sealed class CDDSService :
		CDDSServiceBase<ICDDSSubscriber>
	{
		private readonly ICoreDataClient _coreDataClient;

		public CDDSService(IAppActivityToken appActivityToken, IConfiguration configuration,
			ICDDSSubscriber subscriber, ICoreDataClient coreDataClient, IBubbleProvider bubbleProvider) :
			base(appActivityToken, configuration, subscriber, bubbleProvider)
		{
			_coreDataClient = coreDataClient;
		}

		protected override bool IsRequestCanBeProcessed(CDDSRequest request)
		{
			var username = !string.IsNullOrEmpty(_coreDataClient.RemoteUserName) ?
				_coreDataClient.RemoteUserName :
				Configuration.Username;

			return request.IsEqualOriginConnections(Configuration.Url, username);
		}
	}
}
