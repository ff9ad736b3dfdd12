/*
 * Shows server, sign-in and tuning values from IConfiguration and writes them back only after the
 * server accepts them. The builder sets Title, the Active flags and
 * SharedSettingsRestrictionProvider, and the callbacks are registered before LoadSettings runs,
 * because LoadSettings reads them while it copies configuration values into the controls, clamps
 * the numbers, hides rows and applies the restriction. Verify checks required fields, then calls
 * IBackendVerifier, shows the outcome in lblStatus and fires the success or failure callback. OK
 * and Connect both go through Verify, and Save runs only when the result is valid.
 */
#region Usings

using CoreData.Common.Authentication;
using CoreData.Common.Config;
using CoreData.Common.WebView;
using CoreData.Rest.Backend;
using log4net;
using System;
using System.Linq;
using System.Windows.Forms;

#endregion

namespace CoreData.Common.Settings
{
    /// <summary>
    /// The settings dialog of both programs; created through <see cref="Builder"/>. Values are read from and
    /// saved to <see cref="IConfiguration"/>; OK verifies the server first.
    /// </summary>
    public partial class CoredataSettings : Form
    {
        #region Fields

        /// <summary>
        /// One static logger is shared by every instance and records the status of each
        /// verification.
        /// </summary>
        private static readonly ILog Log = LogManager.GetLogger(typeof(CoredataSettings));

        private readonly IConfiguration _configuration;
        private readonly IBackendVerifier _backendVerifier;
        private readonly IWebViewOperations _webViewOperations;

        /// <summary>
        /// These stay null until OnNoAuth, OnSuccessAuth or OnDisconnect sets them, and they are
        /// invoked with ?., so a caller may leave any of them unset.
        /// </summary>
        private Action _onNoAuth;
        private Action _onSuccessAuth;
        private Action _onDisconnect;

        #endregion

        #region Ctor

        public CoredataSettings(IConfiguration configuration, IBackendVerifier backendVerifier, IWebViewOperations webViewOperations)
        {
            _configuration = configuration;
            _backendVerifier = backendVerifier;
            _webViewOperations = webViewOperations;

            InitializeComponent();
            // NotUsed is not in this list, which is why LoadSettings shows it as Basic.
            cbAuthenticationType.DataSource = new[] { AuthenticationType.Basic, AuthenticationType.Sso, AuthenticationType.Browser, AuthenticationType.Native };
            // Distinct drops enum members that share one numeric value, so each value appears once
            // in the list.
            cbSendLogsType.DataSource = Enum.GetValues(typeof(SendLogsType)).Cast<SendLogsType>().Distinct().ToArray();
        }

        public static CoredataSettingsBuilder Builder(IConfiguration configuration, IBackendVerifier backendVerifier, IWebViewOperations webViewOperations)
        {
            return new CoredataSettingsBuilder(configuration, backendVerifier, webViewOperations);
        }

        #endregion

        #region Properties - set by the builder

        public string Title { get => Text; set => Text = value; }

        /// <summary>
        /// This is invoked once for each LoadSettings call, and when it is null the restriction is
        /// None.
        /// </summary>
        public Func<SharedSettingsRestriction> SharedSettingsRestrictionProvider { get; set; }

        /// <summary>
        /// The Active flags are read only by ApplyActiveFields during LoadSettings, so a change
        /// made after loading has no effect until the next load.
        /// </summary>
        public bool ActiveVersionUrl { get; set; } = true;
        public bool ActiveExitButton { get; set; } = true;
        public bool ActiveBufferSize { get; set; } = true;
        public bool ActiveMaxBufferFileSize { get; set; } = true;
        public bool ActiveMaxRecoveryStoreSize { get; set; } = true;
        public bool ActiveMaxRecoveryFilesize { get; set; } = true;
        public bool ActiveVirtualNavApi { get; set; } = true;
        public bool ActiveNodeCacheTimeout { get; set; } = true;
        public bool ActiveIgnoredFileExtensions { get; set; } = true;
        public bool ActiveSaveCredentials { get; set; } = true;
        public bool ActiveUseSso { get; set; } = true;
        public bool ActiveSaveQueue { get; set; } = true;
        public bool ActiveAutoRun { get; set; } = true;
        public bool ActiveIcon { get; set; } = true;
        public bool ActiveSendLogsType { get; set; } = true;

        #endregion

        #region Properties - the values

        /// <summary>
        /// True once the saved values hold what a connection needs.
        /// </summary>
        public bool SettingsLoaded { get; private set; }

        /// <summary>
        /// Url and Username are trimmed but Password is not, so spaces inside a password are kept.
        /// </summary>
        public string Url => tbUrl.Text.Trim();
        public string Username => tbUsername.Text.Trim();
        public string Password => tbPassword.Text;
        public AuthenticationType AuthenticationType => (AuthenticationType)cbAuthenticationType.SelectedItem;
        /// <summary>
        /// The decimal is truncated to int; Maximum 2047 keeps the result in range.
        /// </summary>
        public int BufferSize => (int)nudBufferSize.Value;
        public int MaxBufferFileSize => (int)nudMaxBufferFileSize.Value;
        public decimal MaxRecoveryFilesize => nudMaxRecoveryFilesize.Value;
        public decimal MaxRecoveryStoreSize => nudMaxRecoveryStoreSize.Value;
        public string IgnoredFileExtensions => tbIgnoredFileExtensions.Text.Trim();
        public bool SaveQueue => chkSaveQueue.Checked;

        #endregion

        #region Methods - callbacks

        public void OnNoAuth(Action action) => _onNoAuth = action;
        public void OnSuccessAuth(Action action) => _onSuccessAuth = action;
        public void OnDisconnect(Action action) => _onDisconnect = action;

        #endregion

        #region Methods

        /// <summary>
        /// Fills the fields from the configuration. Returns whether the values are complete enough to connect.
        /// </summary>
        public bool LoadSettings()
        {
            tbUrl.Text = _configuration.Url;
            tbUsername.Text = _configuration.Username;
            tbPassword.Text = _configuration.Password;
            // A stored NotUsed is shown as Basic, so saving afterwards stores Basic.
            cbAuthenticationType.SelectedItem = _configuration.AuthenticationType == AuthenticationType.NotUsed ? AuthenticationType.Basic : _configuration.AuthenticationType;
            chkUseSso.Checked = _configuration.Sso;
            chkSaveCredentials.Checked = _configuration.SaveCredentials;
            chkAutoRun.Checked = _configuration.AutoRun;
            // Any nonzero value ticks the box, and Save writes back 1 or 0, so a stored 2 becomes
            // 1.
            chkIcon.Checked = _configuration.OutlookSetIcon != 0;
            cbSendLogsType.SelectedItem = _configuration.SendLogsType;
            tbVersionUrl.Text = _configuration.VersionUrl;
            // NumericUpDown.Value throws when it is set outside Minimum..Maximum, so values are
            // clamped first; a BufferSize of 5000 shows as 2047.
            nudBufferSize.Value = Clamp(nudBufferSize, _configuration.BufferSize);
            nudMaxBufferFileSize.Value = Clamp(nudMaxBufferFileSize, _configuration.MaxBufferFileSize);
            nudMaxRecoveryFilesize.Value = Clamp(nudMaxRecoveryFilesize, _configuration.MaxRecoveryFilesize);
            nudMaxRecoveryStoreSize.Value = Clamp(nudMaxRecoveryStoreSize, _configuration.MaxRecoveryStoreSize);
            // The TimeSpan is shown in seconds: 90 minutes becomes 5400, within the 86400 maximum.
            nudNodeCacheTimeout.Value = Clamp(nudNodeCacheTimeout, (decimal)_configuration.NodeCacheTimeout.TotalSeconds);
            nudVirtualNavApi.Value = Clamp(nudVirtualNavApi, _configuration.VirtualNavApiTimeout);
            tbIgnoredFileExtensions.Text = _configuration.IgnoredFileExtensions;
            chkSaveQueue.Checked = _configuration.SaveQueue;

            // Visibility, locking and the button label are applied after the values, and the label
            // comes from the live connection state rather than from configuration.
            ApplyActiveFields();
            ApplyRestriction();
            UpdateConnectButton();

            // MissingField reads the controls just filled, so this reflects the stored values. A
            // value clamped above has already changed, though it is not saved until Save.
            SettingsLoaded = MissingField() == null;
            return SettingsLoaded;
        }

        /// <summary>
        /// The value is pinned into the field's range: with Maximum 86400, 100000 gives 86400, and
        /// a negative value gives the default Minimum of 0.
        /// </summary>
        private static decimal Clamp(NumericUpDown field, decimal value) => Math.Max(field.Minimum, Math.Min(field.Maximum, value));

        private void ApplyActiveFields()
        {
            ShowRow(lblVersionUrl, tbVersionUrl, ActiveVersionUrl);
            ShowRow(lblBufferSize, nudBufferSize, ActiveBufferSize);
            ShowRow(lblMaxBufferFileSize, nudMaxBufferFileSize, ActiveMaxBufferFileSize);
            ShowRow(lblMaxRecoveryStoreSize, nudMaxRecoveryStoreSize, ActiveMaxRecoveryStoreSize);
            ShowRow(lblMaxRecoveryFilesize, nudMaxRecoveryFilesize, ActiveMaxRecoveryFilesize);
            ShowRow(lblVirtualNavApi, nudVirtualNavApi, ActiveVirtualNavApi);
            ShowRow(lblNodeCacheTimeout, nudNodeCacheTimeout, ActiveNodeCacheTimeout);
            ShowRow(lblIgnoredFileExtensions, tbIgnoredFileExtensions, ActiveIgnoredFileExtensions);
            ShowRow(lblSendLogsType, cbSendLogsType, ActiveSendLogsType);
            chkSaveCredentials.Visible = ActiveSaveCredentials;
            chkUseSso.Visible = ActiveUseSso;
            chkSaveQueue.Visible = ActiveSaveQueue;
            chkAutoRun.Visible = ActiveAutoRun;
            chkIcon.Visible = ActiveIcon;
            btnExit.Visible = ActiveExitButton;
        }

        /// <summary>
        /// Controls have fixed locations, so a hidden row leaves a gap instead of moving the rows
        /// below it up.
        /// </summary>
        private static void ShowRow(Control label, Control field, bool visible)
        {
            label.Visible = visible;
            field.Visible = visible;
        }

        /// <summary>
        /// Lock makes the shared fields read-only; Warn locks auto-run and the connect button only.
        /// </summary>
        private void ApplyRestriction()
        {
            var restriction = SharedSettingsRestrictionProvider?.Invoke() ?? SharedSettingsRestriction.None;
            var locked = restriction == SharedSettingsRestriction.Lock;
            // The fields stay readable under Lock, but the user cannot edit them.
            tbUrl.ReadOnly = tbUsername.ReadOnly = tbPassword.ReadOnly = locked;
            cbAuthenticationType.Enabled = chkUseSso.Enabled = !locked;
            // Warn and Lock both disable auto-run and Connect, and only None leaves them enabled.
            chkAutoRun.Enabled = btnConnect.Enabled = restriction == SharedSettingsRestriction.None;
        }

        private void UpdateConnectButton()
        {
            // The verifier is asked each time, so the label follows connects and sign-outs done
            // through it.
            btnConnect.Text = _backendVerifier.IsConnected() ? "Disconnect" : "Connect";
        }

        /// <summary>
        /// The name of the first required field left empty, or null.
        /// </summary>
        private string MissingField()
        {
            if (string.IsNullOrWhiteSpace(Url))
                return "Server URL";
            // Username and password are required only for Basic without the SSO box ticked; every
            // other type needs only the URL.
            if (AuthenticationType == AuthenticationType.Basic && !chkUseSso.Checked)
            {
                if (string.IsNullOrWhiteSpace(Username))
                    return "Username";
                // IsNullOrEmpty is used here because Password is not trimmed, so a password made
                // only of spaces counts as filled.
                if (string.IsNullOrEmpty(Password))
                    return "Password";
            }

            return null;
        }

        private BackendVerifyResult Verify()
        {
            // A missing field stops the check before the backend is contacted and returns null,
            // which callers treat the same as a failed attempt.
            var missing = MissingField();
            if (missing != null)
            {
                lblStatus.Text = $"{missing} is required.";
                return null;
            }

            lblStatus.Text = "Connecting...";
            var result = _backendVerifier.VerifySettings(Url, AuthenticationType, Username, Password, EAuthenticationAttemptSource.Gui);
            Log.Info($"Settings verified: {result?.Status}");
            if (result?.IsValid == true)
            {
                lblStatus.Text = "Connected.";
                _onSuccessAuth?.Invoke();
            }
            else
            {
                // A null result from the verifier is reported as too many attempts and still fires
                // the failure callback.
                lblStatus.Text = $"Could not connect to the server ({result?.Status.ToString() ?? "too many attempts"}).";
                _onNoAuth?.Invoke();
            }

            // The button is refreshed after either outcome, because the verifier may now report a
            // connection.
            UpdateConnectButton();
            return result;
        }

        /// <summary>
        /// Every field is written, hidden ones included; those still hold what LoadSettings put in
        /// them. Password is written whatever the Save credentials box says.
        /// </summary>
        private void Save()
        {
            _configuration.Url = Url;
            _configuration.Username = Username;
            _configuration.SaveCredentials = chkSaveCredentials.Checked;
            _configuration.Password = Password;
            _configuration.AuthenticationType = AuthenticationType;
            _configuration.Sso = chkUseSso.Checked;
            _configuration.AutoRun = chkAutoRun.Checked;
            _configuration.OutlookSetIcon = chkIcon.Checked ? 1 : 0;
            _configuration.SendLogsType = (SendLogsType)cbSendLogsType.SelectedItem;
            _configuration.VersionUrl = tbVersionUrl.Text.Trim();
            _configuration.BufferSize = BufferSize;
            _configuration.MaxBufferFileSize = MaxBufferFileSize;
            _configuration.MaxRecoveryFilesize = MaxRecoveryFilesize;
            _configuration.MaxRecoveryStoreSize = MaxRecoveryStoreSize;
            _configuration.NodeCacheTimeout = TimeSpan.FromSeconds((double)nudNodeCacheTimeout.Value);
            _configuration.VirtualNavApiTimeout = (int)nudVirtualNavApi.Value;
            _configuration.IgnoredFileExtensions = IgnoredFileExtensions;
            _configuration.SaveQueue = SaveQueue;
            // SettingsLoaded is set true here because both callers run Save only after a valid
            // verification.
            SettingsLoaded = true;
        }

        #endregion

        #region Event handlers

        private void btnOk_Click(object sender, EventArgs e)
        {
            // On a failed or stopped check the dialog stays open and lblStatus shows the reason.
            if (Verify()?.IsValid != true)
                return;

            Save();
            DialogResult = DialogResult.OK;
            Close();
        }

        private void btnCancel_Click(object sender, EventArgs e)
        {
            DialogResult = DialogResult.Cancel;
            Close();
        }

        private void btnConnect_Click(object sender, EventArgs e)
        {
            // Connect works as a toggle: when connected it signs out for the URL currently typed,
            // which may differ from the saved one.
            if (_backendVerifier.IsConnected())
            {
                _backendVerifier.SignOut(Url);
                _onDisconnect?.Invoke();
                UpdateConnectButton();
                lblStatus.Text = "Disconnected.";
                return;
            }

            // A successful Connect saves without closing the form, so a later Cancel does not undo
            // values already written.
            if (Verify()?.IsValid == true)
                Save();
        }

        private void btnExit_Click(object sender, EventArgs e)
        {
            // This ends the application's message loops, not just this dialog; the button is
            // hidden when ActiveExitButton is false.
            Application.Exit();
        }

        #endregion
    }
}
