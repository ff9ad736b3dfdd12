using System;
using System.Reflection;
using CoreData.Common.Config;
using CoreData.Common.Services;
using CoreData.Common.SystemInformation;

namespace CoreData.Outlook.Addin.Services
{
	public class PluginUpdateInfoProvider : UpdateInfoProvider
	{
		public PluginUpdateInfoProvider(IConfiguration configuration, ISystemInformation systemInformation)
			: base(configuration, systemInformation)
		{
		}

		/// <summary>
		/// Key naming the add-in's entry in the update information.
		/// </summary>
		public override string VersionKey => "CoreData Outlook Plugin";

		protected override Assembly Assembly => GetType().Assembly;

		/// <summary>
		/// Replaces "${ARCH}" by the bitness of the process, which is Outlook's: the add-in must match it.
		/// </summary>
		protected override string TransformUpdateUrl(string updateUrl)
		{
			var arch = Environment.Is64BitProcess ? "x64" : "x86";
			return updateUrl.Replace("${ARCH}", arch);
		}
	}
}
