/*
 * Abstracts a registry key: creating and opening subkeys, listing subkey and value names, and
 * reading, writing and deleting values; disposing it closes the key.
 */
using System;

namespace CoreData.Common.Registry
{
    public interface IRegistryKey : IDisposable
    {
        IRegistryKey CreateSubKey(string subKey);
        /// <summary>
        /// Null when the subkey does not exist.
        /// </summary>
        IRegistryKey OpenSubKey(string subKey, bool writable);
        string[] GetSubKeyNames();
        string[] GetValueNames();
        bool ExistsValue(string name);
        T GetValue<T>(string name, T defaultValue);
        void SetValue(string name, object value);
        void DeleteValue(string name);
    }
}
