/*
 * Reads settings from the running process's own config appSettings section through one shared
 * instance; a missing key gives null.
 */
using System.Configuration;

namespace CoreData.Common.Config
{
    public class AppSettingsProvider : ISettingsValueProvider
    {
        public static readonly ISettingsValueProvider Default = new AppSettingsProvider();

        private AppSettingsProvider() { }

        public object GetValue(string key)
        {
            return ConfigurationManager.AppSettings[key];
        }
    }
}
