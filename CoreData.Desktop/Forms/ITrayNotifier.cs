/*
 * Tray notifier contract that adds balloon display and raises events when the user asks to open
 * the form, open settings or exit. It also shows update-check results, with or without a result
 * object and with an interactive flag from callers such as UpdateSubscriber.
 */
using CoreData.Common.Reporters;
using CoreData.Common.Services;
using System;

namespace CoreData.Desktop.Forms
{
    public interface ITrayNotifier : ITray, IBubbleProvider
    {
        /// <summary>
        /// Called when the user clicks the notifier to start a login request.
        /// </summary>
        event EventHandler OnShowForm;

        /// <summary>
        /// Called when the user clicks the menu item to show settings dialog.
        /// </summary>
        event EventHandler OnShowSettings;

        /// <summary>
        /// Called when the user clicks the menu item to exit the application.
        /// </summary>
        event EventHandler OnExit;
        void ShowUpdateCheckResults(bool interactive, UpdateCheckResult result);
        void ShowUpdateCheckResults(bool interactive);
    }

}
