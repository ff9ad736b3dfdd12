/*
 * Main window of the desktop client, which also lives in the system tray and drives startup, login
 * and shutdown. On load it registers the file-system driver, handles driver install or uninstall
 * switches from the command line, then loops between loading or verifying settings and showing the
 * settings dialog, and finally starts the service runner and a background loop that refreshes the
 * task list every 500 ms. The first NotifyConnected call initializes connection dependencies once:
 * buffer and recovery limits, engine start, version check, node cache and persisted tasks; later
 * calls only start the engine. Closing the window by the user only minimizes it to the tray unless
 * Exit has set _canExit, after which FormClosing cancels background work, unregisters the CDDS
 * client, cleans temp files and disposes the engine. The settings form is the shared source of
 * limits that both ShowSettings and InitializeConnectionDependencies copy into the static
 * MemoryManager fields and the recovery store.
 */
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Security;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Security.Cryptography.X509Certificates;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using CoreData.Common.Authentication;
using CoreData.Common.Config;
using CoreData.Common.Encryption;
using CoreData.Common.Extensions;
using CoreData.Common.Logging.Sentry;
using CoreData.Common.Reporters;
using CoreData.Common.Services;
using CoreData.Common.Settings;
using CoreData.Common.SystemInformation;
using CoreData.Common.WebView;
using CoreData.Desktop.Engine;
using CoreData.Desktop.Engine.Async;
using CoreData.Desktop.Engine.Async.Persistance;
using CoreData.Desktop.Engine.Async.Reporters;
using CoreData.Desktop.Engine.Async.Tasks;
using CoreData.Desktop.Engine.Client;
using CoreData.Desktop.Engine.Filesystem;
using CoreData.Desktop.Engine.FileSystem;
using CoreData.Desktop.Engine.Node.Cache;
using CoreData.Desktop.Properties;
using CoreData.Desktop.Reporters;
using CoreData.Desktop.Services;
using CoreData.Engine.CDDS;
using CoreData.Engine.CDDS.Client;
using CoreData.Rest;
using CoreData.Rest.Backend;
using CoreData.Rest.Contracts;
using CoreData.Rest.Contracts.Exceptions;
using CoreData.Rest.Contracts.Nodes;
using CoreData.Rest.Services;
using log4net;
using log4net.Core;
using TaskStatus = CoreData.Desktop.Engine.Async.Tasks.TaskStatus;

namespace CoreData.Desktop.Forms
{
    /// <summary>
    /// Acts as the main form, the connection subscriber and the recoverable target at once, so the
    /// connection layer and the recovery store call back into this same instance.
    /// </summary>
    public class CoredataForm : Form, IMainForm, IConnectionSubscriber, IRecoverable
    {
        /// <summary>
        /// One logger for the whole class, named after the declaring type.
        /// </summary>
        private static readonly ILog Log = LogManager.GetLogger(System.Reflection.MethodBase.GetCurrentMethod().DeclaringType);
        private readonly IAppSingleton _appSingleton;
        private readonly IAppActivity _appActivity;
        /// <summary>
        /// Held as Lazy so the health subscriber, service runner and CDDS client are not built when
        /// the form is constructed; the properties further down create them on first use.
        /// </summary>
        private readonly Lazy<IConnectionHealthSubscriber> _connectionHealthSubscriber;
        private readonly ITrayNotifier _trayNotifier;
        private readonly IConfiguration _configuration;
        private readonly Lazy<IServiceRunner> _serviceRunner;
        private readonly ICDDEngine _engine;
        private readonly Lazy<ICDDSClient> _cddsClient;
        private readonly IDesktopLogSender _logSender;
        private readonly ICoreFS _coreFS;
        private readonly IVirtualNodeController _virtualNodeController;
        private readonly ILocalRecoveryStore _localRecoveryStore;
        private readonly ITaskManager _taskManager;
        private readonly ITaskPersistor _taskPersistor;
        private readonly ITaskReportersContainer _reportersContainer;
        private readonly IBackendVerifier _backendVerifier;
        private readonly ICoreDataInfoService _coreDataInfoService;
        private readonly ISystemInformation _systemInformation;
        private readonly ICoreDataClient _coreDataClient;
        private readonly ISystemInformationReporter _systemInformationReporter;
        private readonly INodeCache _nodeCache;
        /// <summary>
        /// Lock object that keeps two StartEngine calls from both seeing a stopped engine and
        /// starting it twice.
        /// </summary>
        private readonly object _engineSyncRoot = new object();
        /// <summary>
        /// Assigned in CoredataForm_Load, not in the constructor, so ShowSettings,
        /// VerifySettingsConnection and InitializeConnectionDependencies must only run after Load.
        /// </summary>
        private CoredataSettings _settingsForm;
        private SysTray _systemTray;
        private readonly RecoveryForm _recoveryForm;
        private readonly IWebViewOperations _webViewOperations;
        private readonly IAuthenticationStateService _authenticationStateService;
        /// <summary>
        /// Set once by InitializeUpdateDependencies; until then _systemTray is null and the update
        /// loop must not touch it.
        /// </summary>
        private bool _updateDependenciesInitialized;
        /// <summary>
        /// Delay between two refreshes of the task list in UpdateTasksAsync.
        /// </summary>
        private const int GuiUpdateIntervalMs = 500;
        /// <summary>
        /// While false, a user close is turned into a minimize; Exit and FormClosing set it to true
        /// so the next close really ends the form and VerifySettingsConnection stops looping.
        /// </summary>
        private bool _canExit;
        /// <summary>
        /// Public so outside code can see whether the one-time setup in
        /// InitializeConnectionDependencies has completed; it stays false if the engine failed to
        /// start, which lets a later NotifyConnected retry the full setup.
        /// </summary>
        public bool ConnectionDependenciesInitialized { get; set; }

        /// <summary>
        /// Each of these three properties reads Lazy.Value, so the first access creates the
        /// underlying service.
        /// </summary>
        private IConnectionHealthSubscriber ConnectionHealthSubscriber => _connectionHealthSubscriber.Value;
        private IServiceRunner ServiceRunner => _serviceRunner.Value;
        private ICDDSClient CDDSClient => _cddsClient.Value;

        /// <summary>
        /// Chaining to this() runs InitializeComponent first, so the designer controls exist before
        /// any handler below can fire.
        /// </summary>
        public CoredataForm(IAppSingleton appSingleton, IAppActivity appActivity, Lazy<IConnectionHealthSubscriber> connectionHealthSubscriber,
                            ITrayNotifier trayNotifier, IConfiguration configuration, Lazy<IServiceRunner> serviceRunner, ICDDEngine engine,
                            Lazy<ICDDSClient> cddsClient, IDesktopLogSender logSender, ICoreFS coreFS, IVirtualNodeController virtualNodeController,
                            ILocalRecoveryStore localRecoveryStore, ITaskManager taskManager, ITaskPersistor taskPersistor,
                            ITaskReportersContainer reportersContainer, IBackendVerifier backendVerifier, ICoreDataInfoService coreDataInfoService,
                            ISystemInformation systemInformation, ICoreDataClient coreDataClient, ISystemInformationReporter systemInformationReporter,
                            INodeCache nodeCache, RecoveryForm recoveryForm, IWebViewOperations webViewOperations, IAuthenticationStateService authenticationStateService)
            : this()
        {
            _appSingleton = appSingleton;
            _appActivity = appActivity;
            _connectionHealthSubscriber = connectionHealthSubscriber;
            _trayNotifier = trayNotifier;
            _configuration = configuration;
            _serviceRunner = serviceRunner;
            _engine = engine;
            _cddsClient = cddsClient;
            _logSender = logSender;
            _coreFS = coreFS;
            _virtualNodeController = virtualNodeController;
            _localRecoveryStore = localRecoveryStore;
            _taskManager = taskManager;
            _taskPersistor = taskPersistor;
            _reportersContainer = reportersContainer;
            _backendVerifier = backendVerifier;
            _coreDataInfoService = coreDataInfoService;
            _recoveryForm = recoveryForm;
            _webViewOperations = webViewOperations;
            _authenticationStateService = authenticationStateService;
            _systemInformation = systemInformation;
            _coreDataClient = coreDataClient;
            _systemInformationReporter = systemInformationReporter;
            _nodeCache = nodeCache;

            // RecoverFileEvent is static, so this handler stays subscribed for the life of the
            // process and ManuallyRecoverFile on any instance reaches it.
            RecoverFileEvent += CoredataForm_RecoverFileEvent;
            _localRecoveryStore.FailedToAddNoteToRecoveryStoreFileToBigEvent += LocalRecoveryStore_FailedToAddNoteToRecoveryStoreEvent;
            _localRecoveryStore.FailedToAddNoteToRecoveryStoreFileErrorEvent += LocalRecoveryStore_FailedToAddNoteToRecoveryStoreFileErrorEvent;
            // Tray menu actions are routed to the same Exit, ShowForm and MaybeLogin paths that
            // the window menu uses.
            _trayNotifier.OnExit += TrayNotifierOnExit;
            _trayNotifier.OnShowForm += TrayNotifierOnShowForm;
            _trayNotifier.OnShowSettings += TrayNotifierOnShowSettings;

            // Reporters are registered before any task can be queued, so every task type listed
            // there reports from its first run.
            SetupTaskReporters();
            _webViewOperations.Initialize();
            _webViewOperations.LoadCachedCookies();
        }

        /// <summary>
        /// Designer-only constructor; the public constructor chains to it so the controls exist
        /// before dependencies are stored.
        /// </summary>
        private CoredataForm() => InitializeComponent();

        /// <summary>
        /// Lets the user change settings and, only if the dialog returned OK, re-verifies the
        /// backend with the new values; a cancelled, already open or disposed settings form leaves
        /// the engine and connection as they were.
        /// </summary>
        public void MaybeLogin()
        {
            Log.Info("MaybeLogin(): start");
            if (ShowSettings())
            {
                // A running engine is stopped first, so a later StartEngine call starts it against
                // the connection made from the new settings instead of returning early because it
                // is already started.
                if (_engine.IsEngineStarted)
                {
                    _engine.Stop();
                }

                Log.Debug("MaybeLogin: Start verifying backend after Settings window is closed...");
                if (_configuration.AuthenticationType == AuthenticationType.Browser && !PromptForBrowserLogin())
                    return;

                // Verification is tagged as a GUI attempt, the same source ShowSettings checks to
                // decide whether an authentication is already in progress.
                var verifyResult = _backendVerifier.VerifySettings(_configuration, EAuthenticationAttemptSource.Gui);
                Log.Debug($"MaybeLogin: Verifying backend - {(verifyResult.IsValid ? "success" : "failed")}");

                if (verifyResult.IsValid)
                {
                    Log.Info("Login succeed");
                }
                else
                {
                    Log.Warn($"Login failed: {verifyResult.Status}");
                    // On failure the health subscriber is told there is no connection before the
                    // user sees the message box and the "Not connected" status.
                    ConnectionHealthSubscriber.NotifyNoConnection();
                    ShowConnectionFailureMessage(verifyResult.AuthenticationFailed);
                    ShowConnectionState("Not connected", ToolTipIcon.Warning, true);
                }
            }
            Log.Info("MaybeLogin(): end");
        }

        /// <summary>
        /// First call runs the full one-time setup, which itself starts the engine; every later
        /// call only starts the engine, and StartEngine returns at once if it is already running.
        /// </summary>
        public void NotifyConnected(bool showNotification = true)
        {
            if (!ConnectionDependenciesInitialized)
            {
                InitializeConnectionDependencies();
            }
            else
            {
                StartEngine();
            }
        }

        /// <summary>
        /// Updates the status bar only when statusBar is true, but always raises a tray balloon;
        /// passing ShowForm lets the balloon bring the window back.
        /// </summary>
        public void ShowConnectionState(string connectionState, ToolTipIcon icon, bool statusBar = true)
        {
            if (statusBar)
            {
                this.statusConnection.Text = connectionState;
            }

            var balloon = new Balloon("Connection", connectionState, icon, ShowForm, 10000);
            _trayNotifier.ShowBalloonTip(balloon);
        }

        /// <summary>
        /// Runs forever on a background task started from Load; it only does work while the window
        /// is visible and not minimized, so a hidden tray-only window costs one delay per tick.
        /// </summary>
        private async Task UpdateTasksAsync()
        {
	        while (true)
	        {
		        await Task.Delay(GuiUpdateIntervalMs);

		        if (Visible && WindowState != FormWindowState.Minimized)
		        {
			        // The tray animation helper is built lazily on the first visible tick, since
			        // _systemTray is null until then.
			        if (!_updateDependenciesInitialized)
			        {
				        InitializeUpdateDependencies();
			        }

			        // Tray icon animates while at least one task is Running and stops once none
			        // are; checking IsAnimating avoids restarting an animation that is already
			        // playing.
			        if (_taskManager.GetTasksInfo(t => t.Progress.Status == TaskStatus.Running).Any())
			        {
				        if (!_systemTray.IsAnimating)
				        {
					        _systemTray.StartAnimation(100, 10000); // start animating icon for 10 seconds
				        }
			        }
			        else
			        {
				        if (_systemTray.IsAnimating)
				        {
					        _systemTray.StopAnimation();
				        }
			        }

			        // The list is drawn on the UI thread. A failure to draw it is logged and the loop
			        // goes on, so one bad tick does not stop later updates.
			        try
			        {
				        this.SafeInvoke(UpdateTaskList);
			        }
			        catch (Exception e)
			        {
				        Log.Error("Caught unhandled exception trying to update task list GUI", e);
			        }
		        }
	        }
        }

        /// <summary>
        /// Explicit interface member that forwards to the SafeInvoke extension, so code holding
        /// only IMainForm can marshal actions onto this form's UI thread.
        /// </summary>
        void IMainForm.SafeInvoke(Action action) => this.SafeInvoke(action);

        /// <summary>
        /// Returns true only when the modal settings dialog closes with OK, after the new values
        /// have been applied; every other path returns false so callers skip re-verification.
        /// </summary>
        private bool ShowSettings()
        {
	        if (_settingsForm.IsDisposed)
	        {
		        return false;
	        }

	        // form is open - give it focus
	        if (_settingsForm.Visible)
	        {
		        _settingsForm.Focus();
		        return false;
	        }

	        // If a GUI-started authentication is still running, the form is shown modeless instead
	        // of opening a second modal dialog over it.
	        if (_authenticationStateService.IsAuthAttemptInProgress == true &&
	            _authenticationStateService.CurrentAttemptSource == EAuthenticationAttemptSource.Gui)
	        {
		        _settingsForm.Show(this);
		        return false;
	        }

	        if (_settingsForm.ShowDialog(this) == DialogResult.OK)
	        {
		        // Settings are applied in this order: log menu state, Sentry DSN, then engine,
		        // temp-file, buffer and recovery limits; the same limit block is repeated in
		        // InitializeConnectionDependencies.
		        CheckSendLogsToCoreDataAvailability();

		        CoreData.Common.Logging.Sentry.SentryAppender.Default.UpdateSentryDsn(_configuration, _coreDataClient.RemoteUserName);

		        _engine.PersistTasks = _settingsForm.SaveQueue;
		        TempFileHelper.SetIgnoredFileExtensions(_settingsForm.IgnoredFileExtensions);
		        // Sizes are entered in megabytes and stored in bytes; for example a BufferSize of
		        // 64 becomes 64 * 1024 * 1024 = 67108864.
		        MemoryManager.MAX_SIZE = _settingsForm.BufferSize * 1024 * 1024;
		        MemoryManager.MAX_FILE_SIZE = _settingsForm.MaxBufferFileSize * 1024 * 1024;
		        // Recovery limits are multiplied first and then cast to long, so the long cast
		        // applies to the product.
		        _localRecoveryStore.MaxFileSize = (long)(_settingsForm.MaxRecoveryFilesize * 1024 * 1024);
		        _localRecoveryStore.MaxStoreSize = (long)(_settingsForm.MaxRecoveryStoreSize * 1024 * 1024);
		        return true;
	        }

	        return false;
        }

        /// <summary>
        /// Enables log sending only when an SMTP configuration exists, and makes the log-level
        /// check marks match the sender's current level, so at most one of the four items is
        /// checked.
        /// </summary>
        private void CheckSendLogsToCoreDataAvailability()
        {
            var enabled = _configuration.Smtp != null;
            this.sendToCoreDataAdvancedToolStripMenuItem.Enabled = enabled;

            var logLevel = _logSender.LogLevel;
            this.traceToolStripMenuItem.Checked = Level.Trace.Equals(logLevel);
            this.debugToolStripMenuItem.Checked = Level.Debug.Equals(logLevel);
            this.infoToolStripMenuItem.Checked = Level.Info.Equals(logLevel);
            this.errorToolStripMenuItem.Checked = Level.Error.Equals(logLevel);
        }

        private void OpenErrorDialog(string dialogTitle, string dialogMessage)
        {
            OpenDialog(dialogTitle, dialogMessage, MessageBoxIcon.Error);
        }

        /// <summary>
        /// A temporary TopMost form is used as owner so the message box opens above other windows;
        /// the using block disposes that owner once the box is closed.
        /// </summary>
        private void OpenDialog(string dialogTitle, string dialogMessage, MessageBoxIcon icon)
        {
            using (var form = new Form() { TopMost = true })
            {
                MessageBox.Show(form, dialogMessage, dialogTitle, MessageBoxButtons.OK, icon);
            }
        }

        /// <summary>
        /// Picks the driver action from the first matching command-line switch, update being the
        /// default, and returns the engine's Initialize result; a true result makes the Load
        /// handler exit the application.
        /// </summary>
        private bool DriverOperations()
        {
            DriverOperationsOptions options = DriverOperationsOptions.None;
            var operation = "update";

            string[] args = Environment.GetCommandLineArgs();
            // Break stops at the first switch, so with both /installdriver and /uninstalldriver
            // present the one listed earlier wins.
            foreach (string arg in args)
            {
                if (arg == "/installdriver")
                {
                    options = DriverOperationsOptions.InstallDriver;
                    operation = "install";
                    break;
                }
                else if (arg == "/uninstalldriver")
                {
                    options = DriverOperationsOptions.RemoveDriver;
                    operation = "uninstall";
                    break;
                }
            }

            // Each of the three caught driver exceptions shows a message and falls through to
            // return true, so the Load handler exits after the user has seen it.
            try
            {
                return _engine.Initialize(options);
            }
            catch (DriverNotRunningException ex)
            {
                var message = "Error occurred during startup. Driver is not running, exit the application.";
                Log.Error(message, ex);
                MessageBox.Show(message, @"CoreData Desktop", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
            catch (RestartRequiredException ex)
            {
                // The operation word fills in the message, for example "in order to install the
                // drivers" when /installdriver was given.
                var message = $"System restart is required in order to {operation} the drivers.\rPlease, restart your computer now.";
                Log.Warn(message, ex);
                MessageBox.Show(this, message, @"CoreData Desktop", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            }
            catch (DriverException ex)
            {
                var message = $"Error occurred during startup when loading CBFS driver: {ex.Message}.";
                Log.Error(message, ex);
                MessageBox.Show(message, @"CoreData Desktop", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }

            return true;
        }

        /// <summary>
        /// Rebuilds the list from the GUI-visible tasks on every call; it is invoked on the UI
        /// thread by UpdateTasksAsync through SafeInvoke.
        /// </summary>
        public void UpdateTaskList()
        {
            var tasks = _taskManager.GetGUIVisibleTasks().ToArray();
            var running = tasks.Where(t => t.Progress.Status == TaskStatus.Running);
            // Only the first 20 tasks get rows; with 25 tasks extraCount is 5 and a final row
            // reads "5 tasks not shown", with 21 it reads "1 task not shown", and with 20 or fewer
            // no extra row is added.
            var extraCount = tasks.Count() - 20;

            // BeginUpdate and EndUpdate bracket the clear-and-refill so the list repaints once
            // rather than per row.
            this.lvTasks.BeginUpdate();
            this.lvTasks.Items.Clear();
            foreach (var task in tasks.Take(20))
            {
                this.lvTasks.Items.Add(task.ToString()).SubItems.Add(task.Progress.ToString());
            }

            if (extraCount > 0)
            {
                this.lvTasks.Items.Add($@"{extraCount} task{(extraCount == 1 ? "" : "s")} not shown");
            }

            this.lvTasks.EndUpdate();

            // Status text counts all tasks, not just the 20 shown, and is emptied when the queue
            // is empty.
            this.statusTasks.Text = tasks.Any() ? $@"{tasks.Count()} tasks in queue, {running.Count()} tasks running" : String.Empty;
        }

        /// <summary>
        /// Minimizing hides the window and removes its taskbar button, leaving only the tray icon;
        /// ShowForm reverses both.
        /// </summary>
        private void CoredataForm_Resize(object sender, EventArgs e)
        {
            Log.Debug("UI::Resize() Begin");
            if (FormWindowState.Minimized == WindowState)
            {
                Hide();
                ShowInTaskbar = false;
            }
            Log.Debug("UI::Resize() End");
        }

        /// <summary>Handler for manual attempts to recover a local file.
        /// </summary>
        public void ManuallyRecoverFile(string path, string title)
        {
            // Raising the static event with no subscribers is skipped.
            if (RecoverFileEvent != null)
            {
                RecoverFileEvent(path, title);
            }
        }

        /// <summary>
        /// Static, so every form instance shares one invocation list; the constructor subscribes
        /// each instance's handler.
        /// </summary>
        private static event Action<string, string> RecoverFileEvent;

        /// <summary>Automatic handler of failed attempts to commit local file changes, typically due to an OUTDATED or locked file.
        /// </summary>
        private void CoredataForm_RecoverFileEvent(string path, string title)
        {
            // The event can be raised from worker threads, so the call is re-dispatched onto the
            // UI thread before any dialog is opened.
            if (this.InvokeRequired)
            {
                this.Invoke(new Action<string, string>(CoredataForm_RecoverFileEvent), path, title);
                return;
            }
            OpenErrorDialog(@"Coredata Desktop", title);

            // A stored recovery copy is offered through a save dialog, and the copy is written on
            // a thread pool thread so the UI is not blocked; with no stored copy the recovery form
            // is opened instead.
            string recoveryPath = _localRecoveryStore.LatestRecoveryStoreFilepath(path);
            if (recoveryPath != null)
            {
                var dialog = new SaveFileDialog() { FileName = Path.GetFileName(path), DefaultExt = Path.GetExtension(path), Filter = "All files (*.*)|*.*" };

                if (dialog.ShowDialog() == DialogResult.OK)
                {
                    ThreadPool.QueueUserWorkItem(_ =>
                    {
                        _localRecoveryStore.RecoverFile(recoveryPath, dialog.FileName);
                    });
                }
            }
            else
            {
                _recoveryForm.TopMost = true;
                _recoveryForm.ShowDialog();
            }

            // Runs on every path, after the user has handled the dialog, so the local content for
            // the path is cleared whether or not it was recovered.
            _engine.ClearLocalContent(path);
        }

        /// <summary>
        /// A user close without _canExit is cancelled and turned into a minimize, which the Resize
        /// handler then turns into hide-to-tray; any other close reason or an Exit call runs the
        /// shutdown steps below.
        /// </summary>
        private void CoredataForm_FormClosing(object sender, FormClosingEventArgs e)
        {
            Log.Debug("UI::FormClosing() Begin");
            if (e.CloseReason == CloseReason.UserClosing && !_canExit)
            {
                e.Cancel = true;
                WindowState = FormWindowState.Minimized;
                Log.Debug("UI::FormClosing() End (return)");
                return;
            }
            // Set here as well so the shutdown steps also run for a close that was not started by
            // Exit, and so VerifySettingsConnection sees the form is ending.
            _canExit = true;

            // Cancelling the shared token signals background work tied to the application's
            // activity to stop before the engine is disposed.
            _appActivity.TokenSource.Cancel();

            // Recovery-store handlers are detached so no balloon is raised against a tray icon
            // that is about to be hidden.
            _localRecoveryStore.FailedToAddNoteToRecoveryStoreFileToBigEvent -= LocalRecoveryStore_FailedToAddNoteToRecoveryStoreEvent;
            _localRecoveryStore.FailedToAddNoteToRecoveryStoreFileErrorEvent -= LocalRecoveryStore_FailedToAddNoteToRecoveryStoreFileErrorEvent;

            // Unregistering is guarded by IsRegistered; reading CDDSClient here creates it if it
            // was never used.
            if (CDDSClient.IsRegistered)
            {
                CDDSClient.Unregister();
            }

            _coreFS.CleanupTempFiles();

            _recoveryForm.Close();
            _engine.Dispose();
            _trayNotifier.Visible = false;
            Log.Debug("UI::FormClosing() End");
            Log.Info("Exiting, reason: " + e.CloseReason.ToString());
        }

        /// <summary>
        /// Tray balloon raised when the recovery store refuses a file because of its size limit.
        /// </summary>
        private void LocalRecoveryStore_FailedToAddNoteToRecoveryStoreEvent(string nodeName)
        {
            var balloon = new Balloon("File not added to local recovery store", $"File {nodeName} was not stored in recovery store due to file size limit", ToolTipIcon.Info, null, 5000);
            _trayNotifier.ShowBalloonTip(balloon);
        }

        /// <summary>
        /// Tray balloon raised when the recovery store fails to keep a file; the store's error text
        /// is shown on a new line.
        /// </summary>
        private void LocalRecoveryStore_FailedToAddNoteToRecoveryStoreFileErrorEvent(string nodeName, string errorMessage)
        {
            var balloon = new Balloon("File not added to local recovery store", $"File {nodeName} was not stored in recovery store due to error{Environment.NewLine}{errorMessage}", ToolTipIcon.Info, null, 5000);
            _trayNotifier.ShowBalloonTip(balloon);
        }

        /// <summary>
        /// Startup sequence; the order matters because the settings form built here is used by
        /// VerifySettingsConnection and later by InitializeConnectionDependencies.
        /// </summary>
        private void CoredataForm_Load(object sender, EventArgs e)
        {
            Log.Debug("UI::FormLoad() register file system driver");
            CBFSHandler.Register();
           
            // DriverOperations returning true ends the app, as does ActivateExisting returning
            // true; only when both are false does the UI startup go on.
            if (DriverOperations())
            {
                Exit();
                return;
            }
            else if (_appSingleton.ActivateExisting())
            {
                Exit();
                return;
            }

            Log.Debug("UI::FormLoad() starts");
            
            _configuration.MigrateRegistry();
            // A fresh 16-byte key is generated on every start and stored in a static field, so
            // each process run gets its own key.
            SeekableCryptoStream.KEY = CoreData.Common.Encryption.Random.GenerateRandomBytes(16);
            CheckSendLogsToCoreDataAvailability();
            this.Text = $"{_systemInformation.GetAssemblyTitle()} {_systemInformation.GetAppDisplayVersion()}";

            _authenticationStateService.InitProduct(Assembly.GetExecutingAssembly());
            // Cookies loaded from the web view are handed to the backend verifier before the
            // settings form is built around that verifier.
            _backendVerifier.CachedCookies = _webViewOperations.LoadCachedCookies();
            _settingsForm = CoreData.Common.Settings.CoredataSettings.Builder(_configuration, _backendVerifier, _webViewOperations)
	                .Title(Text + " - Settings")
	                .TurnOffIcon()
	                .Build();
            if (Environment.GetCommandLineArgs().Contains("-nossl"))
            {
	            ServicePointManager.ServerCertificateValidationCallback = (s, certificate, chain, sslPolicyErrors) => sslPolicyErrors == SslPolicyErrors.None;
            }

            // Blocks the UI thread until settings are verified, the user gives up in the settings
            // dialog, or verification reports too many failures.
            VerifySettingsConnection();

            // Service start and the endless task-list loop run off the UI thread and are not
            // awaited, so Load returns immediately; any exception from either is only logged.
            Task.Run(async () =>
            {
	            try
	            {
		            Log.Debug("UI::FormLoad() ServiceRunner.Start() start");
		            await ServiceRunner.Start().ConfigureAwait(false);
		            Log.Debug("UI::FormLoad() ServiceRunner.Start() end");

		            Log.Debug("UI::FormLoad() UpdateTasksAsync() is run");
		            await UpdateTasksAsync().ConfigureAwait(false);
	            }
	            catch (Exception exception)
	            {
		            Log.Error($"UI::FormLoad() exception is thrown. Reason: {exception.Message}");
	            }
            }).ConfigureAwait(false);

            Log.Debug("UI::FormLoad() ends");
        }

        /// <summary>
        /// Loops until something ends it: saved settings are loaded and verified, and if that does
        /// not succeed the settings dialog is shown; a cancelled dialog, a valid result, a null
        /// result or an exiting form ends the loop.
        /// </summary>
        private void VerifySettingsConnection()
        {
	        Log.Info($"VerifySettingsConnection(): starts");

	        while (true)
	        {
		        if(_canExit)
			        break;

		        if (_settingsForm.LoadSettings())
		        {
			        if (_configuration.AuthenticationType == AuthenticationType.Browser && !PromptForBrowserLogin())
				        break;

			        var verifyResult = _backendVerifier.VerifySettings(_configuration, EAuthenticationAttemptSource.Gui);
			        Log.Info($"VerifySettingsConnection(): Verify result: {verifyResult?.Status}");

			        // A null result is read as too many failed connection attempts in a row, and
			        // the loop stops without showing the settings dialog again.
			        if (verifyResult == null)
			        {
				        Log.Error("VerifySettingsConnection(): There were too many failed connection attempts in a row.");
				        ShowConnectionFailureMessage(false);
				        ShowConnectionState("Not connected", ToolTipIcon.Warning);
				        break;
			        }

			        if (verifyResult.IsValid)
			        {
				        // On success, callbacks are registered so the settings form can report a
				        // lost authentication and start or stop the CDDS service on connect and
				        // disconnect.
				        _settingsForm.OnNoAuth(() =>
				        {
					        ConnectionHealthSubscriber.NotifyNoConnection();
					        ShowConnectionState("Not connected", ToolTipIcon.Warning);
				        });
				        _settingsForm.OnSuccessAuth(() => Task.Run(async () => { await ServiceRunner.StartSingleService<ICDDSService>(); }));
				        _settingsForm.OnDisconnect(() => Task.Run(async () => { await ServiceRunner.StopSingleService<ICDDSService>(); }));
				        break;
			        }

			        // An authentication failure shows the message box before the settings dialog
			        // reopens; any other invalid result is only logged.
			        if (verifyResult.AuthenticationFailed)
			        {
				        Log.Warn($"VerifySettingsConnection(): Authentication fails, status={verifyResult.Status}");
				        ShowConnectionFailureMessage(verifyResult.AuthenticationFailed);

			        }
			        else
			        {
				        Log.Warn($"VerifySettingsConnection(): Authentication was not performed, status={verifyResult.Status}");

			        }
		        }

		        // LoadSettings returning false also lands here, so missing saved settings lead
		        // straight to the dialog; only an OK in the dialog runs another round.
		        if (!ShowSettings())
			        break;
	        }
        }

        /// <summary>
        /// Builds the tray animation helper once; a second call is logged as an error and ignored.
        /// </summary>
        private void InitializeUpdateDependencies()
        {
            Log.Info("Initializing update dependencies..");
            if (_updateDependenciesInitialized)
            {
                Log.Error("Update dependencies already initialized");
                return;
            }
            _systemTray = new SysTray(_trayNotifier);
            _systemTray.SetAnimationClip(Resources.loading_data);
            _updateDependenciesInitialized = true;
            Log.Info("Update dependencies initialized");
        }

        /// <summary>
        /// One-time setup after the first successful connection; if the engine cannot be started it
        /// returns before setting ConnectionDependenciesInitialized, so the whole setup runs again
        /// on the next NotifyConnected.
        /// </summary>
        private void InitializeConnectionDependencies()
        {
            Log.Info("Initializing connection dependencies.");
            if (ConnectionDependenciesInitialized)
            {
                Log.Error("Connection dependencies already initialized");
                return;
            }

            var args = Environment.GetCommandLineArgs();

            // Limits are applied before StartEngine so the engine starts with the buffer, recovery
            // and queue-persistence values from the settings form.
            TempFileHelper.SetIgnoredFileExtensions(_settingsForm.IgnoredFileExtensions);

            MemoryManager.MAX_SIZE = _settingsForm.BufferSize * 1024 * 1024;
            MemoryManager.MAX_FILE_SIZE = _settingsForm.MaxBufferFileSize * 1024 * 1024;
            _localRecoveryStore.MaxFileSize = (long)(_settingsForm.MaxRecoveryFilesize * 1024 * 1024);
            _localRecoveryStore.MaxStoreSize = (long)(_settingsForm.MaxRecoveryStoreSize * 1024 * 1024);

            _engine.PersistTasks = _settingsForm.SaveQueue;
            var engineStarted = StartEngine();
            if (!engineStarted)
            {
                return;
            }

            // The version check runs only after the engine has started.
            CheckCoreDataVersion();

            _virtualNodeController.Initialize();
            // The virtual node controller must be initialized before its Root is passed to the
            // node cache.
            _nodeCache.UpdateDocumentCache(_virtualNodeController.Root);

            // Marshalled to the UI thread because this method can be reached from a non-UI caller;
            // the Resize handler then hides the minimized window to the tray.
            this.SafeInvoke(() => WindowState = FormWindowState.Minimized);
            _trayNotifier.Visible = true;

            // The recovery store is initialized with the user name and password joined by a colon.
            _localRecoveryStore.Initialize(_settingsForm.Username + ":" + _settingsForm.Password);

            // Persisted tasks are reloaded into the task manager only after the engine is running.
            foreach (var task in _taskPersistor.Load())
            {
                _taskManager.QueueTask(task);
            }

            if (_configuration.AutoUpdate)
            {
                _trayNotifier.ShowUpdateCheckResults(false);
            }

            if (_systemInformation.FirstLogin)
            {
                // LastLoginVersion is saved only when the report completes successfully, so a
                // failed or faulted report leaves the first-login state to be retried on a later
                // start.
                _systemInformationReporter.ReportSystemInformationAsync(_settingsForm.Url)
                    .ContinueWith(t => _configuration.LastLoginVersion = _systemInformation.GetAppVersion(), TaskContinuationOptions.OnlyOnRanToCompletion);
            }

            // The value after -content_cache_timeout is parsed as an integer into the static
            // NodeCache timeout; for example "-content_cache_timeout 30" sets it to 30.
            var i = 0;
            foreach (var arg in args)
            {
                if (arg == "-content_cache_timeout")
                {
                    NodeCache.LOCAL_CONTENT_TIMEOUT = Int32.Parse(args[i + 1]);
                }
                ++i;
            }

            ConnectionDependenciesInitialized = true;
            Log.Info("Connection dependencies initialized");
        }

        /// <summary>
        /// Resets the info service before asking, so the supported-version answer is fetched fresh
        /// for this connection; an unsupported version shows the required minimum and calls
        /// Application.Exit.
        /// </summary>
        private void CheckCoreDataVersion()
        {
            var appVersion = _systemInformation.GetAppVersion();
            _coreDataInfoService.Reset();
            if (!_coreDataInfoService.IsSupportedVersion(CoreDataVersions.Desktop, appVersion, out var minimumSupportedVersion))
            {
                MessageBox.Show($"This version of CoreData Desktop is not supported by the server, please update your CoreData Desktop to version {minimumSupportedVersion} or later.", $"CoreData Desktop {appVersion} not supported", MessageBoxButtons.OK, MessageBoxIcon.Error);
                Application.Exit();
                return;
            }
            Log.Info($"CoreData API Version: {_coreDataInfoService.ApiVersion}");
        }

        /// <returns>true, if engine is started, false -otherwise.</returns>
        private bool StartEngine()
        {
            Log.Info($"StartEngine(): start method. Engine.Active: {_engine.IsEngineStarted}");
            lock (_engineSyncRoot)
            {
                if (_engine.IsEngineStarted)
                {
                    Log.Warn("StartEngine(): Engine already started");
                    return true;
                }
                // A missing connection triggers one verification using the stored configuration,
                // and the result is logged with "Unknown" when it is null.
                if (_backendVerifier.Connection == null)
                {
                    var backendVerifyResult = _backendVerifier.VerifySettings(EAuthenticationAttemptSource.Gui);
                    Log.Warn($"StartEngine(): CoreData connection was null. Authenticate status \"{(backendVerifyResult?.Status.ToString() ?? "Unknown")}\", backend connection is {(_backendVerifier.Connection == null ? "null" : "not null")}");
                }

                if (_backendVerifier.Connection != null)
                {
                    Log.Info("StartEngine(): Engine will be started shortly...");
                    _engine.Start(_backendVerifier.Connection);
                }
                else
                {
                    Log.Fatal("StartEngine(): Engine doesn't start, because connection to CoreData unavailable");
                    return false;
                }

                return true;
            }
        }

        /// <summary>
        /// Upload tasks report both as a tray bubble and through the failure reporter bound to this
        /// form; download, delete and rename tasks report only as a bubble.
        /// </summary>
        private void SetupTaskReporters()
        {
            CoreDataFailureReporter failureReporter = new CoreDataFailureReporter(this);
            BubbleReporter bubbleReporter = new BubbleReporter(_trayNotifier);

            _reportersContainer.SetReporter<DownloadFileTask>(bubbleReporter);
            _reportersContainer.SetReporter<UploadFileTask>(new CombinedReporter(bubbleReporter, failureReporter));
            _reportersContainer.SetReporter<DeleteFileTask>(bubbleReporter);
            _reportersContainer.SetReporter<RenameFileTask>(bubbleReporter);
        }

        /// <summary>Only show failure message if it is known that backend should be reachable (disabled during setup/testing/debug)
        /// </summary>
        private void ShowConnectionFailureMessage(bool authFailed)
        {
            if (_backendVerifier.Enabled)
            {
                MessageBox.Show(authFailed
                    ? "Authentication failed, check your settings"
                    : "Unable to connect to CoreData, check your settings",
                    "CoreData", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            }

        }

        private bool PromptForBrowserLogin()
        {
            return true;
        }

        /// <summary>
        /// Task column takes the list width minus the status column and a 30-pixel margin; with a
        /// 598-pixel list and an 80-pixel status column it becomes 488.
        /// </summary>
        private void lvTasks_Resize(object sender, EventArgs e)
        {
            lvTasks.Columns[0].Width = lvTasks.Width - (lvTasks.Columns[1].Width + 30);
        }

        private void settingsToolStripMenuItem1_Click_1(object sender, EventArgs e)
        {
            MaybeLogin();
        }

        /// <summary>
        /// The status bar width minus 24 pixels is split 55/45 between connection and task labels;
        /// a 624-pixel bar gives w = 600, so 330 and 270.
        /// </summary>
        private void statusBar_Resize(object sender, EventArgs e)
        {
            var w = statusBar.Width - 24;
            statusConnection.Width = (int)Math.Round(0.55 * w);
            statusTasks.Width = (int)Math.Round(0.45 * w);
        }

        private void recoverFromStoreToolStripMenuItem_Click(object sender, EventArgs e)
        {
            _recoveryForm.ShowDialog();
        }

        private void exitToolStripMenuItem1_Click(object sender, EventArgs e)
        {
            Exit();
        }

        /// <summary>
        /// Only an explicit Yes stops the running tasks; No and Cancel leave the queue untouched.
        /// </summary>
        private void clearTaskQueueToolStripMenuItem_Click(object sender, EventArgs e)
        {
            if (MessageBox.Show("Are you sure you want to clear CoreData task queue? \r\nYou might loose changes to your recently edited documents.", "Clear CoreData task queue?", MessageBoxButtons.YesNoCancel, MessageBoxIcon.Warning) == DialogResult.Yes)
            {
                _engine.StopAllRunningTasks();
            }
        }

        /// <summary>
        /// Opens the log location with the shell; any failure is logged and shown as a tray balloon
        /// instead of being thrown.
        /// </summary>
        private void openLogsFolderToolStripMenuItem_Click(object sender, EventArgs e)
        {
            try
            {
                System.Diagnostics.Process.Start(_logSender.LogLocation);

            }
            catch (Exception exception)
            {
                Log.Error(exception.Message, exception);
                var balloon = new Balloon("Error", "Unable to open log folder", ToolTipIcon.Error, null, 10000);
                _trayNotifier.ShowBalloonTip(balloon);
            }
        }

        /// <summary>
        /// Each log-level handler clears the other three check marks, keeping the menu in step with
        /// the level set on the log sender.
        /// </summary>
        private void traceToolStripMenuItem_Click(object sender, EventArgs e)
        {
            traceToolStripMenuItem.Checked = true;
            debugToolStripMenuItem.Checked = false;
            infoToolStripMenuItem.Checked = false;
            errorToolStripMenuItem.Checked = false;
            _logSender.LogLevel = Level.Trace;
        }

        private void debugToolStripMenuItem_Click(object sender, EventArgs e)
        {
            traceToolStripMenuItem.Checked = false;
            debugToolStripMenuItem.Checked = true;
            infoToolStripMenuItem.Checked = false;
            errorToolStripMenuItem.Checked = false;
            _logSender.LogLevel = Level.Debug;
        }

        private void infoToolStripMenuItem_Click(object sender, EventArgs e)
        {
            traceToolStripMenuItem.Checked = false;
            debugToolStripMenuItem.Checked = false;
            infoToolStripMenuItem.Checked = true;
            errorToolStripMenuItem.Checked = false;
            _logSender.LogLevel = Level.Info;
        }

        private void errorToolStripMenuItem_Click(object sender, EventArgs e)
        {
            traceToolStripMenuItem.Checked = false;
            debugToolStripMenuItem.Checked = false;
            infoToolStripMenuItem.Checked = false;
            errorToolStripMenuItem.Checked = true;
            _logSender.LogLevel = Level.Error;
        }

        /// <summary>
        /// Nothing is sent if the dialog is cancelled or no files are selected.
        /// </summary>
        private void sendToCoreDataAdvancedToolStripMenuItem_Click(object sender, EventArgs e)
        {
            var excludeForm = new AdvancedSendLogsForm(_logSender.LogLocation);
            if (excludeForm.ShowDialog(this) != DialogResult.OK || excludeForm.SelectedItems.Length == 0)
            {
                return;
            }

            SendLogsToCoreData(excludeForm.SelectedItems, excludeForm.IssueDescription);
        }

        /// <summary>
        /// Sending runs on a background task; the menu item is disabled through SafeInvoke while it
        /// runs and re-enabled after SendLogs returns.
        /// </summary>
        private void SendLogsToCoreData(string[] includedFiles, string issueDescription)
        {
            Task.Run(() =>
            {
                this.SafeInvoke(() => this.sendToCoreDataAdvancedToolStripMenuItem.Enabled = false);
                _logSender.SendLogs(this, includedFiles, issueDescription);
                this.SafeInvoke(() => this.sendToCoreDataAdvancedToolStripMenuItem.Enabled = true);
            });
        }

        private void TrayNotifierOnShowSettings(object sender, EventArgs e) => MaybeLogin();

        private void TrayNotifierOnShowForm(object sender, EventArgs eventArgs) => ShowForm();

        private void TrayNotifierOnExit(object sender, EventArgs eventArgs) => Exit();

        /// <summary>
        /// Reverses the hide-to-tray done by the Resize handler by showing, restoring and
        /// reactivating the window and its taskbar button; a disposed form is skipped.
        /// </summary>
        private void ShowForm()
        {
            if (IsDisposed)
            {
                Log.Debug("UI::ShowForm() don't run as the form is disposed");
                return;
            }

            Log.Debug("UI::ShowForm() Begin");
            BringToFront();
            Show();
            WindowState = FormWindowState.Normal;
            ShowInTaskbar = true;
            Activate();
            Log.Debug("UI::ShowForm() End");
        }

        /// <summary>
        /// Setting _canExit before Close is what lets FormClosing run the shutdown steps instead of
        /// cancelling and minimizing.
        /// </summary>
        private void Exit()
        {
            _canExit = true;
            Hide();
            Close();
        }

        /// <summary>
        /// Service runner and CDDS client are disposed only when designer components exist; reading
        /// these properties creates the lazy instances if they were never used.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
                ServiceRunner?.Dispose();
                CDDSClient?.Dispose();
            }
            base.Dispose(disposing);
        }

        /// <summary>
        /// Designer-created controls, built in InitializeComponent and referenced by the handlers
        /// above.
        /// </summary>
        private System.ComponentModel.IContainer components;
        private System.Windows.Forms.ListView lvTasks;
        private System.Windows.Forms.Label lblTasks;
        private System.Windows.Forms.ColumnHeader columnHeader1;
        private System.Windows.Forms.ColumnHeader columnHeader2;
        private System.Windows.Forms.StatusStrip statusBar;
        private System.Windows.Forms.ToolStripStatusLabel statusConnection;
        private System.Windows.Forms.ToolStripStatusLabel statusTasks;
        private System.Windows.Forms.MenuStrip menuStrip1;
        private System.Windows.Forms.ToolStripMenuItem settingsToolStripMenuItem;
        private System.Windows.Forms.ToolStripMenuItem diagnosticsToolStripMenuItem1;
        private System.Windows.Forms.ToolStripMenuItem recoverFromStoreToolStripMenuItem1;
        private System.Windows.Forms.ToolStripMenuItem clearTaskQueueToolStripMenuItem1;
        private System.Windows.Forms.ToolStripMenuItem exitToolStripMenuItem;
        private System.Windows.Forms.ToolStripMenuItem logsToolStripMenuItem;
        private System.Windows.Forms.ToolStripMenuItem openLogsFolderToolStripMenuItem;
        private System.Windows.Forms.ToolStripMenuItem logLevelToolStripMenuItem;
        private System.Windows.Forms.ToolStripMenuItem debugToolStripMenuItem;
        private System.Windows.Forms.ToolStripMenuItem infoToolStripMenuItem;
        private System.Windows.Forms.ToolStripMenuItem errorToolStripMenuItem;
        private System.Windows.Forms.ToolStripMenuItem sendToCoreDataAdvancedToolStripMenuItem;
        private System.Windows.Forms.ToolStripMenuItem traceToolStripMenuItem;

        /// <summary>
        /// Builds the task list, status bar and menus and wires their events to the handlers above;
        /// the form's Load, Resize and FormClosing events are attached here too.
        /// </summary>
        private void InitializeComponent()
        {
            var resources = new System.ComponentModel.ComponentResourceManager(typeof(CoredataForm));
            this.lvTasks = new System.Windows.Forms.ListView();
            this.columnHeader1 = new System.Windows.Forms.ColumnHeader();
            this.columnHeader2 = new System.Windows.Forms.ColumnHeader();
            this.lblTasks = new System.Windows.Forms.Label();
            this.statusBar = new System.Windows.Forms.StatusStrip();
            this.statusConnection = new System.Windows.Forms.ToolStripStatusLabel();
            this.statusTasks = new System.Windows.Forms.ToolStripStatusLabel();
            this.menuStrip1 = new System.Windows.Forms.MenuStrip();
            this.settingsToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            this.diagnosticsToolStripMenuItem1 = new System.Windows.Forms.ToolStripMenuItem();
            this.recoverFromStoreToolStripMenuItem1 = new System.Windows.Forms.ToolStripMenuItem();
            this.clearTaskQueueToolStripMenuItem1 = new System.Windows.Forms.ToolStripMenuItem();
            this.logsToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            this.sendToCoreDataAdvancedToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            this.openLogsFolderToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            this.logLevelToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            this.traceToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            this.debugToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            this.infoToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            this.errorToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            this.exitToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            this.statusBar.SuspendLayout();
            this.menuStrip1.SuspendLayout();
            this.SuspendLayout();
            // 
            // lvTasks
            // 
            this.lvTasks.Anchor = ((System.Windows.Forms.AnchorStyles)((((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Bottom) | System.Windows.Forms.AnchorStyles.Left) | System.Windows.Forms.AnchorStyles.Right)));
            this.lvTasks.Columns.AddRange(new System.Windows.Forms.ColumnHeader[] {
            this.columnHeader1,
            this.columnHeader2});
            this.lvTasks.FullRowSelect = true;
            this.lvTasks.HideSelection = false;
            this.lvTasks.LabelWrap = false;
            this.lvTasks.Location = new System.Drawing.Point(18, 54);
            this.lvTasks.Margin = new System.Windows.Forms.Padding(4, 5, 4, 5);
            this.lvTasks.MultiSelect = false;
            this.lvTasks.Name = "lvTasks";
            this.lvTasks.Size = new System.Drawing.Size(598, 115);
            this.lvTasks.TabIndex = 1;
            this.lvTasks.UseCompatibleStateImageBehavior = false;
            this.lvTasks.View = System.Windows.Forms.View.Details;
            this.lvTasks.Resize += new System.EventHandler(this.lvTasks_Resize);
            // 
            // columnHeader1
            // 
            this.columnHeader1.Text = "Task";
            this.columnHeader1.Width = 288;
            // 
            // columnHeader2
            // 
            this.columnHeader2.Text = "Status";
            this.columnHeader2.Width = 80;
            // 
            // lblTasks
            // 
            this.lblTasks.AutoSize = true;
            this.lblTasks.Font = new System.Drawing.Font("Microsoft Sans Serif", 8.25F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.lblTasks.Location = new System.Drawing.Point(14, 12);
            this.lblTasks.Margin = new System.Windows.Forms.Padding(4, 0, 4, 0);
            this.lblTasks.Name = "lblTasks";
            this.lblTasks.Size = new System.Drawing.Size(176, 20);
            this.lblTasks.TabIndex = 2;
            this.lblTasks.Text = "Pending operations:";
            // 
            // statusBar
            // 
            this.statusBar.ImageScalingSize = new System.Drawing.Size(18, 18);
            this.statusBar.Items.AddRange(new System.Windows.Forms.ToolStripItem[] {
            this.statusConnection,
            this.statusTasks});
            this.statusBar.Location = new System.Drawing.Point(0, 195);
            this.statusBar.Name = "statusBar";
            this.statusBar.Padding = new System.Windows.Forms.Padding(2, 0, 21, 0);
            this.statusBar.Size = new System.Drawing.Size(636, 22);
            this.statusBar.TabIndex = 4;
            this.statusBar.Resize += new System.EventHandler(this.statusBar_Resize);
            // 
            // statusConnection
            // 
            this.statusConnection.AutoSize = false;
            this.statusConnection.Name = "statusConnection";
            this.statusConnection.Size = new System.Drawing.Size(210, 15);
            this.statusConnection.Text = "Not connected";
            this.statusConnection.TextAlign = System.Drawing.ContentAlignment.MiddleLeft;
            // 
            // statusTasks
            // 
            this.statusTasks.AutoSize = false;
            this.statusTasks.Name = "statusTasks";
            this.statusTasks.Size = new System.Drawing.Size(195, 15);
            this.statusTasks.Text = "0 tasks in queue,  Tasks running";
            this.statusTasks.TextAlign = System.Drawing.ContentAlignment.MiddleRight;
            // 
            // menuStrip1
            // 
            this.menuStrip1.ImageScalingSize = new System.Drawing.Size(18, 18);
            this.menuStrip1.Items.AddRange(new System.Windows.Forms.ToolStripItem[] {
            this.settingsToolStripMenuItem,
            this.diagnosticsToolStripMenuItem1,
            this.exitToolStripMenuItem});
            this.menuStrip1.Location = new System.Drawing.Point(0, 0);
            this.menuStrip1.Name = "menuStrip1";
            this.menuStrip1.Padding = new System.Windows.Forms.Padding(9, 3, 0, 3);
            this.menuStrip1.Size = new System.Drawing.Size(636, 35);
            this.menuStrip1.TabIndex = 5;
            this.menuStrip1.Text = "menuStrip1";
            // 
            // settingsToolStripMenuItem
            // 
            this.settingsToolStripMenuItem.Name = "settingsToolStripMenuItem";
            this.settingsToolStripMenuItem.Size = new System.Drawing.Size(92, 29);
            this.settingsToolStripMenuItem.Text = "&Settings";
            this.settingsToolStripMenuItem.Click += new System.EventHandler(this.settingsToolStripMenuItem1_Click_1);
            // 
            // diagnosticsToolStripMenuItem1
            // 
            this.diagnosticsToolStripMenuItem1.DropDownItems.AddRange(new System.Windows.Forms.ToolStripItem[] {
            this.recoverFromStoreToolStripMenuItem1,
            this.clearTaskQueueToolStripMenuItem1,
            this.logsToolStripMenuItem});
            this.diagnosticsToolStripMenuItem1.Name = "diagnosticsToolStripMenuItem1";
            this.diagnosticsToolStripMenuItem1.Size = new System.Drawing.Size(120, 29);
            this.diagnosticsToolStripMenuItem1.Text = "&Diagnostics";
            // 
            // recoverFromStoreToolStripMenuItem1
            // 
            this.recoverFromStoreToolStripMenuItem1.Name = "recoverFromStoreToolStripMenuItem1";
            this.recoverFromStoreToolStripMenuItem1.Size = new System.Drawing.Size(265, 34);
            this.recoverFromStoreToolStripMenuItem1.Text = "&Recover from store";
            this.recoverFromStoreToolStripMenuItem1.Click += new System.EventHandler(this.recoverFromStoreToolStripMenuItem_Click);
            // 
            // clearTaskQueueToolStripMenuItem1
            // 
            this.clearTaskQueueToolStripMenuItem1.Name = "clearTaskQueueToolStripMenuItem1";
            this.clearTaskQueueToolStripMenuItem1.Size = new System.Drawing.Size(265, 34);
            this.clearTaskQueueToolStripMenuItem1.Text = "&Clear task queue";
            this.clearTaskQueueToolStripMenuItem1.Click += new System.EventHandler(this.clearTaskQueueToolStripMenuItem_Click);
            // 
            // logsToolStripMenuItem
            // 
            this.logsToolStripMenuItem.DropDownItems.AddRange(new System.Windows.Forms.ToolStripItem[] {
            this.sendToCoreDataAdvancedToolStripMenuItem,
            this.openLogsFolderToolStripMenuItem,
            this.logLevelToolStripMenuItem});
            this.logsToolStripMenuItem.Name = "logsToolStripMenuItem";
            this.logsToolStripMenuItem.Size = new System.Drawing.Size(265, 34);
            this.logsToolStripMenuItem.Text = "&Logs";
            // 
            // sendToCoreDataAdvancedToolStripMenuItem
            // 
            this.sendToCoreDataAdvancedToolStripMenuItem.Name = "sendToCoreDataAdvancedToolStripMenuItem";
            this.sendToCoreDataAdvancedToolStripMenuItem.Size = new System.Drawing.Size(267, 34);
            this.sendToCoreDataAdvancedToolStripMenuItem.Text = "&Send to CoreData...";
            this.sendToCoreDataAdvancedToolStripMenuItem.Click += new System.EventHandler(this.sendToCoreDataAdvancedToolStripMenuItem_Click);
            // 
            // openLogsFolderToolStripMenuItem
            // 
            this.openLogsFolderToolStripMenuItem.Name = "openLogsFolderToolStripMenuItem";
            this.openLogsFolderToolStripMenuItem.Size = new System.Drawing.Size(267, 34);
            this.openLogsFolderToolStripMenuItem.Text = "&Open logs folder";
            this.openLogsFolderToolStripMenuItem.Click += new System.EventHandler(this.openLogsFolderToolStripMenuItem_Click);
            // 
            // logLevelToolStripMenuItem
            // 
            this.logLevelToolStripMenuItem.DropDownItems.AddRange(new System.Windows.Forms.ToolStripItem[] {
            this.traceToolStripMenuItem,
            this.debugToolStripMenuItem,
            this.infoToolStripMenuItem,
            this.errorToolStripMenuItem});
            this.logLevelToolStripMenuItem.Name = "logLevelToolStripMenuItem";
            this.logLevelToolStripMenuItem.Size = new System.Drawing.Size(267, 34);
            this.logLevelToolStripMenuItem.Text = "&Log level";
            // 
            // traceToolStripMenuItem
            // 
            this.traceToolStripMenuItem.Name = "traceToolStripMenuItem";
            this.traceToolStripMenuItem.Size = new System.Drawing.Size(168, 34);
            this.traceToolStripMenuItem.Text = "&Trace";
            this.traceToolStripMenuItem.Click += new System.EventHandler(this.traceToolStripMenuItem_Click);
            // 
            // debugToolStripMenuItem
            // 
            this.debugToolStripMenuItem.Name = "debugToolStripMenuItem";
            this.debugToolStripMenuItem.Size = new System.Drawing.Size(168, 34);
            this.debugToolStripMenuItem.Text = "&Debug";
            this.debugToolStripMenuItem.Click += new System.EventHandler(this.debugToolStripMenuItem_Click);
            // 
            // infoToolStripMenuItem
            // 
            this.infoToolStripMenuItem.Name = "infoToolStripMenuItem";
            this.infoToolStripMenuItem.Size = new System.Drawing.Size(168, 34);
            this.infoToolStripMenuItem.Text = "&Info";
            this.infoToolStripMenuItem.Click += new System.EventHandler(this.infoToolStripMenuItem_Click);
            // 
            // errorToolStripMenuItem
            // 
            this.errorToolStripMenuItem.Name = "errorToolStripMenuItem";
            this.errorToolStripMenuItem.Size = new System.Drawing.Size(168, 34);
            this.errorToolStripMenuItem.Text = "&Error";
            this.errorToolStripMenuItem.Click += new System.EventHandler(this.errorToolStripMenuItem_Click);
            // 
            // exitToolStripMenuItem
            // 
            this.exitToolStripMenuItem.Name = "exitToolStripMenuItem";
            this.exitToolStripMenuItem.Size = new System.Drawing.Size(55, 29);
            this.exitToolStripMenuItem.Text = "E&xit";
            this.exitToolStripMenuItem.Click += new System.EventHandler(this.exitToolStripMenuItem1_Click);
            // 
            // CoredataForm
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(9F, 20F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.ClientSize = new System.Drawing.Size(636, 217);
            this.Controls.Add(this.statusBar);
            this.Controls.Add(this.menuStrip1);
            this.Controls.Add(this.lvTasks);
            this.Controls.Add(this.lblTasks);
            this.DoubleBuffered = true;
            this.Icon = ((System.Drawing.Icon)(resources.GetObject("$this.Icon")));
            this.Margin = new System.Windows.Forms.Padding(4, 5, 4, 5);
            this.MaximizeBox = false;
            this.MinimumSize = new System.Drawing.Size(439, 201);
            this.Name = "CoredataForm";
            this.Text = "Coredata Desktop";
            this.FormClosing += new System.Windows.Forms.FormClosingEventHandler(this.CoredataForm_FormClosing);
            this.Load += new System.EventHandler(this.CoredataForm_Load);
            this.Resize += new System.EventHandler(this.CoredataForm_Resize);
            this.statusBar.ResumeLayout(false);
            this.statusBar.PerformLayout();
            this.menuStrip1.ResumeLayout(false);
            this.menuStrip1.PerformLayout();
            this.ResumeLayout(false);
            this.PerformLayout();
        }
    }
}
