using System.Threading.Tasks;

namespace CoreData.Common.Services
{
    public interface IUpdateInfoProvider
    {
        /// <summary>
        /// Null when the versions feed cannot be read.
        /// </summary>
        Task<UpdateCheckResult> CheckForUpdatesAsync();

        UpdateCheckResult ForceCheckForUpdates();
    }

    public interface IUpdateSubscriber
    {
        /// <summary>
        /// forceResult is true when the user asked for the check, so "no update" is reported too.
        /// </summary>
        void NotifyUpdateCheckResults(UpdateCheckResult result, bool forceResult = false);
    }
}
