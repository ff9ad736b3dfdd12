/*
 * Runs on each memory-service cycle. It asks MemoryManager to free unused contents, judging each
 * one by whether its node path still resolves in the core file system. It then forces a garbage
 * collection when enough space has been freed.
 */
using System;
using System.Reflection;
using CoreData.Common.Services;
using CoreData.Desktop.Engine.Filesystem;
using CoreData.Rest.Contracts;
using CoreData.Rest.Contracts.Nodes;
using log4net;
using CoreData.Common.Extensions;

namespace CoreData.Desktop.Services
{
    public class MemoryManagerServiceSubscriber : IMemoryManagerServiceSubscriber
    {
        private static readonly ILog Log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        #region Constructors

        public MemoryManagerServiceSubscriber(ICoreFS coreFs)
        {
            _coreFs = coreFs;
        }

        #endregion

        #region IMemoryManagerServiceSubscriber Members

        public void CheckMemoryStatus()
        {
            MemoryManager.FreeUnusedContents(
                content =>
                {
                    // Returns true only when GetNode finds a node at the content's path.
                    var match = _coreFs.GetNode(content.Node.Path, false, false);
                    return match != null;
                }
                );

            var freed = MemoryManager.GetSpaceFreed();
            Log.Trace($"Check memory status: Space Freed ({freed} bytes) should be mode than {0.2 * MemoryManager.MAX_SIZE}");
            // Only trigger GC if the freed memory is more than 20 percent of the max used by the memory manager.
            if (freed > 0.2 * MemoryManager.MAX_SIZE && MemoryManager.MAX_SIZE > 0)
            {
                Log.Info("Performing garbage collection");
                // The counter is reset before collecting, so the next collection needs another 20
                // percent freed from this point.
                MemoryManager.ResetSpaceFreedCounter();
                GC.Collect();
            }
        }

        #endregion

        #region Private variables

        private readonly ICoreFS _coreFs;

        #endregion
    }
}
