/*
 * Describes detection of the PriviDor desktop as not installed, installed, or running.
 */
namespace CoreData.Common.SystemInformation
{
    public enum PriviDorState
    {
        NotInstalled,
        Installed,
        Running
    }

    public interface IPriviDorDetector
    {
        bool IsInstalled { get; }

        bool IsRunning { get; }

        PriviDorState Detect();
    }
}
