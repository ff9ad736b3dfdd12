using System;
using CoreData.Common.Extensions;
using log4net;
using Microsoft.Win32;

namespace CoreData.Common.Registry
{
    public class RegistryValueReader : IRegistryValueReader
    {
        private static readonly ILog Log = LogExtensions.GetCurrentClassLogger();

        /// <summary>
        /// Reads a string registry value explicitly from the given view. Additional views are
        /// probed by callers when the preferred view is missing, so an unreadable key (missing key/value
        /// or access denied) is simply treated as absent and logged at debug level.
        /// </summary>
        public string ReadString(RegistryHive hive, RegistryView view, string key, string valueName)
        {
            try
            {
                // A missing key yields a null subKey, so the result is null without an exception
                // being thrown.
                using (var baseKey = RegistryKey.OpenBaseKey(hive, view))
                using (var subKey = baseKey.OpenSubKey(key, writable: false))
                {
                    var value = subKey?.GetValue(valueName);
                    // Non-string values such as DWORDs come back as their ToString() text, so
                    // callers see them as strings too.
                    return value?.ToString();
                }
            }
            catch (Exception ex)
            {
                // Debug level only, because a missing view is expected on many machines and
                // callers go on to probe the next view.
                Log.Debug($@"Unable to read {hive}\{key}\{valueName} in the {view} view: {ex.Message}");
                return null;
            }
        }
    }
}
