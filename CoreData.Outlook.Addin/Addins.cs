/*
 * Logs every add-in registered under the Outlook Addins key of HKEY_LOCAL_MACHINE, first in the
 * 32-bit registry view and then in the 64-bit one. LogInfo calls LogAddins once per view, and
 * LogAddins passes each subkey name to LogAddin; each level wraps its registry work in
 * Log.Swallow.
 */
using System.Linq;
using CoreData.Common.Extensions;
using ImTools;
using log4net;
using Microsoft.Win32;

namespace CoreData.Outlook.Addin
{
    /// <summary>
    /// Helper class providing methods for working with outlook addins
    /// </summary>
    public static class Addins
    {
        private static readonly ILog Log = LogExtensions.GetCurrentClassLogger();
        private const string AddinsKeyPath = @"SOFTWARE\Microsoft\Office\Outlook\Addins";

        /// <summary>
        /// Prints information to the log about the outlook addin installed in the registry
        /// </summary>
        public static void LogInfo()
        {
            // On 64-bit Windows the two views hold separate Addins keys, so both are read.
            LogAddins(RegistryView.Registry32);
            LogAddins(RegistryView.Registry64);
        }

        private static void LogAddins(RegistryView view)
        {
            Log.Info($"Addins under {view}:");
            Log.Swallow(() =>
            {
                using (var hklm = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, view))
                {
                    using (var addins = hklm.OpenSubKey(AddinsKeyPath))
                        if (addins != null)
                        {
                            var addinsNames = addins.GetSubKeyNames();
                            // A missing key or one with no subkeys logs only the header line.
                            if (addinsNames != null && addinsNames.Length > 0)
                                addinsNames.DoPer(addin => LogAddin(addins, addin));
                        }
                }
            });
        }
        private static void LogAddin(RegistryKey addins, string name)
        {
            Log.Swallow(() =>
            {
                using (var addin = addins.OpenSubKey(name))
                    if (addin != null)
                    {
                        // The "Addin: name" line comes first, followed by one line per value (a
                        // value LoadBehavior of 3 gives "LoadBehavior: 3"); Union also drops
                        // duplicate lines.
                        var properties =
                            new[] { $"Addin: {name}" }
                                .Union(addin.GetValueNames()
                                .Select(n => $"{n}: {addin.GetValue(n)}"));
                        Log.Info(string.Join(
                            $"{System.Environment.NewLine}\t",
                            properties));
                    }
            });
        }
    }
}
