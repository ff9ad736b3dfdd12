using CoreData.Common.Services;

namespace CoreData.Desktop.Services
{
    /// <summary>
    /// Frees the memory manager's unused contents every MemoryManagerInterval.
    /// </summary>
    public interface IMemoryManagerService : IService
    {
    }
}
