/*
 * Lets an object be called on to check memory status.
 */
namespace CoreData.Desktop.Services
{
    public interface IMemoryManagerServiceSubscriber
    {
        void CheckMemoryStatus();
    }
}
