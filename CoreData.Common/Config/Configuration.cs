/*
 * Every property maps to the settings store through Get and Set, which take their key from the
 * calling member's name via CallerMemberName, so the key is always the property name and renaming
 * a property moves its stored value to a new key. Getters pass their default to
 * IConfigurationReader.Read, and setters pass the new value to Write. AutoRun bypasses the reader
 * and goes to IRegistryHelper, and Smtp reads fixed key names. Password is the only setting held
 * in memory after its first access.
 */
using System;
using System.IO;
using CoreData.Common.Authentication;
using CoreData.Common.Encryption;
using CoreData.Common.Extensions;
using CoreData.Common.Logging;
using CoreData.Common.Registry;
using log4net;

namespace CoreData.Common.Config
{
    /// <summary>
    /// Each setting is read on every access under its property name (user's registry value, then
    /// appSettings, then the default here); setters store the user's value at once. The password is
    /// kept encrypted and only while SaveCredentials is on.
    /// </summary>
    public class Configuration : IConfiguration
    {
        private static readonly ILog Log = LogExtensions.GetCurrentClassLogger();

        private readonly IConfigurationReader _reader;
        private readonly IRegistryHelper _registryHelper;
        /// <summary>
        /// Decrypted password cache; null until the first get or set, after which the getter no
        /// longer reads the store.
        /// </summary>
        private string _password;

        public Configuration(IConfigurationReader reader, IRegistryHelper registryHelper)
        {
            _reader = reader;
            _registryHelper = registryHelper;
        }

        public string Url { get => Get(string.Empty); set => Set(value); }
        public string Username { get => Get(string.Empty); set => Set(value); }
        public bool SaveCredentials { get => Get(true); set => Set(value); }
        public bool Sso { get => Get(false); set => Set(value); }
        public string SsoUsername { get => Get(string.Empty); set => Set(value); }
        public AuthenticationType AuthenticationType { get => Get(AuthenticationType.Basic); set => Set(value); }
        public int MaxAuthFailures => Get(3);
        public string ConnectivityCheckUrl => Get("http://www.gstatic.com/generate_204");
        public int CookieWaitTimeout { get => Get(5000); set => Set(value); }

        public string Password
        {
            // On first read the stored text is decrypted inside Log.Swallow; a null result is
            // cached as the empty string, so later reads never retry decryption.
            get => _password ?? (_password = Log.Swallow(() => Decrypt(Get(string.Empty))) ?? string.Empty);
            set
            {
                _password = value ?? string.Empty;
                // Null is written when SaveCredentials is off or the password is empty, and the
                // reader's Write deletes the value for null. SaveCredentials is checked only here,
                // so switching it later does not rewrite or remove an already stored password.
                Set(SaveCredentials && _password.Length > 0 ? Convert.ToBase64String(EncryptionHelper.EncryptAES(_password)) : null);
            }
        }

        public bool AutoRun
        {
            // Read from the current user's autorun entry, not from the settings store, so an
            // appSettings value named AutoRun has no effect.
            get => Log.Swallow(() => _registryHelper.GetAutorunCDD(AutorunType.CurrentUser));
            set => Log.Swallow(() => _registryHelper.SetAutorunCDD(value));
        }

        public bool AutoUpdate => Get(true);
        public int UpdateCheckInterval => Get(60);
        public string VersionUrl { get => Get(string.Empty); set => Set(value); }
        public string LastLoginVersion { get => Get(string.Empty); set => Set(value); }
        public int MaxRetryServiceStartAttempts => Get(3);
        public int ServiceStartAttemptInterval => Get(5000);
        public int ConnectionHealthCheckInterval => Get(30000);
        public int MaxRetryConnectionAttempts => Get(3);
        public int MemoryManagerInterval => Get(60000);
        public int ListenerPort => Get(45870);
        /// <summary>
        /// The default is this session's terminal-server flag; a stored value overrides it.
        /// </summary>
        public bool IsTerminalServiceEnvironment => Get(System.Windows.Forms.SystemInformation.TerminalServerSession);
        public int OutlookSetIcon { get => Get(1); set => Set(value); }

        public bool SentryEnabled => Get(false);
        public string SentryDsn => Get(string.Empty);
        public string SentryExternalDsnEndpoint => Get(string.Empty);
        public string SendLogEmailTo => Get(string.Empty);
        public SendLogsType SendLogsType { get => Get(SendLogsType.ViaDefaultMailClient); set => Set(value); }

        public SmtpClientConfig Smtp
        {
            get
            {
                // Without an address there is no SMTP config at all, and the other Smtp* keys are
                // not read.
                var address = _reader.Read("SmtpAddress", string.Empty);
                if (string.IsNullOrEmpty(address))
                {
                    return null;
                }
                // A port of 0 or below becomes null; for example, a missing SmtpPort reads as 0
                // and gives Port = null.
                var port = _reader.Read("SmtpPort", 0);
                return new SmtpClientConfig
                {
                    Address = address,
                    Port = port > 0 ? port : (int?)null,
                    EnableSsl = _reader.Read("SmtpEnableSsl", false),
                    User = _reader.Read("SmtpUser", string.Empty),
                    Password = _reader.Read("SmtpPassword", string.Empty)
                };
            }
        }

        public int CallbackEventTimeout => Get(60000);
        public int DelayedOperationInterval => Get(3000);
        public int OperationTimeout => Get(30000);
        public int TaskRetryDelay => Get(5000);
        /// <summary>
        /// Written by the reader in the invariant "c" format, for example 30 seconds as "00:00:30",
        /// and parsed back with TimeSpan.Parse.
        /// </summary>
        public TimeSpan NodeCacheTimeout { get => Get(TimeSpan.FromSeconds(30)); set => Set(value); }
        public int MaxConcurrentTasks => Get(4);
        public int MaxUploadRetries => Get(3);
        public string TaskQueueFilename => Get(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "CoreData Solutions", "CoreData Desktop", "TaskQueue.dat"));
        public bool SaveQueue { get => Get(true); set => Set(value); }
        public int VersionCacheLifeTime => Get(60);
        public int VirtualNavApiTimeout { get => Get(60); set => Set(value); }
        public int VirtualNavAwaitQuestionInterval => Get(0);
        public bool ForceIndirectUpload => Get(false);
        public int BufferSize { get => Get(64); set => Set(value); }
        public int MaxBufferFileSize { get => Get(16); set => Set(value); }
        public decimal MaxRecoveryFilesize { get => Get(100m); set => Set(value); }
        public decimal MaxRecoveryStoreSize { get => Get(1024m); set => Set(value); }
        public int RecoveryStorageCapacityThreshold => Get(500);
        public string IgnoredFileExtensions { get => Get(".tmp"); set => Set(value); }

        public void MigrateRegistry() => _registryHelper.Migrate();

        /// <summary>
        /// An empty stored string for a non-string T returns defaultValue, as does a value that
        /// fails conversion.
        /// </summary>
        private T Get<T>(T defaultValue, [System.Runtime.CompilerServices.CallerMemberName] string key = null) => _reader.Read(key, defaultValue);

        private void Set(object value, [System.Runtime.CompilerServices.CallerMemberName] string key = null) => _reader.Write(key, value);

        /// <summary>
        /// Empty stays empty; otherwise the text is Base64-decoded and then AES-decrypted. Invalid
        /// Base64 throws FormatException into the caller's Log.Swallow.
        /// </summary>
        private static string Decrypt(string stored) => stored.Length == 0 ? string.Empty : EncryptionHelper.DecryptAES(Convert.FromBase64String(stored));
    }
}
