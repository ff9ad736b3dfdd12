/*
 * Abstracts reading one string value from a chosen registry hive and view.
 */
using Microsoft.Win32;

namespace CoreData.Common.Registry
{
    public interface IRegistryValueReader
    {
        string ReadString(RegistryHive hive, RegistryView view, string key, string valueName);
    }
}
