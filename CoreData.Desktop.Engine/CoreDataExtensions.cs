/*
 * Small helpers: running an action on a WinForms control's UI thread, polling a download until
 * enough bytes are read, and a shortcut for string null-or-empty checks.
 */
using System;
using System.Threading.Tasks;
using System.Windows.Forms;
using CoreData.Desktop.Engine.Async.Tasks;

namespace CoreData.Desktop.Engine
{
    public static class CoreDataExtensions
    {
        /// <summary>
        /// Uses the synchronous Control.Invoke, so the caller blocks until the UI thread has run
        /// the action.
        /// </summary>
        public static void InvokeIfRequired(this Control c, Action<Control> action)
        {
            if (c.InvokeRequired)
            {
                c.Invoke(new Action(() => { action.Invoke(c); }));
            }
            else
            {
                action.Invoke(c);
            }
        }

        /// <summary>
        /// Polls once a second and returns when the position reaches the target or the task leaves
        /// Running, so callers must check StreamPosition themselves to tell a finished read from a
        /// stopped download.
        /// </summary>
        public static async Task WaitUntil(this TaskInfo<DownloadFileTask> info, long downloadedAtLeast)
        {
            while (info.CoredataTask.Progress.Status == CoreData.Desktop.Engine.Async.Tasks.TaskStatus.Running &&
                   info.CoredataTask.StreamPosition < downloadedAtLeast)
            {
                await Task.Delay(1000);
            }
        }

        public static bool IsNullOrEmpty(this string value)
        {
            return string.IsNullOrEmpty(value);
        }
    }
}
