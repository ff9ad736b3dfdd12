/*
 * Reads app settings from the config file beside the running app's path, that path plus ".config",
 * opened once on first use and shared by every caller through the single Current instance. Opening
 * goes through Runtime.Log.Swallow. GetValue guards each step with null-conditional access, so a
 * null configuration or an absent key gives null.
 */
using System;
using System.Configuration;
using System.IO;
using CoreData.Common.Extensions;
using CoreData.Common.SystemInformation;
using log4net;

namespace CoreData.Common.Config
{
    public class AddinSettingsProvider : ISettingsValueProvider
    {
        public static readonly ISettingsValueProvider Current = new AddinSettingsProvider();

        private const ConfigurationUserLevel ConfigLevel = ConfigurationUserLevel.None;

        /// <summary>
        /// Lazy, so the file is located, logged and opened at most once, on the first GetValue
        /// call; the default Lazy mode lets only one thread run GetConfig.
        /// </summary>
        private static readonly Lazy<System.Configuration.Configuration> Configuration = new Lazy<System.Configuration.Configuration>(GetConfig);

        private static System.Configuration.Configuration GetConfig()
        {
            // For example, an app path of C:\App\Tool.dll gives C:\App\Tool.dll.config.
            var configFileName = $"{Runtime.App.Path}.config";
            Runtime.Log.Info($"Loading config(exist={File.Exists(configFileName)}): {configFileName}..");

            var exeConfigFileMap = new ExeConfigurationFileMap() { ExeConfigFilename = configFileName };
            return Runtime.Log.Swallow(() => ConfigurationManager.OpenMappedExeConfiguration(exeConfigFileMap, ConfigLevel));
        }

        private AddinSettingsProvider() { }

        public object GetValue(string key)
        {
            return Configuration.Value?.AppSettings?.Settings[key]?.Value;
        }
    }
}
