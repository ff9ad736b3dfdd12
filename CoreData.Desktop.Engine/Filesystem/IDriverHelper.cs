/*
 * Declares one driver operation, chosen by an option value, that returns a bool.
 */
using CoreData.Desktop.Engine;
using CoreData.Desktop.Engine.Filesystem;

namespace CoreData.Desktop.Engine.Filesystem
{
    public interface IDriverHelper
    {
        bool DriverOperations(DriverOperationsOptions opts);
    }
}
