/*
 * Implements IRegistryKey over a Microsoft.Win32 RegistryKey, and wraps each subkey it creates or
 * opens in a new wrapper that owns that key.
 */
using System;
using System.Linq;
using Microsoft.Win32;

namespace CoreData.Common.Registry
{
    public sealed class RegistryKeyWrapper : IRegistryKey
    {
        private readonly RegistryKey _key;

        public RegistryKeyWrapper(RegistryKey key)
        {
            _key = key;
        }

        public IRegistryKey CreateSubKey(string subKey) => new RegistryKeyWrapper(_key.CreateSubKey(subKey));

        public IRegistryKey OpenSubKey(string subKey, bool writable)
        {
            var key = _key.OpenSubKey(subKey, writable);
            // A missing subkey stays null, as the interface requires.
            return key == null ? null : new RegistryKeyWrapper(key);
        }

        public string[] GetSubKeyNames() => _key.GetSubKeyNames();

        public string[] GetValueNames() => _key.GetValueNames();

        /// <summary>
        /// Registry value names are case-insensitive, so the lookup ignores case; all names are
        /// listed on each call.
        /// </summary>
        public bool ExistsValue(string name) => _key.GetValueNames().Contains(name, StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// A missing value gives defaultValue; a value of another type is converted to T.
        /// </summary>
        public T GetValue<T>(string name, T defaultValue)
        {
            var value = _key.GetValue(name);
            if (value == null)
            {
                return defaultValue;
            }
            // Convert.ChangeType handles stored strings or numbers, e.g. a stored "5" read as int
            // gives 5; a value that cannot convert throws InvalidCastException or FormatException.
            return value is T typed ? typed : (T)Convert.ChangeType(value, typeof(T));
        }

        public void SetValue(string name, object value) => _key.SetValue(name, value);

        /// <summary>
        /// false, so deleting a value that does not exist does nothing instead of throwing.
        /// </summary>
        public void DeleteValue(string name) => _key.DeleteValue(name, false);

        public void Dispose() => _key.Dispose();
    }
}
