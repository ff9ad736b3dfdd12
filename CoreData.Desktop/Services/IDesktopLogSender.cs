/*
 * Extends the common log sender with a call that sends chosen files and an issue description.
 */
using CoreData.Common.Logging;

namespace CoreData.Desktop.Services
{
    public interface IDesktopLogSender : ILogSender
    {
        void SendLogs(object sender, string[] includedFiles, string issueDescription);
    }
}
