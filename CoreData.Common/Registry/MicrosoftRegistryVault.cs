/*
 * Exposes the current-user and local-machine root hives as IRegistryKey, building a new wrapper
 * around the hive on each property read.
 */
namespace CoreData.Common.Registry
{
    public sealed class MicrosoftRegistryVault : IRegistryVault
    {
        public IRegistryKey CurrentUser
        {
            get
            {
                return new RegistryKeyWrapper(Microsoft.Win32.Registry.CurrentUser);
            }
        }
        public IRegistryKey LocalMachine
        {
            get
            {
                return new RegistryKeyWrapper(Microsoft.Win32.Registry.LocalMachine);
            }
        }
    }
}
