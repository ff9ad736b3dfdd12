using System;
using System.Globalization;
using CoreData.Common.Extensions;
using CoreData.Common.Registry;
using log4net;

namespace CoreData.Common.Config
{
    /// <summary>
    /// Reads typed settings: the user's values under HKCU\Software\Dorberio\Coredata win over the
    /// program's appSettings. Values are kept as invariant strings (enums by name, TimeSpans as c).
    /// </summary>
    public class ConfigurationReader : IConfigurationReader
    {
        private static readonly ILog Log = LogExtensions.GetCurrentClassLogger();

        // One registry access at a time: Mono's file-backed registry loses a key opened and closed
        // on two threads at once, and the service loops read settings while the dialog saves them.
        private static readonly object RegistryLock = new object();

        private readonly ISettingsValueProvider _settingsValueProvider;
        private readonly IRegistryHelper _registryHelper;

        public ConfigurationReader(ISettingsValueProvider settingsValueProvider, IRegistryHelper registryHelper)
        {
            _settingsValueProvider = settingsValueProvider;
            _registryHelper = registryHelper;
        }

        public T Read<T>(string key, T defaultValue)
        {
            object value;
            lock (RegistryLock)
            {
                value = Log.Swallow(() => _registryHelper.GetValue(key));
            }
            value = value ?? _settingsValueProvider.GetValue(key);
            if (value == null || value is string s && s.Length == 0 && typeof(T) != typeof(string))
            {
                return defaultValue;
            }

            try
            {
                return (T)Convert(value, typeof(T));
            }
            catch (Exception ex)
            {
                Log.Warn($"Setting {key}='{value}' is not a {typeof(T).Name}; using {defaultValue}", ex);
                return defaultValue;
            }
        }

        public void Write(string key, object value)
        {
            lock (RegistryLock)
            {
                if (value == null)
                {
                    Log.Swallow(() => _registryHelper.DeleteValue(key));
                    return;
                }

                var text = value is TimeSpan span ? span.ToString("c") : System.Convert.ToString(value, CultureInfo.InvariantCulture);
                _registryHelper.SetValue(key, text);
            }
        }

        private static object Convert(object value, Type type)
        {
            var text = System.Convert.ToString(value, CultureInfo.InvariantCulture).Trim();
            if (type.IsEnum)
            {
                return Enum.Parse(type, text, true);
            }
            if (type == typeof(TimeSpan))
            {
                return TimeSpan.Parse(text, CultureInfo.InvariantCulture);
            }
            if (type == typeof(bool) && int.TryParse(text, out var number))
            {
                return number != 0;
            }
            return System.Convert.ChangeType(type == typeof(string) ? value.ToString() : text, type, CultureInfo.InvariantCulture);
        }
    }
}
