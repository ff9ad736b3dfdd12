#region Usings

using CoreData.Common.Config;
using CoreData.Common.WebView;
using CoreData.Rest.Backend;
using System;

#endregion

namespace CoreData.Common.Settings
{
    /// <summary>
    /// Fluent builder for the settings dialog; every call mutates one shared CoredataSettings
    /// instance and returns this, so calls can be chained in any order and the last call for a
    /// given field wins.
    /// </summary>
    public class CoredataSettingsBuilder
    {
        #region Fields

        /// <summary>
        /// Created once in the constructor and never replaced, so every builder method and Build
        /// work on this same object.
        /// </summary>
        private readonly CoredataSettings _coredataSettings;

        #endregion

        #region Ctor

        /// <summary>
        /// Protected internal, so only this assembly or a subclass can create a builder; the three
        /// dependencies are handed straight to the settings object.
        /// </summary>
        protected internal CoredataSettingsBuilder(IConfiguration configuration, IBackendVerifier backendVerifier, IWebViewOperations webViewOperations)
        {
            _coredataSettings = new CoredataSettings(configuration, backendVerifier, webViewOperations);
        }

        #endregion

        #region Methods - Configuration

        /// <summary>
        ///     Sets the settings dialog title
        /// </summary>
        /// <param name="title">The settings dialog title</param>
        public CoredataSettingsBuilder Title(string title)
        {
            _coredataSettings.Title = title;

            return this;
        }

        /// <summary>
        ///     Let's to configure shared settings read-only mode
        /// </summary>
        public CoredataSettingsBuilder RestrictSharedSettings(Func<SharedSettingsRestriction> provider)
        {
            // Stored as a delegate rather than a value, so the restriction is read whenever the
            // settings call it, not fixed at build time.
            _coredataSettings.SharedSettingsRestrictionProvider = provider;

            return this;
        }
        #endregion

        #region Methods - Show Control

        /// <summary>
        ///     Disables the field [Updates at].
        /// </summary>
        public CoredataSettingsBuilder TurnOffVersionUrl()
        {
            // False hides the field from the dialog; the TurnOn/TurnOff pairs below follow the
            // same rule for their own flags.
            _coredataSettings.ActiveVersionUrl = false;

            return this;
        }


        /// <summary>
        ///     Enables the field [Updates at].
        /// </summary>
        public CoredataSettingsBuilder TurnOnVersionUrl()
        {
            _coredataSettings.ActiveVersionUrl = true;

            return this;
        }

        /// <summary>
        ///     Disables the exit button.
        /// </summary>
        public CoredataSettingsBuilder TurnOffExitButton()
        {
            _coredataSettings.ActiveExitButton = false;

            return this;
        }

        /// <summary>
        ///     Enables the exit button.
        /// </summary>
        public CoredataSettingsBuilder TurnOnExitButton()
        {
            _coredataSettings.ActiveExitButton = true;

            return this;
        }

        /// <summary>
        ///     Disables the field BufferSize.
        /// </summary>
        public CoredataSettingsBuilder TurnOffBufferSize()
        {
            _coredataSettings.ActiveBufferSize = false;

            return this;
        }

        /// <summary>
        ///     Enables the field BufferSize.
        /// </summary>
        public CoredataSettingsBuilder TurnOnBufferSize()
        {
            _coredataSettings.ActiveBufferSize = true;

            return this;
        }

        /// <summary>
        ///     Disables the field MaxBufferFileSize.
        /// </summary>
        public CoredataSettingsBuilder TurnOffMaxBufferFileSize()
        {
            _coredataSettings.ActiveMaxBufferFileSize = false;

            return this;
        }

        /// <summary>
        ///     Enables the field MaxBufferFileSize.
        /// </summary>
        public CoredataSettingsBuilder TurnOnMaxBufferFileSize()
        {
            _coredataSettings.ActiveMaxBufferFileSize = true;

            return this;
        }

        /// <summary>
        ///     Disables the field MaxRecoveryStoreSize.
        /// </summary>
        public CoredataSettingsBuilder TurnOffMaxRecoveryStoreSize()
        {
            _coredataSettings.ActiveMaxRecoveryStoreSize = false;

            return this;
        }

        /// <summary>
        ///     Enables the field MaxRecoveryStoreSize.
        /// </summary>
        public CoredataSettingsBuilder TurnOnMaxRecoveryStoreSize()
        {
            _coredataSettings.ActiveMaxRecoveryStoreSize = true;

            return this;
        }

        /// <summary>
        ///     Disables the field MaxRecoveryFilesize.
        /// </summary>
        public CoredataSettingsBuilder TurnOffMaxRecoveryFilesize()
        {
            _coredataSettings.ActiveMaxRecoveryFilesize = false;

            return this;
        }

        /// <summary>
        ///     Enables the field MaxRecoveryFilesize.
        /// </summary>
        public CoredataSettingsBuilder TurnOnMaxRecoveryFilesize()
        {
            _coredataSettings.ActiveMaxRecoveryFilesize = true;

            return this;
        }

        /// <summary>
        ///     Disables the field VirtualNavApi.
        /// </summary>
        public CoredataSettingsBuilder TurnOffVirtualNavApi()
        {
            _coredataSettings.ActiveVirtualNavApi = false;

            return this;
        }

        /// <summary>
        ///     Enables the field VirtualNavApi.
        /// </summary>
        public CoredataSettingsBuilder TurnOnVirtualNavApi()
        {
            _coredataSettings.ActiveVirtualNavApi = true;

            return this;
        }

        /// <summary>
        ///     Disables the field NodeCacheTimeout.
        /// </summary>
        public CoredataSettingsBuilder TurnOffNodeCacheTimeout()
        {
            _coredataSettings.ActiveNodeCacheTimeout = false;

            return this;
        }

        /// <summary>
        ///     Enables the field NodeCacheTimeout.
        /// </summary>
        public CoredataSettingsBuilder TurnOnNodeCacheTimeout()
        {
            _coredataSettings.ActiveNodeCacheTimeout = true;

            return this;
        }

        /// <summary>
        ///     Disables the field IgnoredFileExtensions.
        /// </summary>
        public CoredataSettingsBuilder TurnOffIgnoredFileExtensions()
        {
            _coredataSettings.ActiveIgnoredFileExtensions = false;

            return this;
        }

        /// <summary>
        ///     Enables the field IgnoredFileExtensions.
        /// </summary>
        public CoredataSettingsBuilder TurnOnIgnoredFileExtensions()
        {
            _coredataSettings.ActiveIgnoredFileExtensions = true;

            return this;
        }

        /// <summary>
        ///     Disables the field SaveCredentials.
        /// </summary>
        public CoredataSettingsBuilder TurnOffSaveCredentials()
        {
            _coredataSettings.ActiveSaveCredentials = false;

            return this;
        }

        /// <summary>
        ///     Enables the field SaveCredentials.
        /// </summary>
        public CoredataSettingsBuilder TurnOnSaveCredentials()
        {
            _coredataSettings.ActiveSaveCredentials = true;

            return this;
        }

        /// <summary>
        ///     Disables the field UseSSO.
        /// </summary>
        public CoredataSettingsBuilder TurnOffUseSSO()
        {
            _coredataSettings.ActiveUseSso = false;

            return this;
        }

        /// <summary>
        ///     Enables the field UseSSO.
        /// </summary>
        public CoredataSettingsBuilder TurnOnUseSSO()
        {
            _coredataSettings.ActiveUseSso = true;

            return this;
        }

        /// <summary>
        ///     Disables the save queue.
        /// </summary>
        public CoredataSettingsBuilder TurnOffSaveQueue()
        {
            _coredataSettings.ActiveSaveQueue = false;

            return this;
        }

        /// <summary>
        ///     Enables the save queue.
        /// </summary>
        public CoredataSettingsBuilder TurnOnSaveQueue()
        {
            _coredataSettings.ActiveSaveQueue = true;

            return this;
        }

        /// <summary>
        ///     Disables the AutoRun field.
        /// </summary>
        public CoredataSettingsBuilder TurnOffAutoRun()
        {
            _coredataSettings.ActiveAutoRun = false;

            return this;
        }

        /// <summary>
        ///     Enables the AutoRun field.
        /// </summary>
        public CoredataSettingsBuilder TurnOnAutoRun()
        {
            _coredataSettings.ActiveAutoRun = true;

            return this;
        }

        /// <summary>
        ///     Disables the Icon field.
        /// </summary>
        public CoredataSettingsBuilder TurnOffIcon()
        {
            _coredataSettings.ActiveIcon = false;

            return this;
        }

        /// <summary>
        ///     Enables the Icon field.
        /// </summary>
        public CoredataSettingsBuilder TurnOnIcon()
        {
            _coredataSettings.ActiveIcon = true;

            return this;
        }

        /// <summary>
        ///     Disables the SendLogsToCompany field.
        /// </summary>
        public CoredataSettingsBuilder TurnOffSendLogsToCompany()
        {
            // The method names say SendLogsToCompany, but the flag they set is ActiveSendLogsType.
            _coredataSettings.ActiveSendLogsType = false;

            return this;
        }

        /// <summary>
        ///     Enables the SendLogsToCompany field.
        /// </summary>
        public CoredataSettingsBuilder TurnOnSendLogsToCompany()
        {
            _coredataSettings.ActiveSendLogsType = true;

            return this;
        }

        /// <summary>
        ///     Disables all advanced fields.
        /// </summary>
        public CoredataSettingsBuilder TurnOffAllAdvanced()
        {
            // Exactly these eight flags count as advanced; Exit button, VersionUrl,
            // SaveCredentials, UseSSO, AutoRun, Icon and SendLogs are left as they are.
            TurnOffBufferSize();
            TurnOffMaxBufferFileSize();
            TurnOffMaxRecoveryStoreSize();
            TurnOffMaxRecoveryFilesize();
            TurnOffNodeCacheTimeout();
            TurnOffVirtualNavApi();
            TurnOffIgnoredFileExtensions();
            TurnOffSaveQueue();

            return this;
        }

        /// <summary>
        ///     Enables all advanced fields.
        /// </summary>
        public CoredataSettingsBuilder TurnOnAllAdvanced()
        {
            // Must cover the same eight flags as TurnOffAllAdvanced so the two stay symmetric.
            TurnOnBufferSize();
            TurnOnMaxBufferFileSize();
            TurnOnMaxRecoveryStoreSize();
            TurnOnMaxRecoveryFilesize();
            TurnOnNodeCacheTimeout();
            TurnOnVirtualNavApi();
            TurnOnIgnoredFileExtensions();
            TurnOnSaveQueue();

            return this;
        }
        #endregion

        #region Methods - Build

        /// <summary>
        ///     Builds this instance of coredata settings.
        /// </summary>
        /// <returns>
        ///     The settings dialog
        /// </returns>
        public CoredataSettings Build()
        {
            // Returns the builder's own instance, not a copy: calling Build twice yields the same
            // object, and builder calls made after Build still change it.
            return _coredataSettings;
        }

        #endregion
    }
}
