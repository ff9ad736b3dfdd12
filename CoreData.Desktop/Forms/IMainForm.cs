/*
 * Contract for the main window: it shows connection state to the user, runs actions on its own
 * thread through SafeInvoke, and can start a login.
 */
using CoreData.Common.Services;
using System;
using System.Windows.Forms;


namespace CoreData.Desktop.Forms
{
    public interface IMainForm : IConnectionSubscriber
    {
        bool ConnectionDependenciesInitialized { get; set; }

        void ShowConnectionState(string connectionState, ToolTipIcon icon, bool statusBar = true);
        void SafeInvoke(Action action);
        void MaybeLogin();
    }
}
