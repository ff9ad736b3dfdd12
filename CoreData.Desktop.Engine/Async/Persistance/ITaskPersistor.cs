/*
 * Saves a sequence of tasks and loads tasks back as a sequence.
 */
using System.Collections.Generic;
using CoreData.Desktop.Engine.Async.Tasks;

namespace CoreData.Desktop.Engine.Async.Persistance
{
    public interface ITaskPersistor
    {
        void Persist(IEnumerable<ICoreDataTask> taskList);
        IEnumerable<ICoreDataTask> Load();
    }
}
