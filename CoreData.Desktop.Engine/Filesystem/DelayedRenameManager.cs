using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using CoreData.Common.Config;
using CoreData.Common.Utils;
using CoreData.Desktop.Engine.Async;
using CoreData.Desktop.Engine.Async.Tasks;
using CoreData.Rest.Contracts.Nodes;
using log4net;

namespace CoreData.Desktop.Engine.Filesystem
{
    /// <summary>
    /// Queues renames with a delay of DelayedOperationInterval; aborting cancels those still held.
    /// Names are compared as virtual paths, and a destination is always kept as a full path.
    /// </summary>
    public class DelayedRenameManager : IDelayedRenameManager
    {
        private static readonly ILog Log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        private readonly ITaskManager _taskManager;
        private readonly IConfiguration _configuration;

        public DelayedRenameManager(ITaskManager taskManager, IConfiguration configuration)
        {
            _taskManager = taskManager;
            _configuration = configuration;
        }

        /// <summary>
        /// newFileName is a full path, or a bare name that stays in the source's folder.
        /// </summary>
        public void Create(VirtualNode srcNode, string newFileName)
        {
            var dst = newFileName.IndexOfAny(new[] {'/', '\\'}) < 0
                ? srcNode.Path.Substring(0, srcNode.Path.LastIndexOf('/') + 1) + newFileName
                : PathInfoHelper.TransformPath(newFileName);
            Log.Info($"Delayed rename {srcNode.Path} -> {dst}");
            _taskManager.QueueDelayed(new RenameFileTask(srcNode, srcNode.Path, dst), _configuration.DelayedOperationInterval);
        }

        public bool Abort(string srcFileName)
        {
            var src = PathInfoHelper.TransformPath(srcFileName);
            return Cancel(Find(t => t.SrcFileName == src));
        }

        public bool AbortById(string docId)
        {
            return !string.IsNullOrEmpty(docId) && Cancel(Find(t => t.Node?.Id == docId));
        }

        public bool AbortByDst(string dstFileName)
        {
            return Cancel(FindByDst(dstFileName));
        }

        public IEnumerable<TaskInfo<RenameFileTask>> FindByDst(string dstFileName)
        {
            var dst = PathInfoHelper.TransformPath(dstFileName);
            return Find(t => t.DstFileName == dst);
        }

        /// <summary>
        /// Only delayed renames belong here; renames queued without a delay have no DelayCts.
        /// </summary>
        private TaskInfo<RenameFileTask>[] Find(Func<RenameFileTask, bool> predicate)
        {
            return _taskManager.GetTasksInfo<RenameFileTask>(predicate).Where(info => info.DelayCts != null).ToArray();
        }

        private static bool Cancel(IEnumerable<TaskInfo<RenameFileTask>> infos)
        {
            var any = false;
            foreach (var info in infos)
            {
                Log.Info("Aborting delayed rename " + info.CoredataTask);
                info.Cts.Cancel();
                any = true;
            }
            return any;
        }
    }
}
