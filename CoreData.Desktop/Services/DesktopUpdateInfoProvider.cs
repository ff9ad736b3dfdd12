/*
 * Desktop form of the update-info provider: it names its version entry, reads version data from
 * the assembly of its runtime type and picks the architecture-specific download URL.
 */
using System;
using System.Reflection;
using CoreData.Common.Config;
using CoreData.Common.Services;
using CoreData.Common.SystemInformation;

namespace CoreData.Desktop.Services
{
	public class DesktopUpdateInfoProvider : UpdateInfoProvider
	{
		public DesktopUpdateInfoProvider(IConfiguration configuration, ISystemInformation systemInformation)
			: base(configuration, systemInformation)
		{
		}

		public override string VersionKey => "CoreData Desktop";

		protected override Assembly Assembly => GetType().Assembly;

		protected override string TransformUpdateUrl(string updateUrl)
		{
			var arch = Environment.Is64BitProcess ? "x64" : "x86";
			// Example: "setup-${ARCH}.msi" becomes "setup-x64.msi" in a 64-bit process and
			// "setup-x86.msi" otherwise.
			return updateUrl.Replace("${ARCH}", arch);
		}
	}
}
