/*
 * Hosts the Outlook add-in on Add-in Express: it builds the ribbon tabs, context menus, command
 * bars and form region, and sends their clicks to the code that files mail items into the backend.
 * Startup runs in three steps: the constructor sets up the runtime, logging and TLS;
 * AddinInitialize starts Module initialization; AddinStartupComplete waits for that work, resolves
 * services from Runtime.IoC, adjusts the ribbon, builds the settings form, checks the session,
 * starts the service runner and attaches folder events. Filing follows one chain: a click handler
 * finds an Explorer, Inspector or Selection, GetMailItems turns it into MailItems, FileMessage
 * detects the message type, and FileMailItem checks the session and each item for earlier filing
 * before it hands the extracted documents to WebUIForm. Each Outlook COM object the code obtains
 * is released through Marshal in a finally block. Shutdown detaches folder events, cancels the
 * activity token and disposes the container.
 */
using System;
using System.Drawing;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Forms;
using AddinExpress.OL;
using AddinExpress.MSO;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using log4net;
using Microsoft.Win32;
using CoreData.Common;
using CoreData.Common.Config;
using CoreData.Common.Extensions;
using CoreData.Common.Logging;
using CoreData.Common.Services;
using CoreData.Common.SystemInformation;
using CoreData.Outlook.Addin.Contracts;
using CoreData.Outlook.Addin.Rest;
using CoreData.Rest;
using CoreData.Rest.Backend;
using CoreData.Rest.Contracts;
using CoreData.Rest.Contracts.Nodes;
using CoreData.Rest.Contracts.Outlook;
using CoreData.Rest.Exceptions;
using CoreData.Rest.Services;
using System.Net;
using CoreData.Common.Authentication;
using CoreData.Common.Settings;
using CoreData.Common.WebView;
using CoreData.Outlook.Addin.Models;
using CoreData.Outlook.Addin.Processors;
using Office = Microsoft.Office.Core;
using static CoreData.Common.Constants.Outlook;

namespace CoreData.Outlook.Addin
{
  [System.Runtime.InteropServices.Guid("31F62B72-CD8C-409F-9D5A-CD13F3D9D63C")]
  [ProgId("CoreDataOutlook.AddinModule")]
  public partial class AddinModule : ADXAddinModule
  {
    #region ADX Visual Controls

    /// <summary>
    /// Designer-created controls; InitializeComponent builds all of them, sets their properties and
    /// attaches their handlers, so a control must be created there before any code touches it.
    /// </summary>
    private AddinExpress.MSO.ADXOutlookAppEvents adxOutlookEvents;
    private AddinExpress.MSO.ADXOlFolderPage adxOlFolderPage1;
    private AddinExpress.MSO.ADXRibbonTab adxRibbonTabCoredata;
    private AddinExpress.MSO.ADXRibbonGroup adxRibbonGroupFiling;
    private AddinExpress.MSO.ADXRibbonGroup adxRibbonGroupLogs;
    private AddinExpress.MSO.ADXRibbonGroup adxRibbonGroupServices;
    private AddinExpress.MSO.ADXRibbonBox adxRibbonBox1;
    private AddinExpress.MSO.ADXRibbonBox adxRibbonBox3;
    private AddinExpress.MSO.ADXRibbonBox adxRibbonBox4;
    private AddinExpress.MSO.ADXRibbonBox adxRibbonBox5;
    private AddinExpress.MSO.ADXRibbonButton adxRibbonButtonSendToCoreData;
    private AddinExpress.MSO.ADXRibbonButton adxRibbonButtonResetWindowPosition;
    private AddinExpress.MSO.ADXRibbonButton adxRibbonButtonOpenLogsData;
    private AddinExpress.MSO.ADXRibbonButton adxRibbonButtonCheckAddinsUpdates;
    private AddinExpress.MSO.ADXRibbonButton adxRibbonButtonSetTraceLevel;
    private AddinExpress.MSO.ADXRibbonButton adxRibbonButtonSetDebugLevel;
    private AddinExpress.MSO.ADXRibbonButton adxRibbonButtonSetInfoLevel;
    private AddinExpress.MSO.ADXRibbonButton adxRibbonButtonSetErrorLevel;
    private AddinExpress.MSO.ADXRibbonButton adxRibbonButtonSendLogsAdvanced;
    private AddinExpress.OL.ADXOlFormsManager adxOlFormsManager1;
    private AddinExpress.MSO.ADXRibbonContextMenu adxRibbonContextMenuMain;
    private AddinExpress.MSO.ADXRibbonButton adxRBSendToCoredata;
    private AddinExpress.MSO.ADXRibbonBox adxRibbonBox2;
    private AddinExpress.MSO.ADXRibbonButton adxRBSettings;
    private AddinExpress.MSO.ADXRibbonTab adxRibbonTabHome;
    private AddinExpress.MSO.ADXRibbonGroup adxRibbonGroup2;
    private AddinExpress.MSO.ADXRibbonButton adxRibbonBtnSendToCoredataHome;
    private AddinExpress.MSO.ADXRibbonTab adxRibbonTabMessage;
    private AddinExpress.MSO.ADXRibbonGroup adxRibbonGroup3;
    private AddinExpress.MSO.ADXRibbonButton adxRibbonBtnSendToCoredataMessage;
    private AddinExpress.MSO.ADXRibbonContextMenu adxRibbonContextMenuSendAndFile;
    private AddinExpress.MSO.ADXRibbonButton adxRibbonButtonSendAndFile;
    private AddinExpress.MSO.ADXRibbonTab adxRibbonTabCompose;
    private AddinExpress.MSO.ADXRibbonGroup adxRibbonGroup4;
    private AddinExpress.MSO.ADXRibbonButton adxRibbonButtonFileAndSend;
    private AddinExpress.MSO.ADXRibbonMenu adxRibbonMenuQuickSendToCoredata;
    private AddinExpress.MSO.ADXRibbonMenu adxRibbonMenuSendToCoredataRecentProjects;
    private AddinExpress.MSO.ADXRibbonMenu adxRibbonMenuSendToCoredataRecentlyVisitedProjects;
    private AddinExpress.MSO.ADXRibbonMenu adxRibbonMenuSendToCoredataFavorites;
    private AddinExpress.MSO.ADXRibbonMenu adxRibbonMenuSendToCoredataContacts;
    private AddinExpress.MSO.ADXRibbonMenuSeparator adxRibbonMenuSeparator1;
    private AddinExpress.MSO.ADXRibbonButton adxRibbonButtonClearFiling;
    private AddinExpress.MSO.ADXContextMenu adxContextMenuMain;
    private AddinExpress.MSO.ADXCommandBarButton adxCommandBarSendToCoredata;
    private AddinExpress.MSO.ADXCommandBarPopup adxCmdBarPopupCoreData;
    private AddinExpress.MSO.ADXCommandBarPopup adxCmdBarPopupRecentProjects;
    private AddinExpress.MSO.ADXCommandBarPopup adxCmdBarPopupRecentlyVisitedProjects;
    private AddinExpress.MSO.ADXOlExplorerCommandBar adxOlExplorerCommandBarMain;
    private AddinExpress.MSO.ADXCommandBarButton adxCmdExplorerBarBtnSendToCoreData;
    private AddinExpress.MSO.ADXCommandBarPopup adxCommandBarPopupFavProjects;
    private AddinExpress.MSO.ADXCommandBarButton adxCommandBarButtonCoreSettings;
    private AddinExpress.OL.ADXOlFormsCollectionItem adxOlFormsMessageInfo;
    private System.Windows.Forms.ImageList imageListCoredataLarge;
    private System.Windows.Forms.ImageList imageListCoredataSmall;
    /// <summary>
    /// Set in InitializeComponent to the same instance as imageListCoredataSmall, so a control that
    /// uses either list shows the same images.
    /// </summary>
    private System.Windows.Forms.ImageList imageListCoredata;
    #endregion

    /// <summary>
    /// Owns every designer component. GetContainer creates it on demand if Add-in Express asks for
    /// it before InitializeComponent has run.
    /// </summary>
    private System.ComponentModel.IContainer components;

    /// <summary>
    /// HKCU subkey that holds the modal window position in the value PluginWindow, as
    /// "x,y,width,height". The code only opens this key and never creates it, so when the key is
    /// absent nothing is saved or loaded.
    /// </summary>
    const string REG_KEY = @"Software\Dorberio\Coredata";

    /// <summary>
    /// The service fields below are assigned only in InitDependencies, during AddinStartupComplete;
    /// before then they are null.
    /// </summary>
    private ICoreMailExtractor _coreMailExtractor;
    private IMailDocumentProcessor _mailDocumentProcessor;
    private IBackendVerifier _backendVerifier;
    private ICoreDataInfoService _coreDataInfoService;
    private IWebClient _webClient;
    private IConfiguration _configuration;
    private ISystemInformation _systemInformation;
    private IServiceRunner _serviceRunner;
    private IMainAssemblyInfo _mainAssemblyInfo;
    private IUpdateInfoProvider _updateInfoProvider;
    private IUpdateSubscriber _updateSubscriber;
    private IVirtualNodeSerializer _virtualNodeSerializer;
    private ILogSender _logSender;
    private IAppActivity _appActivity;

    /// <summary>
    /// Built once in BuildSettingsForm and reused: FileMessage shows it when settings are not yet
    /// loaded, and ShowSettings shows it from the ribbon and the command bar.
    /// </summary>
    private CoredataSettings _settingsForm;
    private IOutlookFolderEvents _outlookFolderEvents;
    private IMailHelpers _mailHelpers;
    private IWebViewOperations _webViewOperations;
    private IAuthenticationStateService _authenticationStateService;
    private IPriviDorDetector _priviDorDetector;

    /// <summary>
    /// Casts the Add-in Express CurrentInstance to this module type so other code can reach the
    /// running module.
    /// </summary>
    internal static AddinModule Current => ((AddinModule) CurrentInstance);

    private static void SetSecurityProtocol()
    {
      // Enum.TryParse accepts a name, a number or a comma-separated list of flag names such as
      // "Tls11, Tls12". A missing setting (null) or a value that fails to parse falls back to TLS
      // 1.2.
      ServicePointManager.SecurityProtocol =
        Enum.TryParse(AddinSettingsProvider.Current.GetValue("SecurityProtocol")?.ToString(), out SecurityProtocolType protocol)
          ? protocol
          : SecurityProtocolType.Tls12;
    }

    public AddinModule() : base()
    {

      // Must run before any Windows Forms window is created so that message boxes and forms use
      // the themed controls.
      System.Windows.Forms.Application.EnableVisualStyles();

      MailBee.Global.LicenseKey = "YOUR-MAILBEE-LICENSE-KEY";

      Runtime.Initialize(typeof(Module).Assembly, false);
      // Runs before InitializeComponent and before any startup network call, so every backend
      // request made by the add-in uses the chosen protocol.
      SetSecurityProtocol();
      
      Runtime.Log.WriteHeader(Runtime.App);

      //
      //  required for Windows Forms Designer support
      //
      this.InitializeComponent();
    }

    /// <summary>
    /// Runs before AddinStartupComplete. InitDependencies later blocks on Module.Initialization, so
    /// the work started here must finish before any service is resolved.
    /// </summary>
    private void AddinModule_AddinInitialize(System.Object sender, System.EventArgs e)
    {
      Runtime.Log.Info("Addin Initializing...");
      Module.Initialize();
    }

    /// <summary>
    /// The order matters: InitDependencies must come first, because InitRibbon reads _logSender
    /// through CheckLogLevel and OutlookUserAgent reads _systemInformation.
    /// </summary>
    private void AddinModule_AddinStartupComplete(System.Object sender, System.EventArgs e)
    {
      Runtime.Log.Info("Addin Startup completion...");
      Addins.LogInfo();

      InitDependencies();
      InitRibbon();
      _mainAssemblyInfo.ExternalUserAgent = this.OutlookUserAgent;

      // The registry is migrated before BuildSettingsForm loads settings, so the form reads values
      // that are already migrated.
      _configuration.MigrateRegistry();
      _authenticationStateService.InitProduct(System.Reflection.Assembly.GetExecutingAssembly());
      
      BuildSettingsForm();

      // A failed session check or temp-folder cleanup is logged only, and the service runner and
      // folder events below still start.
      try
      {
        if (CheckSession() == BackendVerifyResultStatus.Ok)
          Runtime.Log.Info($"CoreData API Version: {_coreDataInfoService.ApiVersion}");
        else
        {
          var msg = "Unable to connect to coredata. Please try again using settings form.";
          Runtime.Log.Error(msg);
          MessageBox.Show(msg, "CoreData Outlook Addin", MessageBoxButtons.OK, MessageBoxIcon.Error);
        }
        // Runs only after the session check, and on either of its outcomes; if CheckSession
        // throws, the catch skips it.
        CleanupTempUploadFolders();
      }
      catch (Exception ex)
      {
        Runtime.Log.Error("CoreData Outlook Addin failed to start",ex);
      }

      _serviceRunner.Start();
      _outlookFolderEvents.AttachFolderEvents();
      Runtime.Log.Info("Addin Startup completed");
    }

    /// <summary>
    /// Reverses startup: folder events are detached and the activity token is cancelled before the
    /// container is disposed, because the services they use come from that container.
    /// </summary>
    private void AddinModule_AddinBeginShutdown(System.Object sender, System.EventArgs e)
    {
      Runtime.Log.Info("Addin is about to shutdown..");
      _outlookFolderEvents.DetachFolderEvents();
      _appActivity.TokenSource.Cancel();
      Runtime.IoC.Dispose();
    }

    /// <summary>
    /// From host version 14 on, the command-bar context menu is not used for the ribbon and the
    /// explorer command bar is disabled, so ribbon controls take their place. This also makes
    /// ItemContextMenuDisplay return at once on those hosts.
    /// </summary>
    private void InitRibbon()
    {
      if (this.HostMajorVersion >= 14)
      {
        adxContextMenuMain.UseForRibbon = false;
        adxOlExplorerCommandBarMain.Enabled = false;
      }

      if (this.HostMajorVersion == 15)
      {
        // On host major version 15 only, the CoreData tab caption is shown in upper case.
        adxRibbonTabCoredata.Caption = adxRibbonTabCoredata.Caption.ToUpper();
      }

      CheckLogLevel();
    }

    /// <summary>
    /// Blocks the UI thread until Module.Initialization completes, then fills each service field
    /// from the container. Marshal is resolved first because every COM release in this class goes
    /// through it.
    /// </summary>
    private void InitDependencies()
    {
      Module.Initialization.Wait();

      Marshal = Runtime.IoC.Get<IMarshal>();
      _configuration = Runtime.IoC.Get<IConfiguration>();
      _coreMailExtractor = Runtime.IoC.Get<ICoreMailExtractor>();
      _mailDocumentProcessor = Runtime.IoC.Get<IMailDocumentProcessor>();
      _backendVerifier = Runtime.IoC.Get<IBackendVerifier>();
      _coreDataInfoService = Runtime.IoC.Get<ICoreDataInfoService>();
      _webClient = Runtime.IoC.Get<IWebClient>();
      _mainAssemblyInfo = Runtime.IoC.Get<IMainAssemblyInfo>();
      _systemInformation = Runtime.IoC.Get<ISystemInformation>();
      _serviceRunner = Runtime.IoC.Get<IServiceRunner>();
      _updateInfoProvider = Runtime.IoC.Get<IUpdateInfoProvider>();
      _updateSubscriber = Runtime.IoC.Get<IUpdateSubscriber>();
      _virtualNodeSerializer = Runtime.IoC.Get<IVirtualNodeSerializer>();
      _logSender = Runtime.IoC.Get<ILogSender>();
      _appActivity = Runtime.IoC.Get<IAppActivity>();
      CoreData = Runtime.IoC.Get<ICoreDataBackend>();
      _outlookFolderEvents = Runtime.IoC.Get<IOutlookFolderEvents>();
      _mailHelpers = Runtime.IoC.Get<IMailHelpers>();
      _webViewOperations = Runtime.IoC.Get<IWebViewOperations>();
      _authenticationStateService = Runtime.IoC.Get<IAuthenticationStateService>();
      _priviDorDetector = Runtime.IoC.Get<IPriviDorDetector>();
      
      // Gives the adapter service this module instance, so services resolved above can call back
      // into the add-in.
      Runtime.IoC.Get<IAddinModuleAdapter>().Module = this;
      // The web view is initialized before cached cookies are loaded into it; LoadCachedCookies
      // comes second.
      _webViewOperations.Initialize();
      _webViewOperations.LoadCachedCookies();
    }

    /// <summary>
    /// Returns null when the host object is not an Outlook _Application, because the cast uses
    /// "as".
    /// </summary>
    internal Microsoft.Office.Interop.Outlook._Application OutlookApp
    {
      get { return HostApplication as Microsoft.Office.Interop.Outlook._Application; }
    }

    internal IMarshal Marshal { get; private set; }

    #region " Code behind events "

    /// <summary>
    /// Reads the command registered for the http protocol and returns the path of the executable.
    /// It returns an empty string when no command is registered, or when no value could be read
    /// before an exception occurred.
    /// </summary>
    private static string GetDefaultBrowser()
    {
      var browser = string.Empty;
      RegistryKey key = null;
      try
      {
        key = Microsoft.Win32.Registry.ClassesRoot.OpenSubKey(@"HTTP\shell\open\command", false);
        if (key?.GetValue(null) == null)
          return browser;

        // trim off quotes
        browser = key.GetValue(null).ToString().ToLower().Replace("\"", "");
        // For example, a stored command "C:\App\browser.exe" -- "%1" becomes c:\app\browser.exe --
        // %1 after lowercasing and quote removal. It does not end in exe, so everything after the
        // last ".exe" is cut, which leaves c:\app\browser.exe.
        if (!browser.EndsWith("exe"))
        {
          //get rid of everything after the ".exe"
          browser = browser.Substring(0, browser.LastIndexOf(".exe") + 4);
        }
      }
      finally
      {
        // The registry handle is closed on every path, including the early return and any
        // exception.
        if (key != null) key.Close();
      }
      return browser;
    }
    
    /// <summary>
    /// Shows a message and opens nothing when the link is empty. First it asks the shell to open
    /// UrlHelper.BaseURI(link); if that throws, it launches the registry default browser with the
    /// raw link.
    /// </summary>
    public static void OpenLink(string link) 
    {
      if (string.IsNullOrEmpty(link))
      {
        var msg = "Error viewing in CoreData. CoreData link information is missing";
        Runtime.Log.Warn(msg);
        MessageBox.Show(msg, "CoreData Outlook Addin", MessageBoxButtons.OK, MessageBoxIcon.Error);
        return;
      }

      try
      {
        System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(UrlHelper.BaseURI(link)) { Verb = "open" });
      }
      catch (Exception baseEx)
      {
        Runtime.Log.Error($"Failed to open CoreData link: {link}", baseEx);
        // An empty result means no browser command could be read, so the user only sees the first
        // error.
        var defaultBrowser = GetDefaultBrowser();
        if (string.IsNullOrEmpty(defaultBrowser))
        {
          MessageBox.Show("Error viewing in CoreData. Unable to open CoreData link\r\n" + baseEx.Message, "CoreData Outlook Addin", MessageBoxButtons.OK, MessageBoxIcon.Error);
        }
        else
        {
          try
          {
            // The link is passed as one quoted argument, and any quotes inside it are encoded as
            // %22; for example, a"b becomes "a%22b".
            System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(defaultBrowser, "\"" + link.Replace("\"", "%22") + "\""));
          }
          catch(Exception ex)
          {
            Runtime.Log.Error("Unable to open CoreData link with default browser: iex.Message",baseEx);
            MessageBox.Show("Error viewing in CoreData. Unable to open CoreData link with default browser: \r\n" + ex.Message, "CoreData Outlook Addin", MessageBoxButtons.OK, MessageBoxIcon.Error);
          }
        }
      }
      
    }

    /// <summary>
    /// Deletes the extractor's temp upload folder and everything in it. A failure, such as a file
    /// still held open, is logged at debug level and is never shown to the user.
    /// </summary>
    static void CleanupTempUploadFolders()
    {
      try
      {
        if (System.IO.Directory.Exists(CoreMailExtractor.UploadFilesTempFolder))
        {
          System.IO.Directory.Delete(CoreMailExtractor.UploadFilesTempFolder, true);
        }
      }
      catch (Exception ex)
      {
        Runtime.Log.Debug("Cleanup temp upload folders failed: " + ex.Message, ex);
      }
    }

    /// <summary>
    /// With a parsable version such as 16.0.4266.1001 the result is "Microsoft Office 2016
    /// (&lt;Windows agent&gt;; Microsoft Outlook 2016)". An unparsable version gives "Microsoft
    /// Outlook " followed by the raw version string.
    /// </summary>
    private string OutlookUserAgent
    {
      get
      {
        if (!Version.TryParse(OutlookApp.Version, out var version))
          return "Microsoft Outlook " + OutlookApp.Version;

        var officeVersion = GetOutlookFriendlyVersionName(version);
        var os = _systemInformation.WindowsUserAgent;
        var outlookVersion = GetOutlookFriendlyVersionName(version);
        return $"Microsoft Office {officeVersion} ({os}; Microsoft Outlook {outlookVersion})";
      }
    }

    /// <summary>
    /// Maps major versions 14, 15 and 16 to 2010, 2013 and 2016. Any other version uses the first
    /// two parts after a slash; for example, 17.0.1 becomes "/17.0".
    /// </summary>
    private string GetOutlookFriendlyVersionName(Version version)
    {
      switch (version.Major)
      {
        case 14:
          return "2010";
        case 15:
          return "2013";
        case 16:
          return "2016";
        default: return "/" + version.ToString(2);
      }
    }

    #endregion

    /// <summary>
    /// Disables the button for the current log level and enables the other three, the same state
    /// the level click handlers set. If the current level is none of the four, all four buttons
    /// stay enabled.
    /// </summary>
    private void CheckLogLevel()
    {
      var logLevel = _logSender.LogLevel;
      adxRibbonButtonSetTraceLevel.Enabled = !log4net.Core.Level.Trace.Equals(logLevel);
      adxRibbonButtonSetDebugLevel.Enabled = !log4net.Core.Level.Debug.Equals(logLevel);
      adxRibbonButtonSetInfoLevel.Enabled = !log4net.Core.Level.Info.Equals(logLevel);
      adxRibbonButtonSetErrorLevel.Enabled = !log4net.Core.Level.Error.Equals(logLevel);
    }

    #region "CoreData"
    /// <summary>
    /// Command-bar click handler. It ignores the sender and always files the selection of the
    /// active explorer.
    /// </summary>
    private void ExplorerSendToCoreData(object sender)
    {
      SendToCoreDataInExplorer();
    }

    /// <summary>
    /// The explorer is released in finally, so it is released even when FileMessage throws.
    /// </summary>
    private void SendToCoreDataInExplorer()
    {
      Runtime.Log.Debug("SendToCoreDataInExplorer starts");

      Microsoft.Office.Interop.Outlook.Explorer active = null;
      try
      {
        active = OutlookApp.ActiveExplorer();
        if (active != null)
          FileMessage(active, null);
      }
      finally
      {
        Marshal.ReleaseComObject(active);
      }

      Runtime.Log.Debug("SendToCoreDataInExplorer finish");
    }

    /// <summary>
    /// Works like the explorer variant, but files the item open in the active inspector.
    /// </summary>
    private void SendToCoreDataInInspector()
    {
      Runtime.Log.Debug("SendToCoreDataInInspector starts");
      Microsoft.Office.Interop.Outlook.Inspector active = null;
      try
      {
        active = OutlookApp.ActiveInspector();
        if (active != null)
          FileMessage(active, null);
      }
      finally
      {
        Marshal.ReleaseComObject(active);
      }

      Runtime.Log.Debug("SendToCoreDataInInspector finish");
    }

    /// <summary>
    /// Items[0] is adxOlFormsMessageInfo, the only item added to the forms manager, whose form
    /// class is CoredataMessageInfo. Each open instance of that form is refreshed.
    /// </summary>
    public void RefreshCoredataInfo()
    {
      Runtime.Log.Debug("RefreshCoredataInfo starts");
      for (int i = 0; i < adxOlFormsManager1.Items[0].FormInstanceCount; i++)
        ((CoredataMessageInfo)adxOlFormsManager1.Items[0].FormInstances(i)).UpdateInfo();
      Runtime.Log.Debug("RefreshCoredataInfo finish");
    }
    #endregion

    #region " ADX events "
    private void AdxRibbonButtonOpenLogsData_OnClick(object sender, IRibbonControl control, bool pressed)
    {
      try
      {
        // Process.Start with a folder path opens that folder in the Windows shell.
        System.Diagnostics.Process.Start(_logSender.LogLocation);
      }
      catch (Exception e)
      {
        var msg = "Unable to open log folder";
        Runtime.Log.Error(msg, e);
        MessageBox.Show(msg, "CoreData Outlook Addin", MessageBoxButtons.OK, MessageBoxIcon.Error);
      }
    }

    /// <summary>
    /// Each level button disables itself and enables the other three before it changes the level,
    /// keeping the same state CheckLogLevel sets at startup.
    /// </summary>
    private void AdxRibbonButtonSetTraceLevel_OnClick(object sender, IRibbonControl control, bool pressed)
    {
      adxRibbonButtonSetTraceLevel.Enabled = false;
      adxRibbonButtonSetDebugLevel.Enabled = true;
      adxRibbonButtonSetInfoLevel.Enabled = true;
      adxRibbonButtonSetErrorLevel.Enabled = true;
      _logSender.LogLevel = log4net.Core.Level.Trace;
    }

    private void AdxRibbonButtonSetDebugLevel_OnClick(object sender, IRibbonControl control, bool pressed)
    {
      adxRibbonButtonSetTraceLevel.Enabled = true;
      adxRibbonButtonSetDebugLevel.Enabled = false;
      adxRibbonButtonSetInfoLevel.Enabled = true;
      adxRibbonButtonSetErrorLevel.Enabled = true;
      _logSender.LogLevel = log4net.Core.Level.Debug;
    }

    private void AdxRibbonButtonSetInfoLevel_OnClick(object sender, IRibbonControl control, bool pressed)
    {
      adxRibbonButtonSetTraceLevel.Enabled = true;
      adxRibbonButtonSetDebugLevel.Enabled = true;
      adxRibbonButtonSetInfoLevel.Enabled = false;
      adxRibbonButtonSetErrorLevel.Enabled = true;
      _logSender.LogLevel = log4net.Core.Level.Info;
    }

    private void AdxRibbonButtonSetErrorLevel_OnClick(object sender, IRibbonControl control, bool pressed)
    {
      adxRibbonButtonSetTraceLevel.Enabled = true;
      adxRibbonButtonSetDebugLevel.Enabled = true;
      adxRibbonButtonSetInfoLevel.Enabled = true;
      adxRibbonButtonSetErrorLevel.Enabled = false;
      _logSender.LogLevel = log4net.Core.Level.Error;
    }
    
    /// <summary>
    /// Nothing is sent when the dialog is cancelled or no files are selected.
    /// </summary>
    private void AdxRibbonButtonSendLogsAdvanced_OnClick(object sender, IRibbonControl control, bool pressed)
    {
      var sendLogsForm = new AdvancedSendLogsForm(_logSender.LogLocation);
      if (sendLogsForm.ShowDialog() == DialogResult.OK)
      {
        if (sendLogsForm.SelectedItems.Length == 0)
          return;

        SendLogsToCompany(sendLogsForm.SelectedItems, sendLogsForm.IssueDescription);
      }
    }

    /// <summary>
    /// The log package is prepared on a worker thread, so Outlook stays responsive while logs are
    /// collected; the ribbon and Outlook are used on the calling (UI) thread only. The button is
    /// disabled while the send runs.
    /// </summary>
    private async void SendLogsToCompany(string[] includedFiles, string issueDescription)
    {
      // The Outlook application is read before the await so SendToCompany receives the same object
      // once the preparation finishes.
      var oApp = OutlookApp;
      try
      {
        // The button stays disabled during the whole send, which stops a second click from
        // starting a parallel send.
        adxRibbonButtonSendLogsAdvanced.Enabled = false;

        var logInfo = await Task.Run(() => _logSender.PrepareLogInfo(includedFiles, issueDescription));

        _logSender.SendToCompany(oApp, logInfo);
      }
      catch (Exception ex)
      {
        Runtime.Log.Error("Send To CoreData processing error", ex);
        MessageBox.Show("Unable to send logs to CoreData:\n" + ex.Message, "CoreData Outlook Addin", MessageBoxButtons.OK, MessageBoxIcon.Error);
      }
      finally
      {
        // The button is enabled again on success and on failure.
        adxRibbonButtonSendLogsAdvanced.Enabled = true;
      }
    }
    /// <summary>
    /// Uses Context only to tell an Inspector from an Explorer, then files the item of the active
    /// inspector or explorer. Any other context does nothing. The context is released in finally.
    /// </summary>
    private void adxRibbonButtonSendToCoreData_OnClick(object sender, IRibbonControl control, bool pressed)
    {
      object context = null;
      try
      {
        context = control.Context;
        {
          if (context is Microsoft.Office.Interop.Outlook.Inspector)
          {
            //called from ribbon inside Inspector (on open form)
            SendToCoreDataInInspector();
          }
          else if (context is Microsoft.Office.Interop.Outlook.Explorer)
          {
            //called from ribbon inside Exlorer (inbox, etc)
            SendToCoreDataInExplorer();
          }
        }
      }
      finally
      {
        Marshal.ReleaseComObject(context);
      }
    }

    private void adxRibbonButtonResetWindowPosition_OnClick(object sender, IRibbonControl control, bool pressed)
    {
      // Passes the centre of the primary screen; SaveWindowPosition turns that centre into a
      // top-left corner.
      SaveWindowPosition(Screen.PrimaryScreen.Bounds.Width / 2, Screen.PrimaryScreen.Bounds.Height / 2);

      MessageBox.Show("The default modal window position is set to main screen center. It will be applied from the next time you launch it.",
        "Done", MessageBoxButtons.OK, MessageBoxIcon.Information);
    }

    /// <summary>
    /// Keeps the stored width and height, or uses 800x670 when none is stored, and moves the window
    /// so that its centre is at (x, y). For example, on a 1920x1080 screen the centre is (960,
    /// 540), which with 800x670 gives 960-400=560 and 540-335=205, so "560,205,800,670" is saved.
    /// An odd size is rounded up by Math.Ceiling: a height of 671 gives 540-335.5=204.5, which
    /// becomes 205.
    /// </summary>
    private void SaveWindowPosition(int x, int y)
    {
      var position = LoadWindowPosition();

      // Returns without saving when the key does not exist, because OpenSubKey does not create it.
      RegistryKey regKey = Microsoft.Win32.Registry.CurrentUser.OpenSubKey(REG_KEY, true);
      if (regKey == null)
        return;

      int w, h;

      if (position == null)
      {
        w = 800;
        h = 670;
      }
      else
      {
        w = position.Item3;
        h = position.Item4;
      }

      var resultX = Convert.ToInt32(Math.Ceiling(x - Convert.ToDecimal(w) / 2));
      var resultY = Convert.ToInt32(Math.Ceiling(y - Convert.ToDecimal(h) / 2));

      var value = string.Format("{0},{1},{2},{3}", resultX, resultY, w, h);
      regKey.SetValue("PluginWindow", value);
      regKey.Close();
    }

    /// <summary>
    /// Returns null when the key or the value is missing. The value is split into at most four
    /// parts, so "10,20,800,670" parses to (10,20,800,670). A value with fewer parts or non-numeric
    /// parts throws from the indexing or from int.Parse, and that exception reaches the caller.
    /// </summary>
    private Tuple<int, int, int, int> LoadWindowPosition()
    {
      RegistryKey regKey = Microsoft.Win32.Registry.CurrentUser.OpenSubKey(REG_KEY, true);
      if (regKey == null)
        return null;

      var position = (string)(regKey.GetValue("PluginWindow"));
      regKey.Close();
      if (position == null)
        return null;

      var parsed = position.Split(new char[] { ',' }, 4);

      return new Tuple<int, int, int, int>(int.Parse(parsed[0]), int.Parse(parsed[1]), int.Parse(parsed[2]), int.Parse(parsed[3]));
    }

    /// <summary>
    /// Returns the first selected item of an Explorer (COM collections start at 1) or the current
    /// item of an Inspector, cast to MailItem. A cast or COM failure in either branch is logged and
    /// returns null. The caller owns the returned item and must release it.
    /// </summary>
    public Microsoft.Office.Interop.Outlook.MailItem GetMailItem(object explorerOrInspector, string source)
    {
      Runtime.Log.Info($"GetMailItem() called from {source}");

      if (explorerOrInspector is Microsoft.Office.Interop.Outlook.Explorer)
      {
        Microsoft.Office.Interop.Outlook.Selection selection = null;
        Runtime.Log.Debug("GetMailItem: Explorer");
        try
        {
          // Get the selection
          selection = ((Microsoft.Office.Interop.Outlook.Explorer)explorerOrInspector).Selection;
          if (selection != null && selection.Count > 0)
          {
            // Get the first mail item assuming it is a mail item (note that it might not be)
            return (Microsoft.Office.Interop.Outlook.MailItem)selection[1];
          }
        }
        catch (Exception ex)
        {
          Runtime.Log.Error(ex.Message, ex);
          return null;
        }
        finally
        {
          Marshal.ReleaseComObject(selection);
        }
      }
      else if (explorerOrInspector is Microsoft.Office.Interop.Outlook.Inspector)
      {
        Runtime.Log.Debug("GetMailItem(): Inspector branch");
        try
        {
          return (Microsoft.Office.Interop.Outlook.MailItem)((Microsoft.Office.Interop.Outlook.Inspector)explorerOrInspector).CurrentItem;
        }
        catch (Exception ex)
        {
          Runtime.Log.Error(ex.Message, ex);
          return null;
        }
      }

      // Reached for any argument that is neither an Explorer nor an Inspector, and also for an
      // Explorer with an empty selection, because that branch has no return for an empty
      // selection.
      var ex2 = new ArgumentException("explorerOrInspector");
      Runtime.Log.Fatal(ex2);
      throw ex2;
    }

    /// <summary>
    /// Dispatches on the runtime type of the context. An unrecognised type returns null, which
    /// callers must check along with an empty array.
    /// </summary>
    public Microsoft.Office.Interop.Outlook.MailItem[] GetMailItems(object sender)
    {
      if (sender is Microsoft.Office.Interop.Outlook.Explorer)
      {
        return GetExplorerMailItems((Microsoft.Office.Interop.Outlook.Explorer)sender);
      }
      else if (sender is Microsoft.Office.Interop.Outlook.Inspector)
      {
        return GetInspectorMailItems((Microsoft.Office.Interop.Outlook.Inspector)sender);
      }
      else if (sender is Microsoft.Office.Interop.Outlook.Selection)
      {
        return GetSelectionMailItems((Microsoft.Office.Interop.Outlook.Selection)sender);
      }
      return null;
    }

    /// <summary>
    /// Any failure while reading the selection gives an empty array. The selection itself is
    /// released after its items have been copied out.
    /// </summary>
    private Microsoft.Office.Interop.Outlook.MailItem[] GetExplorerMailItems(Microsoft.Office.Interop.Outlook.Explorer explorer)
    {
      Microsoft.Office.Interop.Outlook.Selection selection = null;
      try
      {
        // Get the selection
        selection = explorer.Selection;
        return GetSelectionMailItems(selection);
      }
      catch (Exception ex)
      {
        Runtime.Log.Error("Failed to get explorer mail items", ex);
        return new Microsoft.Office.Interop.Outlook.MailItem[] { };
      }
      finally
      {
        Marshal.ReleaseComObject(selection);
      }
    }

    /// <summary>
    /// Keeps only MailItems, in selection order. Each other item produces a message box and is
    /// released right away; continue still runs the finally. For example, mail, meeting, mail gives
    /// two items and one message box. The caller owns the MailItems that are kept.
    /// </summary>
    private Microsoft.Office.Interop.Outlook.MailItem[] GetSelectionMailItems(Microsoft.Office.Interop.Outlook.Selection selection)
    {
      var olMsgs = new List<Microsoft.Office.Interop.Outlook.MailItem>(selection.Count);
      for (int i = 1; i <= selection.Count; i++)
      {
        var isMsg = false;
        object selectedObj = selection[i];
        try
        {
          isMsg = selectedObj is Microsoft.Office.Interop.Outlook.MailItem;
          if (!isMsg)
          {
            MessageBox.Show("Item '" + GetObjectName(selectedObj) + "'" + Environment.NewLine + " is not a mail message and can not be filed to CoreData", "CoreData Outlook Addin", MessageBoxButtons.OK);
            continue;
          }

          olMsgs.Add((Microsoft.Office.Interop.Outlook.MailItem)selectedObj);
        }
        finally
        {
          if (!isMsg)
            Marshal.ReleaseComObject(selectedObj);
        }
      }
      return olMsgs.ToArray();
    }

    /// <summary>
    /// Returns a one-item array when the open item is a mail; a non-mail item or a failure gives an
    /// empty array.
    /// </summary>
    private Microsoft.Office.Interop.Outlook.MailItem[] GetInspectorMailItems(Microsoft.Office.Interop.Outlook.Inspector inspector)
    {
      try
      {
        var item = inspector.CurrentItem as Microsoft.Office.Interop.Outlook.MailItem;
        if (item != null)
          return new[] { item };
      }
      catch (Exception ex)
      {
        Runtime.Log.Error("Failed to get inspector mail items", ex);
      }
      return new Microsoft.Office.Interop.Outlook.MailItem[] { };
    }

    /// <summary>
    /// Returns true when the mail should be filed. The first check is the local marker read by
    /// GetMailDocInfo. If there is none and a backend exists, the backend is asked whether the mail
    /// is already filed. If either check finds a document, the user decides through
    /// MailExistsMessageBox, and only Yes files the mail again.
    /// </summary>
    private bool ShouldFileMessage(Microsoft.Office.Interop.Outlook.MailItem mailItem)
    {
      Runtime.Log.DebugFormat("ShouldFileMessage(): \"{0}\" (EntryID = {1})", mailItem.Subject, mailItem.EntryID);

      MailExistsMessageBox mailExistsMessageBox = new MailExistsMessageBox();
      var coredataUrl = GetCoredataUrl();
      // Makes sure the base ends in a slash, so the document link is always base + "/doc/<id>/".
      if (!coredataUrl.EndsWith("/"))
        coredataUrl += "/";

      var localsDocInfo = _mailDocumentProcessor.GetMailDocInfo(mailItem);
      if (localsDocInfo.HasValue)
      {
        Runtime.Log.Info("ShouldFileMessage(): Mail item \"" + mailItem.Subject + "\" is already added to CoreData");
        var coreDataDocUrl = $"{coredataUrl}doc/{localsDocInfo.Value.DocId}/";
        var shouldFileAgain = mailExistsMessageBox.ShowDialogEx(localsDocInfo.Value.DocId, coreDataDocUrl, mailItem.Subject);
        if (shouldFileAgain == DialogResult.Yes)
          return true;
        else
          return false;
      }


      if (CoreData != null)
      {
        Runtime.Log.Info("ShouldFileMessage(): Mail item \"" + mailItem.Subject + "\" is not marked as filed locally, check Coredata to make sure it hasn't been filed");

        string emailUid;
        var filedDocument = _mailDocumentProcessor.GetRemoteFiledDocument(CoreData, mailItem, out emailUid);
        if (filedDocument != null)
        {
          var coreDataDocUrl = $"{coredataUrl}doc/{filedDocument.id}/";

          var shouldFileAgain = mailExistsMessageBox.ShowDialogEx(filedDocument.id, coreDataDocUrl, mailItem.Subject);
          if (shouldFileAgain == DialogResult.Yes)
            return true;
          else
          {
            // When the user declines, the remote document info is saved on the mail, so the next
            // check hits the local marker without a backend call.
            _mailDocumentProcessor.SetMailDocument(mailItem, emailUid, filedDocument);
            return false;
          }
        }
      }
      // Reached when there is no backend connection or the backend has no record, so the mail is
      // filed.
      return true;
    }

    /// <summary>
    /// Checks run in this order: empty input, the MaxMessageCount limit, the session, then each
    /// mail. Only when at least one document was extracted is the WebUIForm opened with the project
    /// id and type.
    /// </summary>
    public void FileMailItem(Microsoft.Office.Interop.Outlook.MailItem[] mailItems, string projectId, string type)
    {
      Runtime.Log.DebugFormat("FileMailItem: type={0}, project={1}, {2} mail(s), the first subject=\"{3}\"", string.IsNullOrEmpty(type) ? "null" : type, string.IsNullOrEmpty(projectId) ? "null" : projectId, mailItems.Length, (mailItems.Length > 0) ? mailItems[0].Subject : "null");

      if (mailItems == null || mailItems.Length == 0)
      {
        Runtime.Log.Warn("FileMailItem(): mi null or empty");
        return;
      }

      // MaxMessageCount comes from the static import of Constants.Outlook; a batch larger than it
      // is rejected as a whole, before any session check.
      if (mailItems.Length > MaxMessageCount)
      {
        var msg = string.Format("Too many messages. Only {0} messages may be filed at once", MaxMessageCount);
        Runtime.Log.Debug(msg);
        MessageBox.Show(msg, "CoreData Outlook Addin", MessageBoxButtons.OK, MessageBoxIcon.Exclamation);
        return;
      }

      // BadCredentials and AccessDenied share one message, Waiting has its own, and every other
      // non-Ok status counts as a connection failure.
      var statusCheckLogon = CheckSession();
      if (statusCheckLogon != BackendVerifyResultStatus.Ok)
      {
        string msg;
        switch (statusCheckLogon)
        {
          case BackendVerifyResultStatus.BadCredentials:
          case BackendVerifyResultStatus.AccessDenied:
            msg = "Authentication failed, please check your settings";
            break;
          case BackendVerifyResultStatus.Waiting:
            msg = "You are not authorized to CoreData, but an auth attempt is in progress. Please, check your browser tabs or try again in a couple minutes.";
            break;
          default:
            msg = "Unable to connect to CoreData, please check your settings";
            break;
        }
        Runtime.Log.Debug(msg);
        MessageBox.Show(msg, "CoreData Outlook Addin", MessageBoxButtons.OK, MessageBoxIcon.Exclamation);
        return;
      }
      
      Runtime.Log.Info("FileMailItem(): Iterate through mail items");
      var mailDocuments = new List<MailDocument>();
      // Each mail is released in finally, whether it was filed, skipped or failed. The first
      // exception ends the whole batch and drops the documents already extracted.
      for (int i = 0; i < mailItems.Length; i++)
      {
        var mailItem = mailItems[i];
        try
        {
          if (!ShouldFileMessage(mailItem))
          {
            Runtime.Log.Warn("FileMailItem(): do not file already filed message \"" + mailItem.Subject + "\"");
            continue;
          }

          var mailDocument = _coreMailExtractor.ExtractMailDocument(mailItem);

          if (mailDocument == null)
          {
            Runtime.Log.Warn("FileMailItem(): ExtractMaildocument failed on Message \"" + mailItem.Subject + "\"");
            continue;
          }

          mailDocuments.Add(mailDocument);
        }
        catch (BaseUriUndefinedException)
        {
          var msg = "Can't get filing info: Base Url wasn't set.";
          Runtime.Log.Fatal("FileMailItem(): " + msg);
          MessageBox.Show(msg, "CoreData Outlook Addin", MessageBoxButtons.OK, MessageBoxIcon.Error);
          return;
        }
        catch (Exception ex)
        {
          var baseMsg = "Failed to file MailItem.";
          var fullMsg = baseMsg + Environment.NewLine + Environment.NewLine
            + ex.Message + Environment.NewLine + Environment.NewLine
            + "Please contact your system administrator.";
          // An ArgumentNullException whose parameter is "email" replaces both the log and the
          // dialog text with a short message.
          if ((ex as ArgumentNullException)?.ParamName == "email")
            fullMsg = baseMsg = "One of email address is empty";

          Runtime.Log.Error("FileMailItem(): " + baseMsg, ex);
          MessageBox.Show(fullMsg, "CoreData Outlook Addin", MessageBoxButtons.OK, MessageBoxIcon.Error);
          return;
        }
        finally
        {
          Marshal.ReleaseComObject(mailItem);
        }
      }

      // Reached when every mail was skipped as already filed or failed extraction.
      if (mailDocuments.Count == 0)
      {
        Runtime.Log.Warn("FileMailItem(): no mail documents are created, don't file documents to CoreData");
        return;
      }

      Runtime.Log.Info("FileMailItem(): ask user to file mails to CoreData");

      // The wait cursor covers form creation and Browse and is reset only after Browse returns.
      Cursor.Current = Cursors.WaitCursor;
      var filingInfo = new MailFilingDetails(mailDocuments, type, projectId);
      var webUI = new WebUIForm(_configuration, _mailDocumentProcessor, _webViewOperations);
      // The call stack at this point is written to the log at Info level whenever it is not blank.
      var stackTrace = new System.Diagnostics.StackTrace().ToString();
      Runtime.Log.Info("FileMainItem(): WebUIForm created.");

      if (!string.IsNullOrWhiteSpace(stackTrace))
      {
        Runtime.Log.Info("Stack trace: " + stackTrace);
      }

      webUI.Browse(filingInfo);
      Cursor.Current = Cursors.Default;
    }
    #endregion

    /// <summary>
    /// Comes from the container in InitDependencies and is replaced in ShowSettings after a
    /// successful connection. Callers check it for null before they use the backend.
    /// </summary>
    public ICoreDataBackend CoreData { get; private set; }
    
    /// <summary>
    /// The restriction is passed as a method group, so GetSharedSettingsRestriction runs whenever
    /// the form calls it, not while the form is built here.
    /// </summary>
    private void BuildSettingsForm()
    {
      _settingsForm = CoredataSettings.Builder(_configuration, _backendVerifier, _webViewOperations)
        .Title(_systemInformation.GetAssemblyTitle(_mainAssemblyInfo.Assembly) + " " + _systemInformation.GetAppVersion(_mainAssemblyInfo.Assembly) + " - Settings").TurnOffAllAdvanced().TurnOffAutoRun().TurnOffExitButton()
        .TurnOffSendLogsToCompany().TurnOnIcon()
        .RestrictSharedSettings(GetSharedSettingsRestriction)
        .Build();

      // Loading here sets SettingsLoaded, which FileMessage checks before each filing.
      _settingsForm.LoadSettings();
    }

    /// <summary>
    /// NotInstalled gives Full. Running gives Full while no URL is configured, and
    /// FullExceptAutoRunAndConnectButton once one is. Every other state gives Disabled.
    /// </summary>
    private SharedSettingsRestriction GetSharedSettingsRestriction()
    {
      var desktopState = _priviDorDetector.Detect();
      switch (desktopState)
      {
        case PriviDorState.NotInstalled:
          return SharedSettingsRestriction.Full;
        case PriviDorState.Running:
          if (string.IsNullOrWhiteSpace(_configuration.Url))
          {
            Runtime.Log.Info("CoreData Desktop is running but no CoreData URL is configured yet; settings stay editable.");
            return SharedSettingsRestriction.Full;
          }

          return SharedSettingsRestriction.FullExceptAutoRunAndConnectButton;
      }

      return SharedSettingsRestriction.Disabled;
    }

    /// <summary>
    /// Clears the filing marker on each mail of the context and releases each mail. Only a
    /// COMException is caught; any other exception leaves the loop after the current mail has been
    /// released.
    /// </summary>
    public void ClearFilingInfo(object explorerOrInspector)
    {
      Runtime.Log.Debug("ClearFilingInfo starts");
      var olMsgs = this.GetMailItems(explorerOrInspector);
      if (olMsgs == null || olMsgs.Length == 0)
      {
        Runtime.Log.Info("GetMailItems returned null or empty");
        return;
      }

      foreach (var mailItem in olMsgs)
      {
        try
        {
          _mailDocumentProcessor.ClearMailItem(mailItem);
        }
        catch (COMException ex)
        {
          Runtime.Log.Fatal(ex.Message, ex);
        }
        finally
        {
          Marshal.ReleaseComObject(mailItem);
        }
      }

      Runtime.Log.Debug("ClearFilingInfo finish");
    }

    /// <summary>
    /// projectId - project identifier (null if no project selected)
    /// </summary>
    public void FileMessage(object ExplorerOrInspector, string ProjectId)
    {
      // The dialog result is not checked: filing goes on after the settings dialog closes, even if
      // it was cancelled.
      if (!_settingsForm.SettingsLoaded)
        _settingsForm.ShowDialog();
      
      var olMsgs = this.GetMailItems(ExplorerOrInspector);
      // Also stops when the first entry is null, because the message type below is read from that
      // entry.
      if (olMsgs == null || olMsgs.Length == 0 || olMsgs[0] == null)
      {
        Runtime.Log.Info("GetMailItems returned null or empty");
        return;
      }

      try
      {
        // The type of the first mail is used for the whole batch.
        var messageType = _coreMailExtractor.DetectMessageType(olMsgs[0]);
        FileMailItem(olMsgs, ProjectId, messageType);
      }
      finally
      {
        Marshal.ReleaseComObjects(olMsgs);
      }
    }

    #region " Utils "

    /// <summary>
    /// Retrieve the session id from the cookies associated with the connection.
    /// </summary>
    internal string GetSessionId()
    {

      // Returns an empty string when there is no backend or no cookie named exactly "sessionid".
      // Otherwise Cookie.ToString gives the name=value form, for example sessionid=abc.
      if (CoreData == null)
        return string.Empty;

      if (_backendVerifier.Connection.Context.Cookies.Count > 0)
      {
        var cookie = _backendVerifier.Connection.Context.Cookies.Cast<Cookie>().FirstOrDefault(e => e.Name == "sessionid");
        
        if (cookie == null)
          return string.Empty;

        return cookie.ToString();
      }
      return string.Empty;
    }

    /// <summary>
    /// Returns a new list of the connection's cookies, which is empty when there is no backend or
    /// no cookies.
    /// </summary>
    internal System.Collections.Generic.List<Cookie> GetSessionCookies()
    {

      if (CoreData == null)
        return new System.Collections.Generic.List<Cookie>();

      if (_backendVerifier.Connection.Context.Cookies.Count > 0)
      {
        return _backendVerifier.Connection.Context.Cookies.Cast<Cookie>().ToList();
      }
      return new System.Collections.Generic.List<Cookie>();
    }

    internal string GetCoredataUrl()
    {
      return _configuration.Url;
    }

    /// <summary>
    /// Returns whichever cookie comes first in the collection, which is not necessarily sessionid.
    /// Unlike the methods above, it does not check CoreData.
    /// </summary>
    internal Cookie GetSessionCookie()
    {
      if (_backendVerifier.Connection.Context.Cookies.Count > 0)
        return _backendVerifier.Connection.Context.Cookies[0];
      return null;
    }

    
    /// <summary>
    /// Returns a sentence for the log, not the raw subject. An empty selection, a non-mail item, a
    /// failure or an argument of any other type gives "The subject is empty". The mail found is
    /// released in the outer finally.
    /// </summary>
    internal string GetSubject(object explorerOrInspector)
    {
      Runtime.Log.Debug("GetSubject starts");

      Microsoft.Office.Interop.Outlook.MailItem olMailItem = null;

      try
      {
        var anExplorer = explorerOrInspector as Microsoft.Office.Interop.Outlook.Explorer;
        if (anExplorer != null)
        {
          Microsoft.Office.Interop.Outlook.Selection selection = null;
          try
          {
            // Get the selection
            selection = anExplorer.Selection;

            // Get the first mail item assuming it is a mail item (note that it might not be)
            if (selection.Count > 0)
              olMailItem = selection[1] as Microsoft.Office.Interop.Outlook.MailItem;
          }
          catch (Exception ex)
          {
            Runtime.Log.Error("Failed to get subject", ex);
          }
          finally
          {
            Marshal.ReleaseComObject(selection);
          }
        }
        else
        {
          var anInspector = explorerOrInspector as Microsoft.Office.Interop.Outlook.Inspector;
          if (anInspector != null)
          {
            try
            {
              olMailItem = anInspector.CurrentItem as Microsoft.Office.Interop.Outlook.MailItem;
            }
            catch (Exception ex)
            {
              Runtime.Log.Error("Failed to get subject", ex);
            }
          }
        }

        var result = olMailItem != null ? string.Format("The subject is:'{0}'", olMailItem.Subject) : "The subject is empty";
        Runtime.Log.DebugFormat("GetSubject: {0}", result);

        return result;
      }
      finally
      {
        Marshal.ReleaseComObject(olMailItem);
      }
    }
    #endregion

    /// <summary>
    /// Shared by the context menu button and the Home and Message tab buttons. Context goes
    /// straight to FileMessage, so an Explorer, an Inspector or a Selection is handled by the
    /// matching branch of GetMailItems.
    /// </summary>
    private void adxRBSendToCoredata_OnClick(object sender, IRibbonControl control, bool pressed)
    {
      Runtime.Log.Info("Send To Coredata click");

      object context = null;
      try
      {
        context = control.Context;
        FileMessage(context, null);
      }
      finally
      {
        Marshal.ReleaseComObject(context);
      }
    }

    #region resource manager helper stuff

    /// <summary>
    /// Part of development and debugging to export image list images as bitmaps.
    /// </summary>  
    private void TestImageList(System.Windows.Forms.ImageList list, string name)
    {
      if (!System.IO.Directory.Exists(@"C:\Data\Temp\ImageList"))
        System.IO.Directory.CreateDirectory(@"C:\Data\Temp\ImageList");

      var path = System.IO.Path.Combine(@"C:\Data\Temp\ImageList", name);

      // Any folder left by an earlier export is deleted and recreated, so it holds only this run's
      // files, named image_0.bmp, image_1.bmp and so on in list order.
      if (System.IO.Directory.Exists(path))
        System.IO.Directory.Delete(path, true);

      System.IO.Directory.CreateDirectory(path);

      int count = 0;

      foreach (System.Drawing.Image image in list.Images)
      {
        var filename = System.IO.Path.Combine(path, string.Format("image_{0}.bmp", count));

        image.Save(filename);

        count++;
      }
    }
    /// <summary>
    /// Part of development and debugging to export image list images as bitmaps.
    /// </summary>
    private void TestAllImageLists()
    {
      TestImageList(imageListCoredataSmall, "small");
      TestImageList(imageListCoredataLarge, "large");
      TestImageList(imageListCoredata, "current");
    }

    #endregion

    /// <summary>
    /// Acts only when the dialog returns OK. A connection with a backend replaces CoreData and
    /// resets the info service, so ApiVersion is read again from the new backend. Otherwise only
    /// the disconnect is logged, and CoreData keeps its earlier value.
    /// </summary>
    private void ShowSettings()
    {
      if (_settingsForm.ShowDialog() == DialogResult.OK)
      {
        if (_backendVerifier?.Connection?.Backend != null)
        {
          CoreData = _backendVerifier.Connection.Backend;
          _coreDataInfoService.Reset();
          Runtime.Log.Info($"CoreData API Version: {_coreDataInfoService.ApiVersion}");
        }
        else
        {
          Runtime.Log.Info("Disconnected from CoreData.");
        }
      }
    }

    private void adxRBSettings_OnClick(object sender, IRibbonControl control, bool pressed)
    {
      ShowSettings();
    }

    /// <summary>
    /// Disables the filing entry points: the send buttons, Send and File, the quick-send context
    /// menu (which also holds Clear Filing Info) and the command-bar popup. Settings, log and
    /// update buttons stay enabled.
    /// </summary>
    public void DisableSendToCoreData()
    {
      Runtime.Log.Info("Disable Send To CoreData");

      adxRBSendToCoredata.Enabled = false;
      adxRibbonButtonSendToCoreData.Enabled = false;
      adxRibbonBtnSendToCoredataHome.Enabled = false;
      adxRibbonBtnSendToCoredataMessage.Enabled = false;
      adxRibbonButtonFileAndSend.Enabled = false;
      adxRibbonMenuQuickSendToCoredata.Enabled = false;

      adxCmdBarPopupCoreData.Enabled = false;
    }

    /// <summary>
    /// GetItemFromID with a null store id searches the default store. An item that is not a mail
    /// makes the cast throw to the caller. The caller owns the returned mail.
    /// </summary>
    public Microsoft.Office.Interop.Outlook.MailItem GetMailItemByEntryId(string entryId)
    {
      Microsoft.Office.Interop.Outlook.NameSpace mapi = null;
      try
      {
        mapi = OutlookApp.GetNamespace("Mapi");
        return (Microsoft.Office.Interop.Outlook.MailItem)mapi.GetItemFromID(entryId, null);
      }
      finally
      {
        Marshal.ReleaseComObject(mapi);
      }
    }

    /// <summary>
    /// Works only from an inspector context and uses the active inspector, not Context. It writes
    /// the helper's value into Mileage and saves, so that value stays on the item, and then sends
    /// only when To, CC or BCC is filled. With no recipients it warns and returns, and the saved
    /// item is not sent.
    /// </summary>
    private void adxRibbonButtonFileAndSend_OnClick(object sender, IRibbonControl control, bool pressed)
    {
      Runtime.Log.Debug("File And Send click");
      object context = null;
      Microsoft.Office.Interop.Outlook.Inspector insp = null;
      Microsoft.Office.Interop.Outlook.MailItem mailItem = null;
      try
      {
        context = control.Context;
        if (context is Microsoft.Office.Interop.Outlook.Inspector)
        {
          insp = OutlookApp.ActiveInspector();
          if (insp != null)
          {
            mailItem = GetMailItem(insp, nameof(adxRibbonButtonFileAndSend_OnClick));
            // For a non-mail item GetMailItem returns null, so this line throws and the outer
            // catch logs the failure.
            mailItem.Mileage = _mailHelpers.GetMileageValue(_systemInformation);

            try
            {
              mailItem.Save();

              Runtime.Log.Debug($"Sending mail (\"{mailItem.Subject}\") with mileage: {mailItem.Mileage}");

              if (string.IsNullOrWhiteSpace(mailItem.To) && string.IsNullOrWhiteSpace(mailItem.CC) && string.IsNullOrWhiteSpace(mailItem.BCC))
              {
                MessageBox.Show("There must be at least one name or contact group in the To, CC or Bcc box.", "CoreData Outlook Addin", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
              }

              mailItem.Send();
            }
            catch (Exception ex)
            {
              Runtime.Log.Error($"Mail \"{mailItem.Subject}\" was not send via \"Send and File\"", ex);
            }
          }
        }
      }
      catch (Exception ex)
      {
        Runtime.Log.Error("\"Send and File\" failed", ex);
      }
      finally
      {
        Marshal.ReleaseComObject(context);
        Marshal.ReleaseComObject(insp);
        Marshal.ReleaseComObject(mailItem);
      }
    }

    /// <summary>
    /// The menu is Dynamic, so this runs each time it opens and rebuilds the list from the backend.
    /// </summary>
    private void adxRibbonMenuSendToCoredataRecentProjects_OnCreate(object sender, ADXRibbonCreateMenuEventArgs e)
    {
      var projects = CoreDataOutlookClient.GetRecentlyFiledProjects(CoreData);
      FillRecentProjectsRibbonMenu(e, projects);
    }

    private void adxRibbonMenuSendToCoredataRecentlyVisitedProjects_OnCreate(object sender, ADXRibbonCreateMenuEventArgs e)
    {
      var projects = CoreDataOutlookClient.GetRecentlyVisitedProjects(CoreData);
      FillRecentProjectsRibbonMenu(e, projects);
    }

    /// <summary>
    /// Clears the menu first, so a null project list leaves it empty. Button ids are "id" + project
    /// id, and a project that appears twice is added only once because of the Contains check. For
    /// example, project 42 becomes a button with id "id42" and the caption "Identifier - Title".
    /// </summary>
    private void FillRecentProjectsRibbonMenu(ADXRibbonCreateMenuEventArgs e, List<Project> projects)
    {
      e.Clear();
      if (projects == null)
        return;

      foreach (var project in projects)
      {
        var button = new ADXRibbonButton();

        if (e.Contains("id" + project.Id))
          continue;

        button.Id = "id" + project.Id;
        button.Caption = $"{project.Identifier} - {project.Title}";
        
        button.OnClick += SendToProject;
        e.AddControl(button);
      }
    }

    private void SendToProject(object sender, IRibbonControl control, bool pressed)
    {
      // Removes the "id" prefix added by the menu builders, so "id42" gives the project id "42".
      var locationId = ((ADXRibbonButton) sender).Id.Substring(2);
      FileMessage(control.Context, locationId);
    }

    /// <summary>
    /// The command-bar path keeps the project id in DescriptionText. It always files the selection
    /// of the active explorer.
    /// </summary>
    private void SendToProjectButton(object sender)
    {
      var desc = ((ADXCommandBarButton) sender).DescriptionText;
      Microsoft.Office.Interop.Outlook.Explorer active = null;
      try
      {
        active = OutlookApp.ActiveExplorer();
        if (active != null)
          FileMessage(active, desc);
      }
      finally
      {
        Marshal.ReleaseComObject(active);
      }
    }

    /// <summary>
    /// Builds the menu the same way as FillRecentProjectsRibbonMenu, but first calls CheckSession
    /// and ignores its result; the two recent-project menus skip that call.
    /// </summary>
    private void adxRibbonMenuSendToCoredataFavorites_OnCreate(object sender, ADXRibbonCreateMenuEventArgs e)
    {
      e.Clear();

      CheckSession();
      var projects = CoreDataOutlookClient.GetFavoriteProjects(CoreData);

      if (projects == null || !projects.Any())
        return;

      foreach (var project in projects)
      {
        var button = new ADXRibbonButton();

        if (e.Contains("id" + project.Id))
          continue;

        button.Id = "id" + project.Id;
        button.Caption = $"{project.Identifier} - {project.Title}";

        button.OnClick += SendToProject;
        e.AddControl(button);
      }
    }

    private void adxRibbonButtonClearFiling_OnClick(object sender, IRibbonControl control, bool pressed)
    {
      object context = null;
      try
      {
        context = control.Context;
        {
          ClearFilingInfo(context);
        }
      }
      finally
      {
        Marshal.ReleaseComObject(context);
      }
    }

    /// <summary>
    /// Used only for the legacy "Context Menu" command bar. InitRibbon sets UseForRibbon false on
    /// host version 14 and later, so there this handler returns at once.
    /// </summary>
    private void adxOutlookEvents_ItemContextMenuDisplay(object sender, object commandBar, object target)
    {
      if (!adxContextMenuMain.UseForRibbon)
        return;

      var bar = commandBar as Office.CommandBar;
      if (bar == null || bar.Name != "Context Menu")
        return;

      // Each popup is cleared and refilled on every display, skipping null projects. A null list
      // leaves the popup empty. There is no duplicate check here, unlike the ribbon menus.
      Action<ADXCommandBarPopup, List<Project>> fillMenu = (menu, projects) =>
      {
        //reset menu
        menu.Controls.Clear();

        //if there is no data in the menu - do nothing (menu not available).
        projects?.ForEach(project =>
        {
          if (project != null)
          {
            var button = new ADXCommandBarButton();
            button.DescriptionText = project.Id;
            button.Caption = $"{project.Identifier} - {project.Title}";
            button.Click += SendToProjectButton;
            menu.Controls.Add(button);
          }
        });
      };

      // Each display makes a session check and three backend queries: recently visited, recently
      // filed and favorite projects.
      CheckSession();

      var recentlyVisitedProjects = CoreDataOutlookClient.GetRecentlyVisitedProjects(CoreData);
      fillMenu(adxCmdBarPopupRecentlyVisitedProjects, recentlyVisitedProjects);

      var recentlyFiledProjects = CoreDataOutlookClient.GetRecentlyFiledProjects(CoreData);
      fillMenu(adxCmdBarPopupRecentProjects, recentlyFiledProjects);

      var projects = CoreDataOutlookClient.GetFavoriteProjects(CoreData);
      fillMenu(adxCommandBarPopupFavProjects, projects);
    }

    private void adxCommandBarButtonCoreSettings_Click(object sender)
    {
      ShowSettings();
    }

    /// <summary>
    /// Only the default icon of the region named FormRegionName is replaced; every other region
    /// keeps what Outlook supplies.
    /// </summary>
    private void adxOutlookEvents_OnGetFormRegionIcon(object sender, ADXOlGetFormRegionIconEventArgs e)
    {
      if (e.FormRegionName == FormRegionName && e.Icon == (ADXOlFormRegionIcon)Microsoft.Office.Interop.Outlook.OlFormRegionIcon.olFormRegionIconDefault)
      {
        e.IconObj = PictureDispConverter.ToIPictureDisp(Properties.Resources.coredata);
      }
    }

    private void adxOutlookEvents_OnGetFormRegionManifest(object sender, ADXOlGetFormRegionManifestEventArgs e)
    {
      if (e.FormRegionName == FormRegionName)
      {
        e.Manifest = Properties.Resources.Manifest;
      }
    }

    /// <summary>
    /// The stored region layout is supplied only for FormRegionName; every other region gets null.
    /// </summary>
    private void adxOutlookEvents_OnGetFormRegionStorage(object sender, ADXOlGetFormRegionStorageEventArgs e)
    {
      if (e.FormRegionName == FormRegionName)
      {
        e.Region = Properties.Resources.BodyFormRegion;
      }
      else
        e.Region = null;
    }

    /// <summary>
    /// Runs for every inspector Outlook opens. A non-mail item makes GetMailItem return null, and
    /// UpdateMailCoredataInfo then logs and returns. Errors are logged only, so opening the
    /// inspector is never blocked.
    /// </summary>
    private void adxOutlookEvents_NewInspector(object sender, object inspector, string folderName)
    {
      Microsoft.Office.Interop.Outlook.MailItem mailItem = null;
      try
      {
        mailItem = GetMailItem(inspector, "adxOutlookEvents_NewInspector");
        UpdateMailCoredataInfo(mailItem);
      }
      catch (BaseUriUndefinedException)
      {
        Runtime.Log.Fatal("Can't update mail info: Base Url wasn't set.");
      }
      catch (Exception ex)
      {
        Runtime.Log.Error(ex.Message, ex);
      }
      finally
      {
        Marshal.ReleaseComObject(mailItem);
      }
    }

    /// <summary>
    /// Skips non-mail items, unsaved drafts (no EntryID) and the case with no backend. Otherwise it
    /// writes the remote lookup result onto the mail, and that result is passed to SetMailDocument
    /// even when it is null.
    /// </summary>
    private void UpdateMailCoredataInfo(Microsoft.Office.Interop.Outlook.MailItem mailItem)
    {
      if (mailItem == null)
      {
        Runtime.Log.Debug("Item is not a mail");
        return;
      }

      if (String.IsNullOrEmpty(mailItem.EntryID))
      {
        Runtime.Log.Debug("New mail item. No need to update CoreData info because it should be empty or inherited from conversation.");
        return;
      }

      if (this.CoreData == null)
      {
        Runtime.Log.Warn("Can't update mail info without CoreData connection");
        return;
      }

      string emailUid;
      var filedDocument = _mailDocumentProcessor.GetRemoteFiledDocument(CoreData, mailItem, out emailUid);
      _mailDocumentProcessor.SetMailDocument(mailItem, emailUid, filedDocument);
    }

    /// <summary>
    /// The server compares the API version and app version. When this add-in version is not
    /// supported, filing is disabled and the user is told the minimum version the server reported.
    /// </summary>
    private void CheckSupportedVersions()
    {
      string serverVersion;
      var appVersion = _systemInformation.GetAppVersion();
      var supVersions = _coreDataInfoService.IsSupportedVersion(CoreDataVersions.Api, appVersion, out serverVersion);
      if (!supVersions)
      {
        DisableSendToCoreData();
        MessageBox.Show("This version of CoreData Outlook is not supported by the server, please update your CoreData Outlook to version " + serverVersion + " or later." + "\nCheck updates button is located on CoreData tab",
          "CoreData Outlook Addin", MessageBoxButtons.OK, MessageBoxIcon.Error);
      }
    }

    /// <summary>
    /// Forces an update check and reports the result with forceResult set, so the check made here
    /// is always reported to the user.
    /// </summary>
    private void adxRibbonButtonCheckAddinsUpdates_OnClick(object sender, IRibbonControl control, bool pressed)
    {
      var result = _updateInfoProvider.ForceCheckForUpdates();
      _updateSubscriber.NotifyUpdateCheckResults(result, forceResult:true);
    }

    #region Component Designer generated code

    /// <summary>
    /// Creates every control under components and attaches its handlers. Image indexes refer to the
    /// list order 0 Logo, 1 Add, 2 Send, 3 Settings, so Image = 2 shows the Send icon. The ribbon
    /// Ids and the command-bar tags are fixed strings used to identify the controls.
    /// adxOlFormsMessageInfo is the only forms-manager item, which RefreshCoredataInfo relies on
    /// when it reads Items[0].
    /// </summary>
    private void InitializeComponent()
    {
      components = new System.ComponentModel.Container();
      var resources = new System.ComponentModel.ComponentResourceManager(typeof(AddinModule));
      adxOutlookEvents = new AddinExpress.MSO.ADXOutlookAppEvents(components);
      adxOlFolderPage1 = new AddinExpress.MSO.ADXOlFolderPage(components);
      adxRibbonTabCoredata = new AddinExpress.MSO.ADXRibbonTab(components);
      adxRibbonGroupFiling = new AddinExpress.MSO.ADXRibbonGroup(components);
      adxRibbonGroupLogs = new AddinExpress.MSO.ADXRibbonGroup(components);
      adxRibbonGroupServices = new AddinExpress.MSO.ADXRibbonGroup(components);
      adxRibbonBox1 = new AddinExpress.MSO.ADXRibbonBox(components);
      adxRibbonBox3 = new AddinExpress.MSO.ADXRibbonBox(components);
      adxRibbonBox4 = new AddinExpress.MSO.ADXRibbonBox(components);
      adxRibbonBox5 = new AddinExpress.MSO.ADXRibbonBox(components);
      adxRibbonButtonSendToCoreData = new AddinExpress.MSO.ADXRibbonButton(components);
      adxRibbonButtonResetWindowPosition = new AddinExpress.MSO.ADXRibbonButton(components);
      adxRibbonButtonOpenLogsData = new AddinExpress.MSO.ADXRibbonButton(components);
      adxRibbonButtonCheckAddinsUpdates = new AddinExpress.MSO.ADXRibbonButton(components);
      adxRibbonButtonSetTraceLevel = new AddinExpress.MSO.ADXRibbonButton(components);
      adxRibbonButtonSetDebugLevel = new AddinExpress.MSO.ADXRibbonButton(components);
      adxRibbonButtonSetInfoLevel = new AddinExpress.MSO.ADXRibbonButton(components);
      adxRibbonButtonSetErrorLevel = new AddinExpress.MSO.ADXRibbonButton(components);
      adxRibbonButtonSendLogsAdvanced = new AddinExpress.MSO.ADXRibbonButton(components);
      adxRibbonBox2 = new AddinExpress.MSO.ADXRibbonBox(components);
      adxRBSettings = new AddinExpress.MSO.ADXRibbonButton(components);
      adxOlFormsManager1 = new AddinExpress.OL.ADXOlFormsManager(components);
      adxOlFormsMessageInfo = new AddinExpress.OL.ADXOlFormsCollectionItem(components);
      adxRibbonContextMenuMain = new AddinExpress.MSO.ADXRibbonContextMenu(components);
      adxRibbonMenuQuickSendToCoredata = new AddinExpress.MSO.ADXRibbonMenu(components);
      adxRBSendToCoredata = new AddinExpress.MSO.ADXRibbonButton(components);
      adxRibbonMenuSeparator1 = new AddinExpress.MSO.ADXRibbonMenuSeparator(components);
      adxRibbonMenuSendToCoredataRecentProjects = new AddinExpress.MSO.ADXRibbonMenu(components);
      adxRibbonMenuSendToCoredataRecentlyVisitedProjects = new AddinExpress.MSO.ADXRibbonMenu(components);
      adxRibbonMenuSendToCoredataFavorites = new AddinExpress.MSO.ADXRibbonMenu(components);
      adxRibbonMenuSendToCoredataContacts = new AddinExpress.MSO.ADXRibbonMenu(components);
      adxRibbonButtonClearFiling = new AddinExpress.MSO.ADXRibbonButton(components);
      adxRibbonTabHome = new AddinExpress.MSO.ADXRibbonTab(components);
      adxRibbonGroup2 = new AddinExpress.MSO.ADXRibbonGroup(components);
      adxRibbonBtnSendToCoredataHome = new AddinExpress.MSO.ADXRibbonButton(components);
      adxRibbonTabMessage = new AddinExpress.MSO.ADXRibbonTab(components);
      adxRibbonGroup3 = new AddinExpress.MSO.ADXRibbonGroup(components);
      adxRibbonBtnSendToCoredataMessage = new AddinExpress.MSO.ADXRibbonButton(components);
      adxRibbonContextMenuSendAndFile = new AddinExpress.MSO.ADXRibbonContextMenu(components);
      adxRibbonButtonSendAndFile = new AddinExpress.MSO.ADXRibbonButton(components);
      adxRibbonTabCompose = new AddinExpress.MSO.ADXRibbonTab(components);
      adxRibbonGroup4 = new AddinExpress.MSO.ADXRibbonGroup(components);
      adxRibbonButtonFileAndSend = new AddinExpress.MSO.ADXRibbonButton(components);
      adxContextMenuMain = new AddinExpress.MSO.ADXContextMenu(components);
      adxCmdBarPopupCoreData = new AddinExpress.MSO.ADXCommandBarPopup(components);
      adxCommandBarSendToCoredata = new AddinExpress.MSO.ADXCommandBarButton(components);
      adxCmdBarPopupRecentProjects = new AddinExpress.MSO.ADXCommandBarPopup(components);
      adxCmdBarPopupRecentlyVisitedProjects = new AddinExpress.MSO.ADXCommandBarPopup(components);
      adxCommandBarPopupFavProjects = new AddinExpress.MSO.ADXCommandBarPopup(components);
      adxOlExplorerCommandBarMain = new AddinExpress.MSO.ADXOlExplorerCommandBar(components);
      adxCmdExplorerBarBtnSendToCoreData = new AddinExpress.MSO.ADXCommandBarButton(components);
      adxCommandBarButtonCoreSettings = new AddinExpress.MSO.ADXCommandBarButton(components);
      imageListCoredataLarge = new System.Windows.Forms.ImageList(components);
      imageListCoredataSmall = new System.Windows.Forms.ImageList(components);
      imageListCoredata = imageListCoredataSmall;
      //
      // adxOutlookEvents
      //
      adxOutlookEvents.NewInspector += adxOutlookEvents_NewInspector;
      adxOutlookEvents.ItemContextMenuDisplay += adxOutlookEvents_ItemContextMenuDisplay;
      adxOutlookEvents.OnGetFormRegionStorage += adxOutlookEvents_OnGetFormRegionStorage;
      adxOutlookEvents.OnGetFormRegionManifest += adxOutlookEvents_OnGetFormRegionManifest;
      adxOutlookEvents.OnGetFormRegionIcon += adxOutlookEvents_OnGetFormRegionIcon;
      //
      // adxOlFolderPage1
      //
      adxOlFolderPage1.PageControl = null;
      adxOlFolderPage1.PageTitle = "My Page";
      adxOlFolderPage1.PageType = "CoredataOutlookAddin.PropertyPage1";
      //
      // adxRibbonTabCoredata
      //
      adxRibbonTabCoredata.Caption = "CoreData";
      adxRibbonTabCoredata.Controls.Add(adxRibbonGroupFiling);
      adxRibbonTabCoredata.Controls.Add(adxRibbonGroupLogs);
      adxRibbonTabCoredata.Controls.Add(adxRibbonGroupServices);
      adxRibbonTabCoredata.Id = "adxRibbonTab_6b095688f46e4b448d321c977a1c3317";
      adxRibbonTabCoredata.Ribbons = ADXRibbons.msrOutlookMailRead | ADXRibbons.msrOutlookExplorer;
      //
      // adxRibbonGroupFiling
      //
      adxRibbonGroupFiling.Caption = "Filing";
      adxRibbonGroupFiling.Controls.Add(adxRibbonBox1);
      adxRibbonGroupFiling.Controls.Add(adxRibbonBox2);
      adxRibbonGroupFiling.Id = "adxRibbonGroup_2aa96bc224944651a1983828faa1bac7";
      adxRibbonGroupFiling.ImageTransparentColor = System.Drawing.Color.Transparent;
      adxRibbonGroupFiling.Ribbons = ADXRibbons.msrOutlookMailRead | ADXRibbons.msrOutlookExplorer;
      //
      // adxRibbonGroupLogs
      //
      adxRibbonGroupLogs.Caption = "Logs";
      adxRibbonGroupLogs.Controls.Add(adxRibbonBox3);
      adxRibbonGroupLogs.Id = "adxRibbonGroup_a767f19940fe4c5cbf340a7624fe92e2";
      adxRibbonGroupLogs.ImageTransparentColor = System.Drawing.Color.Transparent;
      adxRibbonGroupLogs.Ribbons = ADXRibbons.msrOutlookMailRead | ADXRibbons.msrOutlookExplorer;
      //
      // adxRibbonGroupServices
      //
      adxRibbonGroupServices.Caption = "Services";
      adxRibbonGroupServices.Controls.Add(adxRibbonBox5);
      adxRibbonGroupServices.Id = "adxRibbonGroup_f0e916d745024c89bb3d327e1e6ad791";
      adxRibbonGroupServices.ImageTransparentColor = System.Drawing.Color.Transparent;
      adxRibbonGroupServices.Ribbons = ADXRibbons.msrOutlookMailRead | ADXRibbons.msrOutlookExplorer;
      //
      // adxRibbonBox1
      //
      adxRibbonBox1.BoxStyle = ADXRibbonXBoxStyle.Vertical;
      adxRibbonBox1.Controls.Add(adxRibbonButtonSendToCoreData);
      adxRibbonBox1.Id = "adxRibbonBox_2c8462d2a513414197a2d67cbe6955f4";
      adxRibbonBox1.Ribbons = ADXRibbons.msrOutlookMailRead | ADXRibbons.msrOutlookExplorer;
      //
      // adxRibbonBox3
      //
      adxRibbonBox3.BoxStyle = ADXRibbonXBoxStyle.Vertical;
      adxRibbonBox3.Controls.Add(adxRibbonButtonSendLogsAdvanced);
      adxRibbonBox3.Controls.Add(adxRibbonButtonOpenLogsData);
      adxRibbonBox3.Controls.Add(adxRibbonButtonResetWindowPosition);
      adxRibbonBox3.Controls.Add(adxRibbonBox4);
      adxRibbonBox3.Id = "adxRibbonBox_2c8462d2a518814197a2d67cbe7755f4";
      adxRibbonBox3.Ribbons = ADXRibbons.msrOutlookMailRead | ADXRibbons.msrOutlookExplorer;
      //
      // adxRibbonBox4
      //
      adxRibbonBox4.BoxStyle = ADXRibbonXBoxStyle.Horizontal;
      adxRibbonBox4.Controls.Add(adxRibbonButtonSetTraceLevel);
      adxRibbonBox4.Controls.Add(adxRibbonButtonSetDebugLevel);
      adxRibbonBox4.Controls.Add(adxRibbonButtonSetInfoLevel);
      adxRibbonBox4.Controls.Add(adxRibbonButtonSetErrorLevel);
      adxRibbonBox4.Id = "adxRibbonBox_2c8462d2a839814197a2d6173e7755f4";
      adxRibbonBox4.Ribbons = ADXRibbons.msrOutlookMailRead | ADXRibbons.msrOutlookExplorer;
      //
      // adxRibbonBox5
      //
      adxRibbonBox5.BoxStyle = ADXRibbonXBoxStyle.Horizontal;
      adxRibbonBox5.Controls.Add(adxRibbonButtonCheckAddinsUpdates);
      adxRibbonBox5.Id = "adxRibbonBox_2c8462d2839814197a2d6173e7755f4";
      adxRibbonBox5.Ribbons = ADXRibbons.msrOutlookMailRead | ADXRibbons.msrOutlookExplorer;
      //
      // adxRibbonButtonSendToCoreData
      //
      adxRibbonButtonSendToCoreData.Caption = "Send to CoreData";
      adxRibbonButtonSendToCoreData.Id = "adxRibbonButton_f9c0c5a6a21d4fb985ed8b12bd7d816a";
      adxRibbonButtonSendToCoreData.Image = 2;
      adxRibbonButtonSendToCoreData.ImageList = imageListCoredata;
      adxRibbonButtonSendToCoreData.ImageTransparentColor = System.Drawing.Color.Transparent;
      adxRibbonButtonSendToCoreData.Ribbons = ADXRibbons.msrOutlookMailRead | ADXRibbons.msrOutlookExplorer;
      adxRibbonButtonSendToCoreData.Size = ADXRibbonXControlSize.Large;
      adxRibbonButtonSendToCoreData.OnClick += adxRibbonButtonSendToCoreData_OnClick;
      //
      // adxRibbonButtonOpenLogsData
      //
      adxRibbonButtonOpenLogsData.Caption = "Open logs folder";
      adxRibbonButtonOpenLogsData.Id = "adxRibbonButton_f9c0c5a6a85d4fb985ed8b13cd7d816a";
      adxRibbonButtonOpenLogsData.ImageTransparentColor = System.Drawing.Color.Transparent;
      adxRibbonButtonOpenLogsData.Ribbons = ADXRibbons.msrOutlookMailRead | ADXRibbons.msrOutlookExplorer;
      adxRibbonButtonOpenLogsData.Size = ADXRibbonXControlSize.Regular;
      adxRibbonButtonOpenLogsData.OnClick += AdxRibbonButtonOpenLogsData_OnClick;
      //
      // adxRibbonButtonResetWindowPosition
      //
      adxRibbonButtonResetWindowPosition.Caption = "Reset window position";
      adxRibbonButtonResetWindowPosition.Id = "adxRibbonButton_f9c0c5a6a21d4fb985ed8b12bd7d816c";
      adxRibbonButtonResetWindowPosition.ImageTransparentColor = System.Drawing.Color.Transparent;
      adxRibbonButtonResetWindowPosition.Ribbons = ADXRibbons.msrOutlookMailRead | ADXRibbons.msrOutlookExplorer;
      adxRibbonButtonResetWindowPosition.Size = ADXRibbonXControlSize.Regular;
      adxRibbonButtonResetWindowPosition.OnClick += adxRibbonButtonResetWindowPosition_OnClick;
      //
      // adxRibbonButtonCheckAddinsUpdates
      //
      adxRibbonButtonCheckAddinsUpdates.Caption = "Check updates";
      adxRibbonButtonCheckAddinsUpdates.Id = "adxRibbonButton_f9sdsda6a85d4fb985ed8b13cd7d816a";
      adxRibbonButtonCheckAddinsUpdates.ImageTransparentColor = System.Drawing.Color.Transparent;
      adxRibbonButtonCheckAddinsUpdates.Ribbons = ADXRibbons.msrOutlookMailRead | ADXRibbons.msrOutlookExplorer;
      adxRibbonButtonCheckAddinsUpdates.Size = ADXRibbonXControlSize.Regular;
      adxRibbonButtonCheckAddinsUpdates.OnClick += adxRibbonButtonCheckAddinsUpdates_OnClick;
      //
      // adxRibbonButtonSetDebugLevel
      //
      adxRibbonButtonSetDebugLevel.Caption = "Debug";
      adxRibbonButtonSetDebugLevel.Id = "adxRibbonButton_f9c0c5a4723499b985ed8b13563d816a";
      adxRibbonButtonSetDebugLevel.ImageTransparentColor = System.Drawing.Color.Transparent;
      adxRibbonButtonSetDebugLevel.Ribbons = ADXRibbons.msrOutlookMailRead | ADXRibbons.msrOutlookExplorer;
      adxRibbonButtonSetDebugLevel.Size = ADXRibbonXControlSize.Regular;
      adxRibbonButtonSetDebugLevel.OnClick += AdxRibbonButtonSetDebugLevel_OnClick;
      //
      // adxRibbonButtonSetTraceLevel
      //
      adxRibbonButtonSetTraceLevel.Caption = "Trace";
      adxRibbonButtonSetTraceLevel.Id = "adxRibbonButton_f9c0c5a4723429b985ed8b13563d816a";
      adxRibbonButtonSetTraceLevel.ImageTransparentColor = System.Drawing.Color.Transparent;
      adxRibbonButtonSetTraceLevel.Ribbons = ADXRibbons.msrOutlookMailRead | ADXRibbons.msrOutlookExplorer;
      adxRibbonButtonSetTraceLevel.Size = ADXRibbonXControlSize.Regular;
      adxRibbonButtonSetTraceLevel.OnClick += AdxRibbonButtonSetTraceLevel_OnClick;
      //
      // adxRibbonButtonSetInfoLevel
      //
      adxRibbonButtonSetInfoLevel.Caption = "Info";
      adxRibbonButtonSetInfoLevel.Id = "adxRibbonButton_f9c0c5a0953499b985e44413563d816a";
      adxRibbonButtonSetInfoLevel.ImageTransparentColor = System.Drawing.Color.Transparent;
      adxRibbonButtonSetInfoLevel.Ribbons = ADXRibbons.msrOutlookMailRead | ADXRibbons.msrOutlookExplorer;
      adxRibbonButtonSetInfoLevel.Size = ADXRibbonXControlSize.Regular;
      adxRibbonButtonSetInfoLevel.OnClick += AdxRibbonButtonSetInfoLevel_OnClick;
      //
      // adxRibbonButtonSetErrorLevel
      //
      adxRibbonButtonSetErrorLevel.Caption = "Error";
      adxRibbonButtonSetErrorLevel.Id = "adxRibbonButton_f9c0c5a56s53499b985555413563d816a";
      adxRibbonButtonSetErrorLevel.ImageTransparentColor = System.Drawing.Color.Transparent;
      adxRibbonButtonSetErrorLevel.Ribbons = ADXRibbons.msrOutlookMailRead | ADXRibbons.msrOutlookExplorer;
      adxRibbonButtonSetErrorLevel.Size = ADXRibbonXControlSize.Regular;
      adxRibbonButtonSetErrorLevel.OnClick += AdxRibbonButtonSetErrorLevel_OnClick;
      //
      // adxRibbonButtonSendLogsAdvanced
      //
      adxRibbonButtonSendLogsAdvanced.Caption = "Send logs to CoreData...";
      adxRibbonButtonSendLogsAdvanced.Id = "adxRibbonButton_f9c0c5889334438485255413643116a";
      adxRibbonButtonSendLogsAdvanced.ImageTransparentColor = System.Drawing.Color.Transparent;
      adxRibbonButtonSendLogsAdvanced.Ribbons = ADXRibbons.msrOutlookMailRead | ADXRibbons.msrOutlookExplorer;
      adxRibbonButtonSendLogsAdvanced.Size = ADXRibbonXControlSize.Regular;
      adxRibbonButtonSendLogsAdvanced.OnClick += AdxRibbonButtonSendLogsAdvanced_OnClick;
      //
      // adxRibbonBox2
      //
      adxRibbonBox2.BoxStyle = ADXRibbonXBoxStyle.Vertical;
      adxRibbonBox2.Controls.Add(adxRBSettings);
      adxRibbonBox2.Id = "adxRibbonBox_60f41420dea34b22a18cd95283ee98ab";
      adxRibbonBox2.Ribbons = ADXRibbons.msrOutlookMailRead | ADXRibbons.msrOutlookExplorer;
      //
      // adxRBSettings
      //
      adxRBSettings.Caption = "Settings";
      adxRBSettings.Id = "adxRibbonButton_1c85b0675a5d414e84f7889b1949da4d";
      adxRBSettings.Image = 3;
      adxRBSettings.ImageList = imageListCoredata;
      adxRBSettings.ImageTransparentColor = System.Drawing.Color.Transparent;
      adxRBSettings.Ribbons = ADXRibbons.msrOutlookMailRead | ADXRibbons.msrOutlookExplorer;
      adxRBSettings.Size = ADXRibbonXControlSize.Large;
      adxRBSettings.OnClick += adxRBSettings_OnClick;
      //
      // adxOlFormsManager1
      //
      adxOlFormsManager1.Items.Add(adxOlFormsMessageInfo);
      adxOlFormsManager1.SetOwner(this);
      //
      // adxOlFormsMessageInfo
      //
      adxOlFormsMessageInfo.Cached = (AddinExpress.OL.ADXOlCachingStrategy)2;
      adxOlFormsMessageInfo.FormClassName = "CoreData.Outlook.Addin.CoredataMessageInfo";
      adxOlFormsMessageInfo.InspectorItemTypes = (AddinExpress.OL.ADXOlInspectorItemTypes)512;
      adxOlFormsMessageInfo.InspectorLayout = (AddinExpress.OL.ADXOlInspectorLayout)1;
      adxOlFormsMessageInfo.InspectorMode = (AddinExpress.OL.ADXOlInspectorMode)1;
      adxOlFormsMessageInfo.UseOfficeThemeForBackground = true;
      //
      // adxRibbonContextMenuMain
      //
      adxRibbonContextMenuMain.ContextMenuNames.AddRange(new string[] { "Outlook.Mail.Read.ContextMenuMailMoreActions", "Outlook.Explorer.ContextMenuMailItem", "Outlook.Explorer.ContextMenuMultipleItems" });
      adxRibbonContextMenuMain.Controls.Add(adxRibbonMenuQuickSendToCoredata);
      adxRibbonContextMenuMain.Ribbons = ADXRibbons.msrOutlookMailRead | ADXRibbons.msrOutlookExplorer;
      //
      // adxRibbonMenuQuickSendToCoredata
      //
      adxRibbonMenuQuickSendToCoredata.Caption = "CoreData";
      adxRibbonMenuQuickSendToCoredata.Controls.Add(adxRBSendToCoredata);
      adxRibbonMenuQuickSendToCoredata.Controls.Add(adxRibbonMenuSeparator1);
      adxRibbonMenuQuickSendToCoredata.Controls.Add(adxRibbonMenuSendToCoredataRecentProjects);
      adxRibbonMenuQuickSendToCoredata.Controls.Add(adxRibbonMenuSendToCoredataRecentlyVisitedProjects);
      adxRibbonMenuQuickSendToCoredata.Controls.Add(adxRibbonMenuSendToCoredataFavorites);
      adxRibbonMenuQuickSendToCoredata.Controls.Add(adxRibbonMenuSendToCoredataContacts);
      adxRibbonMenuQuickSendToCoredata.Controls.Add(adxRibbonButtonClearFiling);
      adxRibbonMenuQuickSendToCoredata.Id = "adxRibbonMenu_823ae329b2e74cc6a55039d4b0ac5f94";
      adxRibbonMenuQuickSendToCoredata.Image = 2;
      adxRibbonMenuQuickSendToCoredata.ImageList = imageListCoredataSmall;
      adxRibbonMenuQuickSendToCoredata.ImageTransparentColor = System.Drawing.Color.Transparent;
      adxRibbonMenuQuickSendToCoredata.Ribbons = ADXRibbons.msrOutlookMailRead | ADXRibbons.msrOutlookExplorer;
      //
      // adxRBSendToCoredata
      //
      adxRBSendToCoredata.Caption = "Send to CoreData";
      adxRBSendToCoredata.Id = "adxRibbonButton_0e60e06931ae492c9ed4b866949d14c1";
      adxRBSendToCoredata.Ribbons = ADXRibbons.msrOutlookMailRead | ADXRibbons.msrOutlookExplorer;
      adxRBSendToCoredata.OnClick += adxRBSendToCoredata_OnClick;
      //
      // adxRibbonMenuSeparator1
      //
      adxRibbonMenuSeparator1.Id = "adxRibbonMenuSeparator_74dadd50cedf4b1daeb1d0a6dc513978";
      adxRibbonMenuSeparator1.Ribbons = ADXRibbons.msrOutlookMailRead | ADXRibbons.msrOutlookExplorer;
      //
      // adxRibbonMenuSendToCoredataRecentlyVisitedProjects
      //
      adxRibbonMenuSendToCoredataRecentlyVisitedProjects.Caption = "Send to recently visited projects";
      adxRibbonMenuSendToCoredataRecentlyVisitedProjects.Dynamic = true;
      adxRibbonMenuSendToCoredataRecentlyVisitedProjects.Id = "adxRibbonMenu_820A7ACD51A142298D857C65390934CD";
      adxRibbonMenuSendToCoredataRecentlyVisitedProjects.ImageTransparentColor = System.Drawing.Color.Transparent;
      adxRibbonMenuSendToCoredataRecentlyVisitedProjects.Ribbons = ADXRibbons.msrOutlookMailRead | ADXRibbons.msrOutlookExplorer;
      adxRibbonMenuSendToCoredataRecentlyVisitedProjects.OnCreate += adxRibbonMenuSendToCoredataRecentlyVisitedProjects_OnCreate;
      //
      // adxRibbonMenuSendToCoredataRecentProjects
      //
      adxRibbonMenuSendToCoredataRecentProjects.Caption = "Send to recently filed projects";
      adxRibbonMenuSendToCoredataRecentProjects.Dynamic = true;
      adxRibbonMenuSendToCoredataRecentProjects.Id = "adxRibbonMenu_21e6674e6e454ff7ac184edee428a49c";
      adxRibbonMenuSendToCoredataRecentProjects.ImageTransparentColor = System.Drawing.Color.Transparent;
      adxRibbonMenuSendToCoredataRecentProjects.Ribbons = ADXRibbons.msrOutlookMailRead | ADXRibbons.msrOutlookExplorer;
      adxRibbonMenuSendToCoredataRecentProjects.OnCreate += adxRibbonMenuSendToCoredataRecentProjects_OnCreate;
      //
      // adxRibbonMenuSendToCoredataFavorites
      //
      adxRibbonMenuSendToCoredataFavorites.Caption = "Send to favorite projects";
      adxRibbonMenuSendToCoredataFavorites.Dynamic = true;
      adxRibbonMenuSendToCoredataFavorites.Id = "adxRibbonMenu_c2da173cdfd047e5832a01d66c7324e8";
      adxRibbonMenuSendToCoredataFavorites.ImageTransparentColor = System.Drawing.Color.Transparent;
      adxRibbonMenuSendToCoredataFavorites.Ribbons = ADXRibbons.msrOutlookMailRead | ADXRibbons.msrOutlookExplorer;
      adxRibbonMenuSendToCoredataFavorites.OnCreate += adxRibbonMenuSendToCoredataFavorites_OnCreate;
      //
      // adxRibbonMenuSendToCoredataContacts
      //
      adxRibbonMenuSendToCoredataContacts.Caption = "Send to contacts projects";
      adxRibbonMenuSendToCoredataContacts.Dynamic = true;
      adxRibbonMenuSendToCoredataContacts.Id = "adxRibbonMenu_b69c414c8d3f4dff8bfcbd8b7b7da116";
      adxRibbonMenuSendToCoredataContacts.ImageTransparentColor = System.Drawing.Color.Transparent;
      adxRibbonMenuSendToCoredataContacts.Ribbons = ADXRibbons.msrOutlookMailRead | ADXRibbons.msrOutlookExplorer;
      adxRibbonMenuSendToCoredataContacts.Visible = false;
      //
      // adxRibbonButtonClearFiling
      //
      adxRibbonButtonClearFiling.Caption = "Clear Filing Info";
      adxRibbonButtonClearFiling.Id = "adxRibbonButton_891b95fcafc3473abd1035fb841593f4";
      adxRibbonButtonClearFiling.ImageTransparentColor = System.Drawing.Color.Transparent;
      adxRibbonButtonClearFiling.Ribbons = ADXRibbons.msrOutlookMailRead | ADXRibbons.msrOutlookExplorer;
      adxRibbonButtonClearFiling.OnClick += adxRibbonButtonClearFiling_OnClick;
      //
      // adxRibbonTabHome
      //
      adxRibbonTabHome.Caption = "Home";
      adxRibbonTabHome.Controls.Add(adxRibbonGroup2);
      adxRibbonTabHome.Id = "adxRibbonTab_f6454e88a6dd439ab3f1818d1d2676a5";
      adxRibbonTabHome.IdMso = "TabMail";
      adxRibbonTabHome.Ribbons = ADXRibbons.msrOutlookExplorer;
      //
      // adxRibbonGroup2
      //
      adxRibbonGroup2.Caption = "CoreData";
      adxRibbonGroup2.Controls.Add(adxRibbonBtnSendToCoredataHome);
      adxRibbonGroup2.Id = "adxRibbonGroup_179ece3ffc404d67aabe5567ddc1be67";
      adxRibbonGroup2.ImageTransparentColor = System.Drawing.Color.Transparent;
      adxRibbonGroup2.Ribbons = ADXRibbons.msrOutlookMailRead | ADXRibbons.msrOutlookMailCompose | ADXRibbons.msrOutlookExplorer;
      //
      // adxRibbonBtnSendToCoredataHome
      //
      adxRibbonBtnSendToCoredataHome.Caption = "Send to CoreData";
      adxRibbonBtnSendToCoredataHome.Id = "adxRibbonButton_f4b854bda3f94c72ac53a785fcae3953";
      adxRibbonBtnSendToCoredataHome.Image = 2;
      adxRibbonBtnSendToCoredataHome.ImageList = imageListCoredata;
      adxRibbonBtnSendToCoredataHome.ImageTransparentColor = System.Drawing.Color.Transparent;
      adxRibbonBtnSendToCoredataHome.Ribbons = ADXRibbons.msrOutlookMailRead | ADXRibbons.msrOutlookMailCompose | ADXRibbons.msrOutlookExplorer;
      adxRibbonBtnSendToCoredataHome.Size = ADXRibbonXControlSize.Large;
      adxRibbonBtnSendToCoredataHome.OnClick += adxRBSendToCoredata_OnClick;
      //
      // adxRibbonTabMessage
      //
      adxRibbonTabMessage.Caption = "Message";
      adxRibbonTabMessage.Controls.Add(adxRibbonGroup3);
      adxRibbonTabMessage.Id = "adxRibbonTab_4da7c16e68b148eea061838ce1ab716c";
      adxRibbonTabMessage.IdMso = "TabReadMessage";
      adxRibbonTabMessage.Ribbons = ADXRibbons.msrOutlookMailRead;
      //
      // adxRibbonGroup3
      //
      adxRibbonGroup3.Caption = "CoreData";
      adxRibbonGroup3.Controls.Add(adxRibbonBtnSendToCoredataMessage);
      adxRibbonGroup3.Id = "adxRibbonGroup_af2266a56897415bac226cdb0e76805e";
      adxRibbonGroup3.ImageTransparentColor = System.Drawing.Color.Transparent;
      adxRibbonGroup3.Ribbons = ADXRibbons.msrOutlookMailRead | ADXRibbons.msrOutlookMailCompose;
      //
      // adxRibbonBtnSendToCoredataMessage
      //
      adxRibbonBtnSendToCoredataMessage.Caption = "Send to CoreData";
      adxRibbonBtnSendToCoredataMessage.Id = "adxRibbonButton_b12c7ee605df4e45a3650c621fae0fdc";
      adxRibbonBtnSendToCoredataMessage.Image = 2;
      adxRibbonBtnSendToCoredataMessage.ImageList = imageListCoredataSmall;
      adxRibbonBtnSendToCoredataMessage.ImageTransparentColor = System.Drawing.Color.Transparent;
      adxRibbonBtnSendToCoredataMessage.Ribbons = ADXRibbons.msrOutlookMailRead | ADXRibbons.msrOutlookMailCompose;
      adxRibbonBtnSendToCoredataMessage.Size = ADXRibbonXControlSize.Large;
      adxRibbonBtnSendToCoredataMessage.OnClick += adxRBSendToCoredata_OnClick;
      //
      // adxRibbonContextMenuSendAndFile
      //
      adxRibbonContextMenuSendAndFile.Controls.Add(adxRibbonButtonSendAndFile);
      adxRibbonContextMenuSendAndFile.Ribbons = ADXRibbons.msrOutlookMailCompose;
      //
      // adxRibbonButtonSendAndFile
      //
      adxRibbonButtonSendAndFile.Caption = "Send and File";
      adxRibbonButtonSendAndFile.Id = "adxRibbonButton_2cb0ade7e6fa480192999072d0ffbb13";
      adxRibbonButtonSendAndFile.IdMso = "TabNewMailMessage";
      adxRibbonButtonSendAndFile.ImageTransparentColor = System.Drawing.Color.Transparent;
      adxRibbonButtonSendAndFile.Ribbons = ADXRibbons.msrOutlookMailCompose;
      adxRibbonButtonSendAndFile.Size = ADXRibbonXControlSize.Large;
      //
      // adxRibbonTabCompose
      //
      adxRibbonTabCompose.Caption = "CoreData";
      adxRibbonTabCompose.Controls.Add(adxRibbonGroup4);
      adxRibbonTabCompose.Id = "adxRibbonTab_34e911c6caa5409aa7ea9d616d6e7d7a";
      adxRibbonTabCompose.IdMso = "TabNewMailMessage";
      adxRibbonTabCompose.InsertBeforeIdMso = "GroupClipboard";
      adxRibbonTabCompose.Ribbons = ADXRibbons.msrOutlookMailCompose;
      //
      // adxRibbonGroup4
      //
      adxRibbonGroup4.Caption = "CoreData";
      adxRibbonGroup4.Controls.Add(adxRibbonButtonFileAndSend);
      adxRibbonGroup4.Id = "adxRibbonGroup_7ba6f508a08942ffaf7834fee5821ae5";
      adxRibbonGroup4.ImageTransparentColor = System.Drawing.Color.Transparent;
      adxRibbonGroup4.InsertBeforeIdMso = "GroupClipboard";
      adxRibbonGroup4.Ribbons = ADXRibbons.msrOutlookMailCompose;
      //
      // adxRibbonButtonFileAndSend
      //
      adxRibbonButtonFileAndSend.Caption = "Send and File";
      adxRibbonButtonFileAndSend.Id = "adxRibbonButton_1f80a953cdd74ee5a61dec7476fdbd54";
      adxRibbonButtonFileAndSend.Image = 1;
      adxRibbonButtonFileAndSend.ImageList = imageListCoredata;
      adxRibbonButtonFileAndSend.ImageTransparentColor = System.Drawing.Color.Transparent;
      adxRibbonButtonFileAndSend.Ribbons = ADXRibbons.msrOutlookMailCompose;
      adxRibbonButtonFileAndSend.Size = ADXRibbonXControlSize.Large;
      adxRibbonButtonFileAndSend.OnClick += adxRibbonButtonFileAndSend_OnClick;
      //
      // adxContextMenuMain
      //
      adxContextMenuMain.CommandBarName = "Context Menu";
      adxContextMenuMain.CommandBarTag = "3f618c8f-e78b-44cf-adc1-762fa29b58ec";
      adxContextMenuMain.Controls.Add(adxCmdBarPopupCoreData);
      adxContextMenuMain.SupportedApp = ADXOfficeHostApp.ohaOutlook;
      adxContextMenuMain.SupportedApps = ADXOfficeHostApp.ohaOutlook;
      adxContextMenuMain.Temporary = true;
      adxContextMenuMain.UpdateCounter = 30;
      //
      // adxCmdBarPopupCoreData
      //
      adxCmdBarPopupCoreData.Caption = "CoreData";
      adxCmdBarPopupCoreData.Controls.Add(adxCommandBarSendToCoredata);
      adxCmdBarPopupCoreData.Controls.Add(adxCmdBarPopupRecentProjects);
      adxCmdBarPopupCoreData.Controls.Add(adxCmdBarPopupRecentlyVisitedProjects);
      adxCmdBarPopupCoreData.Controls.Add(adxCommandBarPopupFavProjects);
      adxCmdBarPopupCoreData.ControlTag = "4d2645b4-b815-4c24-a440-e8a74a632162";
      adxCmdBarPopupCoreData.Temporary = true;
      adxCmdBarPopupCoreData.UpdateCounter = 3;
      //
      // adxCommandBarSendToCoredata
      //
      adxCommandBarSendToCoredata.Caption = "Send to CoreData";
      adxCommandBarSendToCoredata.ControlTag = "a0ad7426-9cf3-4606-b43e-a8df821c349a";
      adxCommandBarSendToCoredata.Image = 2;
      adxCommandBarSendToCoredata.ImageList = imageListCoredata;
      adxCommandBarSendToCoredata.ImageTransparentColor = System.Drawing.Color.Transparent;
      adxCommandBarSendToCoredata.Style = ADXMsoButtonStyle.adxMsoButtonIconAndCaption;
      adxCommandBarSendToCoredata.Temporary = true;
      adxCommandBarSendToCoredata.UpdateCounter = 14;
      adxCommandBarSendToCoredata.Click += ExplorerSendToCoreData;
      //
      // adxCmdBarPopupRecentProjects
      //
      adxCmdBarPopupRecentProjects.Caption = "Recently filed projects";
      adxCmdBarPopupRecentProjects.ControlTag = "1bb61102-bb49-45ea-857b-2e38936f67a6";
      adxCmdBarPopupRecentProjects.Temporary = true;
      adxCmdBarPopupRecentProjects.UpdateCounter = 2;
      //
      // adxCmdBarPopupRecentlyVisitedProjects
      //
      adxCmdBarPopupRecentlyVisitedProjects.Caption = "Recently visited projects";
      adxCmdBarPopupRecentlyVisitedProjects.ControlTag = "19E8EEAB-4851-42B0-A2A1-E002A713DAE9";
      adxCmdBarPopupRecentlyVisitedProjects.Temporary = true;
      adxCmdBarPopupRecentlyVisitedProjects.UpdateCounter = 2;
      //
      // adxCommandBarPopupFavProjects
      //
      adxCommandBarPopupFavProjects.Caption = "Favorite Projects";
      adxCommandBarPopupFavProjects.ControlTag = "9213bb65-ab29-495d-a66e-9d7633a10d58";
      adxCommandBarPopupFavProjects.Temporary = true;
      adxCommandBarPopupFavProjects.UpdateCounter = 2;
      //
      // adxOlExplorerCommandBarMain
      //
      adxOlExplorerCommandBarMain.CommandBarName = "CoreData";
      adxOlExplorerCommandBarMain.CommandBarTag = "7946a621-9622-4df2-a74a-2b8883b87ae7";
      adxOlExplorerCommandBarMain.Controls.Add(adxCmdExplorerBarBtnSendToCoreData);
      adxOlExplorerCommandBarMain.Controls.Add(adxCommandBarButtonCoreSettings);
      adxOlExplorerCommandBarMain.Temporary = true;
      adxOlExplorerCommandBarMain.UpdateCounter = 20;
      //
      // adxCmdExplorerBarBtnSendToCoreData
      //
      adxCmdExplorerBarBtnSendToCoreData.Caption = "Send To CoreData";
      adxCmdExplorerBarBtnSendToCoreData.ControlTag = "0c7aa2fe-0fd0-4be0-9e5c-6ae806818f65";
      adxCmdExplorerBarBtnSendToCoreData.Image = 2;
      adxCmdExplorerBarBtnSendToCoreData.ImageList = imageListCoredata;
      adxCmdExplorerBarBtnSendToCoreData.ImageTransparentColor = System.Drawing.Color.Transparent;
      adxCmdExplorerBarBtnSendToCoreData.Style = ADXMsoButtonStyle.adxMsoButtonIconAndCaption;
      adxCmdExplorerBarBtnSendToCoreData.Temporary = true;
      adxCmdExplorerBarBtnSendToCoreData.UpdateCounter = 10;
      adxCmdExplorerBarBtnSendToCoreData.Click += ExplorerSendToCoreData;
      //
      // adxCommandBarButtonCoreSettings
      //
      adxCommandBarButtonCoreSettings.Caption = "Settings";
      adxCommandBarButtonCoreSettings.ControlTag = "9aab4ef5-879c-4d75-8f17-1664ccf70530";
      adxCommandBarButtonCoreSettings.Image = 3;
      adxCommandBarButtonCoreSettings.ImageList = imageListCoredata;
      adxCommandBarButtonCoreSettings.ImageTransparentColor = System.Drawing.Color.Transparent;
      adxCommandBarButtonCoreSettings.Style = ADXMsoButtonStyle.adxMsoButtonIconAndCaption;
      adxCommandBarButtonCoreSettings.Temporary = true;
      adxCommandBarButtonCoreSettings.UpdateCounter = 8;
      adxCommandBarButtonCoreSettings.Click += adxCommandBarButtonCoreSettings_Click;
      //
      // imageListCoredataLarge
      //
      imageListCoredataLarge.ColorDepth = System.Windows.Forms.ColorDepth.Depth24Bit;
      imageListCoredataLarge.ImageStream = (System.Windows.Forms.ImageListStreamer)resources.GetObject("imageListCoredataLarge.ImageStream");
      imageListCoredataLarge.TransparentColor = System.Drawing.Color.Transparent;
      imageListCoredataLarge.Images.SetKeyName(0, "Logo");
      imageListCoredataLarge.Images.SetKeyName(1, "Add");
      imageListCoredataLarge.Images.SetKeyName(2, "Send");
      imageListCoredataLarge.Images.SetKeyName(3, "Settings");
      //
      // imageListCoredataSmall
      //
      imageListCoredataSmall.ImageStream = (System.Windows.Forms.ImageListStreamer)resources.GetObject("imageListCoredataSmall.ImageStream");
      imageListCoredataSmall.TransparentColor = System.Drawing.Color.Transparent;
      imageListCoredataSmall.Images.SetKeyName(0, "Logo");
      imageListCoredataSmall.Images.SetKeyName(1, "Add");
      imageListCoredataSmall.Images.SetKeyName(2, "Send");
      imageListCoredataSmall.Images.SetKeyName(3, "Settings");
      //
      // AddinModule
      //
      this.AddinName = "CoreData Outlook Addin";
      this.FolderPages.Add(adxOlFolderPage1);
      this.HandleShortcuts = true;
      this.RegisterForAllUsers = true;
      this.SupportedApps = ADXOfficeHostApp.ohaOutlook;
      this.AddinInitialize += AddinModule_AddinInitialize;
      this.AddinStartupComplete += AddinModule_AddinStartupComplete;
      this.AddinBeginShutdown += AddinModule_AddinBeginShutdown;
    }

    #endregion

    /// <summary>
    /// Creates the container on demand, so Add-in Express always gets a non-null container even if
    /// it asks before InitializeComponent has run.
    /// </summary>
    public override System.ComponentModel.IContainer GetContainer()
    {
      if (components == null)
        components = new System.ComponentModel.Container();
      return components;
    }

    /// <summary>
    /// Runs when the assembly is registered for COM and hands registration of the add-in to Add-in
    /// Express.
    /// </summary>
    [ComRegisterFunction]
    public static void AddinRegister(Type t)
    {
      ADXAddinModule.ADXRegister(t);
    }

    /// <summary>
    /// Runs on COM unregistration and hands removal of the add-in registration to Add-in Express.
    /// </summary>
    [ComUnregisterFunction]
    public static void AddinUnregister(Type t)
    {
      ADXAddinModule.ADXUnregister(t);
    }
  }
}
