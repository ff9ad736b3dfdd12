/*
 * Builds a network mounting point whose name is the user joined to the server address by '@', and
 * whose full name is the drive, two semicolons and that name. The public constructor derives the
 * name from configuration and passes it to the private one, which builds the full name.
 */
using System;
using System.Security.Principal;
using CoreData.Common.Authentication;
using CoreData.Common.Config;
using CoreData.Common.Extensions;
using log4net;

namespace CoreData.Desktop.Engine.FileSystem.MountingPoints
{
	public class NetworkDrive : MountingPoint
	{
		private static readonly ILog Log = LogExtensions.GetCurrentClassLogger();

		public NetworkDrive(char drive, IConfiguration config) : this(drive, GetValidFullName(config))
		{
		}

		public override uint MountingFlags { get; } = 268697600u;

		private NetworkDrive(char drive, string userHost) : base(drive, userHost)
		{
			FullName = Drive + ";;" + userHost;
		}

		public override string FullName { get; }

		/// <summary>
		/// User:    user@10.10.10.99
		/// Host:    X:
		/// FullName:X:;;user@10.10.10.99
		/// </summary>
		private static string GetValidFullName(IConfiguration config)
		{
			var userName = string.Empty;
			// Any authentication type not listed leaves the name empty, so the check below falls
			// back to config.Username.
			switch (config.AuthenticationType)
			{
				case AuthenticationType.Server:
					userName = config.Username;
					break;
				case AuthenticationType.Windows:
					userName = WindowsIdentity.GetCurrent()?.Name ?? Environment.UserName;
					break;
				case AuthenticationType.Sso:
				case AuthenticationType.Adfs:
					userName = config.SsoUsername;
					break;
			}

			if (string.IsNullOrWhiteSpace(userName))
			{
				Log.Debug("GetValidFullName(): user name is empty");
				userName = config.Username;
			}

			Log.Info($"GetValidFullName(): Authentication={config.AuthenticationType}, UserName={userName}");

			var url = config.Url.Replace("/", string.Empty);

			// Replace slashes in the username
			var strippedName = userName.Replace('/', '@').Replace('\\', '@');

			return strippedName + "@" + url;
		}
	}
}
