/*
 * GetValue and SetValue take an optional companyName; GetAutorunCDD reads the user's or the
 * machine's entry as AutorunType picks, while SetAutorunCDD takes only an on or off flag.
 */
namespace CoreData.Common.Registry
{
    /// <summary>
    /// The user's values under HKCU\Software\{company}\Coredata, and the autorun entry.
    /// </summary>
    public interface IRegistryHelper
    {
        object GetValue(string key, object defaultValue = null, string companyName = null);
        T GetValue<T>(string key, T defaultValue = default, string companyName = null);
        void SetValue(string key, object value, string companyName = null);
        void DeleteValue(string key, string companyName = null);
        bool GetAutorunCDD(AutorunType type);
        void SetAutorunCDD(bool enabled);
        void Migrate();
    }
}
