/*
 * Reports system information asynchronously, given the CoreData service URL.
 */
using System.Threading.Tasks;

namespace CoreData.Desktop.Reporters
{
    public interface ISystemInformationReporter
    {
        Task ReportSystemInformationAsync(string coredataURL);
    }
}
