/*
 * Stores and reads application settings under a per-company subkey of the current user's Software
 * hive. It also manages a Run-key entry that launches the entry executable at logon, relabels an
 * Explorer mount point, and copies settings from an older company subkey. Every hive comes from
 * the injected vault, and each method opens or creates the key it needs and disposes it before
 * returning. The settings methods share one path template whose placeholder PrepareCompanyName
 * fills, falling back to the current company constant. Migrate is built on GetValue and SetValue,
 * so it relies on the same path and fallback.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using System.Reflection;
using log4net;
using CoreData.Common.Extensions;

namespace CoreData.Common.Registry
{
    public sealed class MicrosoftRegistryHelperImpl : RegistryHelperBase
    {
        public MicrosoftRegistryHelperImpl(IRegistryVault registryVault): base(registryVault) {}
    }

    public abstract class RegistryHelperBase : IRegistryHelper
    {
        /// <summary>
        /// Source of the root hives; each property read yields a key that the methods here wrap in
        /// using blocks.
        /// </summary>
        private readonly IRegistryVault _registryVault;

        private const string REG_COMPANY_NAME             = "Dorberio";
        private const string REG_OLD_COMPANY_NAME         = "Welneren";
        /// <summary>
        /// The placeholder takes a company name, so a name X gives Software\X\Coredata.
        /// </summary>
        private const string REG_SOFTWARE_KEY             = @"Software\{0}\Coredata";
        private const string REG_KEY_LM_AUTORUN           = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Run";
        private const string REG_KEY_CU_AUTORUN           = @"Software\Microsoft\Windows\CurrentVersion\Run";
        private const string REG_VALUE_NAME               = "CoreData Desktop";
        private const string MountingPoints               = @"Software\Microsoft\Windows\CurrentVersion\Explorer\MountPoints2";
        private const string MountingPointLabel           = "_LabelFromReg";
        protected static readonly ILog Log                = LogExtensions.GetCurrentClassLogger();

        protected RegistryHelperBase(IRegistryVault registryVault)
        {
            _registryVault = registryVault;
        }

        public void SetValue(string key, object value, string companyName = null)
        {
            // CreateSubKey creates the settings key when it is absent, so the first write on a new
            // profile succeeds.
            using (var registryKey = CreateSubKey(_registryVault.CurrentUser, REG_SOFTWARE_KEY, PrepareCompanyName(companyName))) registryKey.SetValue(key, value);
        }
        public void DeleteValue(string key, string companyName = null)
        {
            using (var registryKey = CreateSubKey(_registryVault.CurrentUser, REG_SOFTWARE_KEY, PrepareCompanyName(companyName))) registryKey.DeleteValue(key);
        }
        public object GetValue(string key, object defaultValue = null, string companyName = null)
        {
            if (key == null)
                throw new ArgumentNullException(nameof(key));
            // Even a read goes through CreateSubKey, so reading creates the settings key if
            // missing; a missing value yields defaultValue.
            using (var registryKey = CreateSubKey(_registryVault.CurrentUser, REG_SOFTWARE_KEY, PrepareCompanyName(companyName))) return registryKey.GetValue(key, defaultValue);
        }
        /// <summary>
        /// A missing value returns the boxed default, which converts back unchanged; a stored 1
        /// read as int gives 1.
        /// </summary>
        public T GetValue<T>(string key, T defaultValue = default, string companyName = null) => (T)Convert.ChangeType(GetValue(key, (object)defaultValue, companyName), typeof(T));

        public void SetExplorerDriveLabel(string value)
        {
            try
            {
                using (var mountingPointKey = _registryVault.CurrentUser.OpenSubKey(MountingPoints, writable: false))
                {
                    // First throws when no mount-point subkey name contains the value; that and
                    // any other failure is caught below and only logged as a warning.
                    var guidName = mountingPointKey.GetSubKeyNames().First(name => name.Contains(value));
                    using (var guidKey = mountingPointKey.OpenSubKey(guidName, writable: true))
                    {
                        guidKey.SetValue(MountingPointLabel, value);
                    }
                }
            }
            catch (Exception ex)
            {
                Log.Warn("Couldn't set correct Explorer mounting point name: " + value, ex);
            }
        }
        public void SetAutorunCDD(bool enabled)
        {
            using (var autorunKey = _registryVault.CurrentUser.OpenSubKey(REG_KEY_CU_AUTORUN, writable: true))
            {
                if (autorunKey == null)
                    throw new ArgumentNullException(nameof(autorunKey), $"Key {REG_KEY_CU_AUTORUN} doesn't exist that looks like a corrupted registry");
                if (enabled)
                {
                    // Writes the entry executable's local path, the same string GetAutorunCDD
                    // compares against.
                    autorunKey.SetValue(REG_VALUE_NAME, GetAssemblyCodebaseLocation());
                }
                else
                {
                    try
                    {
                        // Deletes only when the value exists; any failure is logged and not
                        // rethrown, so disabling never throws from here.
                        if (autorunKey.ExistsValue(REG_VALUE_NAME))
                        {
                            autorunKey.DeleteValue(REG_VALUE_NAME);
                        }
                    }
                    catch (Exception ex)
                    {
                        Log.Error(string.Format("Failed to delete registry value {0}\\{1}", REG_KEY_CU_AUTORUN, REG_VALUE_NAME), ex);
                    }
                }
            }
        }
        [SuppressMessage("ReSharper", "SwitchStatementMissingSomeCases")]
        public bool GetAutorunCDD(AutorunType type)
        {
            IRegistryKey registryKey;
            string registryKeyPath;
            string registryKeyId;
            // Local reads the machine-wide Run key; every other enum value falls back to the
            // current user's.
            switch (type)
            {
                case AutorunType.Local:
                    registryKey = _registryVault.LocalMachine;
                    registryKeyPath = REG_KEY_LM_AUTORUN;
                    registryKeyId = "LM";
                    break;
                default:
                    registryKey = _registryVault.CurrentUser;
                    registryKeyPath = REG_KEY_CU_AUTORUN;
                    registryKeyId = "CU";
                    break;
            }
            using (var autorunKey = registryKey.OpenSubKey(registryKeyPath, writable: false))
            {
                // A missing value reads as an empty string, which never equals a path, so the
                // result is false.
                var path = autorunKey.GetValue(REG_VALUE_NAME, string.Empty);
                Log.Debug($"Autostart {registryKeyId} registry key value: {path}");
                // The match ignores case, so C:\App\a.exe and c:\app\A.EXE count as the same
                // entry.
                return string.Equals(path, GetAssemblyCodebaseLocation(), StringComparison.CurrentCultureIgnoreCase);
            }
        }
        private static string GetAssemblyCodebaseLocation()
        {
            // Falls back to the calling assembly when GetEntryAssembly returns null.
            var currentAssembly = Assembly.GetEntryAssembly() ?? Assembly.GetCallingAssembly();
            return new Uri(currentAssembly.CodeBase).LocalPath;
        }

        private static IRegistryKey CreateSubKey(IRegistryKey registryKey, string key, string companyName = null)
        {
            // An empty name leaves the template unformatted, but callers pass names through
            // PrepareCompanyName, which never returns an empty one.
            return registryKey.CreateSubKey(string.IsNullOrEmpty(companyName) ? key : string.Format(key, companyName));
        }

        private static string PrepareCompanyName(string companyName)
        {
            if (String.IsNullOrEmpty(companyName))
            {
                companyName = REG_COMPANY_NAME;
            }
            return companyName;
        }
        public void Migrate()
        {
            try
            {
                using (var oldRegistryKey = _registryVault.CurrentUser.OpenSubKey(string.Format(REG_SOFTWARE_KEY, REG_OLD_COMPANY_NAME), writable: false))
                {
                    // Migration runs only when the old key exists and its flag reads 0; the flag
                    // defaults to 0 when missing, and any nonzero value skips migration.
                    if (oldRegistryKey != null && !Convert.ToBoolean(GetValue<int>("migratesetting", 0, REG_OLD_COMPANY_NAME)))
                    {
                        Log.Info("---- Start migration Welneren to Dorberio registry keys ----");
                        foreach (var key in oldRegistryKey.GetValueNames())
                        {
                            // The flag is not copied, so the new key does not inherit it.
                            if (key == "migratesetting")
                                continue;
                            var value = GetValue(key, companyName: REG_OLD_COMPANY_NAME);
                            // With no company name this writes to the current company key,
                            // overwriting a value of the same name.
                            SetValue(key, value);
                            Log.InfoFormat("Registry Key: \"{0}\", Value: {1}", key, value);
                        }
                        // The flag is written to the old key only after every value is copied, so
                        // a failure mid-loop leaves it unset and the next call copies again.
                        SetValue("migratesetting", 1, REG_OLD_COMPANY_NAME);
                        Log.Info("---- Finish migration Welneren to Dorberio registry keys ----");
                    }
                    else
                    {
                        Log.Info("---- Migration Welneren to Dorberio registry keys isn't required ----");
                    }
                }
            }
            catch (Exception ex)
            {
                // Errors are logged and swallowed, so a failed migration never stops the caller.
                Log.Error(ex.Message, ex);
            }
        }
    }
}
