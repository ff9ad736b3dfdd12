/*
 * Keeps one running instance per user and session, and lets a later instance make the earlier one
 * show a tray warning. Each instance creates a named auto-reset event whose name joins the current
 * Windows identity, the process id and the session id, and a background loop waits on that event.
 * ActivateExisting looks for another process with the same name in the same session whose event
 * opens under this user's name, then sets that event. The earlier instance's loop wakes and shows
 * a balloon. The tray notifier is lazy, so it is first resolved when a signal arrives.
 */
using CoreData.Common.Reporters;
using CoreData.Desktop.Forms;
using log4net;
using System;
using System.Diagnostics;
using System.Linq;
using System.Reflection;
using System.Security.Principal;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace CoreData.Desktop
{
    public class AppSingleton : IAppSingleton
    {
        #region Constants

        private static readonly ILog Log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        #endregion


        #region Fields

        private readonly Lazy<ITrayNotifier> _trayNotifier;
        private readonly EventWaitHandle _processEventWaitHandle;

        #endregion


        #region Constructors

        public AppSingleton(Lazy<ITrayNotifier> trayNotifier)
        {
            _trayNotifier = trayNotifier;

            bool createdNew;

            var ownProcess = Process.GetCurrentProcess();

            var eventName = GetProcessEventName(ownProcess);

            // AutoReset means each Set wakes the listener once, so one warning is shown per later
            // instance. A false createdNew means the name already existed; the handle is still
            // used and the case is only logged.
            _processEventWaitHandle = new EventWaitHandle(false, EventResetMode.AutoReset, eventName, out createdNew);

            if (!createdNew)
            {
                Log.Error($"Couldn't create process event handle. Process:{ownProcess.Id}, Session Id:{ownProcess.SessionId}");
            }

            // The loop runs on a pool thread for the life of the process. Starting it from the
            // constructor means the event is already being waited on once this instance exists.
            Task.Run(() => ListenFollowingInstances());
        }

        #endregion


        #region Methods Implementation of IAppSingleton

        /// <summary>
        /// Returns true when an earlier instance was found and signalled, and false when no process
        /// qualifies. Only the first matching process is signalled.
        /// </summary>
        public bool ActivateExisting()
        {
            var currentProcess = Process.GetCurrentProcess();

            var existingProcess = Process.GetProcessesByName(currentProcess.ProcessName)
                                                   .FirstOrDefault(p => IsAnotherProcessOfUser(currentProcess, p));

            if (existingProcess is not null)
            {
                Log.Warn("There is already running CDD instance!");

                NotifyAboutExistingInstance(existingProcess);

                return true;
            }

            return false;
        }

        #endregion


        #region Methods

        /// <summary>
        /// WaitOne blocks until another instance calls Set on this process's event. Auto-reset
        /// re-arms the event, so the loop shows one balloon per signal and never exits.
        /// </summary>
        private void ListenFollowingInstances()
        {
            while (true)
            {
                _processEventWaitHandle.WaitOne();

                var balloon = new Balloon("Application per user", "There is already running CDD instance!", ToolTipIcon.Warning);

                _trayNotifier.Value.ShowBalloonTip(balloon);
            }
        }

        private bool IsAnotherProcessOfUser(Process origin, Process another)
        {
            // Another process's StartInfo holds this process's environment, not that process's. The
            // event name carries the current identity, so the event opens only for an instance of
            // this user.
            var isOfUser = EventWaitHandle.TryOpenExisting(GetProcessEventName(another), out EventWaitHandle processEventWaitHandle);
            processEventWaitHandle?.Dispose();

            Log.Debug($"origin = {{ id:{origin.Id}, session:{origin.SessionId} }}; " +
                      $"another = {{ id:{another.Id}, session:{another.SessionId}, of user:{isOfUser} }}");

            // The Id check is what excludes this process itself, whose own event always opens. The
            // session check stops instances in other sessions from counting.
            return origin.Id != another.Id && isOfUser && origin.SessionId == another.SessionId;
        }

        private void NotifyAboutExistingInstance(Process existingProcess)
        {
            if (!EventWaitHandle.TryOpenExisting(GetProcessEventName(existingProcess),
                                                 out EventWaitHandle processEventWaitHandle))
            {
                Log.Error("Can't open existing process event handle");
                return;
            }

            using (processEventWaitHandle)
            {
                processEventWaitHandle.Set();
            }
        }

        private string GetProcessEventName(Process process)
        {
            var username = WindowsIdentity.GetCurrent()?.Name?.Replace('\\', '_');
            return $@"Global\CoreData-{username}_{process.Id}_{process.SessionId}";
        }

        #endregion
    }
}
