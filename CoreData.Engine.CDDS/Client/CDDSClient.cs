using System.Reflection;
using CoreData.Common.Config;

namespace CoreData.Engine.CDDS.Client
{
	/// <summary>
	/// Outside a terminal server this process's own CDDS service answers the browser, so there is
	/// nothing to register with. A shared server for terminal-server sessions is not part of this
	/// program, so there a registration is only logged as unavailable.
	/// </summary>
	public sealed class CDDSClient : ICDDSClient
	{
		private static readonly log4net.ILog Log = log4net.LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

		private readonly IConfiguration _configuration;

		public CDDSClient(IConfiguration configuration)
		{
			_configuration = configuration;
		}

		/// <summary>
		/// Never true: there is no server to be registered with.
		/// </summary>
		public bool IsRegistered => false;

		public void Register()
		{
			if (!_configuration.IsTerminalServiceEnvironment)
			{
				Log.Debug("CDDSClient::Register(): the local CDDS service answers requests, no registration needed");
				return;
			}

			Log.Warn("CDDSClient::Register(): no shared CDDS server is available; requests for this session are not forwarded");
		}

		public void Unregister()
		{
		}

		public void Dispose()
		{
		}
	}
}
