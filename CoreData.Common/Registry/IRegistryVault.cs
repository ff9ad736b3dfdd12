/*
 * Gives the current user's and the local machine's root keys as IRegistryKey.
 */
namespace CoreData.Common.Registry
{
    public interface IRegistryVault
    {
        IRegistryKey CurrentUser { get; }
        IRegistryKey LocalMachine { get; }
    }
}
