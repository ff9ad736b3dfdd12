/*
 * Holds the update download URL and runs the step that checks for and installs an update.
 */
namespace CoreData.Desktop.Services
{
    public interface IUpdater
    {
        string UpdateUrl { get; set; }
        bool CheckPerformUpdate();
    }
}
