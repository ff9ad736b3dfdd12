/*
 * Maps each task type to its runner and hands out the runner for a given task. The map is static,
 * so every instance shares it, and each construction re-registers the five runners over the old
 * entries.
 */
using System;
using System.Collections.Generic;
using CoreData.Desktop.Engine.Async.Tasks;

namespace CoreData.Desktop.Engine.Async.Runners
{
    public class TaskRunnerManager : ITaskRunnerManager
    {
        private static readonly IDictionary<Type, ITaskRunner> Runners = new Dictionary<Type, ITaskRunner>();

        public TaskRunnerManager(IDownloadFileTaskRunner downloadFileTaskRunner, IUploadFileTaskRunner uploadFileTaskRunner, IEnumDirTaskRunner enumDirTaskRunner, IDeleteFileTaskRunner deleteFileTaskRunner, IRenameFileTaskRunner renameFileTaskRunner)
        {
            RegisterRunner(downloadFileTaskRunner);
            RegisterRunner(uploadFileTaskRunner);
            RegisterRunner(enumDirTaskRunner);
            RegisterRunner(deleteFileTaskRunner);
            RegisterRunner(renameFileTaskRunner);
        }

        private static void RegisterRunner<T>(ITaskRunner<T> runner) where T : ICoreDataTask
        {
            Runners[typeof (T)] = runner;
        }

        public ITaskRunner GetRunner(ICoreDataTask task)
        {
            var key = task.GetType();
            // Lookup uses the task's exact runtime type. A DeleteFileTask finds the delete runner,
            // but a subclass of a registered task type throws here.
            if (!Runners.ContainsKey(key))
                throw new ArgumentException(string.Format("No registered task runner for {0}", key));
            return Runners[key];
        }
    }
}
