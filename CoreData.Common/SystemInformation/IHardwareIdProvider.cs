/*
 * Supplies a string that identifies this machine.
 */
namespace CoreData.Common.SystemInformation
{
    public interface IHardwareIdProvider
    {
        string HardwareId { get; }
    }
}
