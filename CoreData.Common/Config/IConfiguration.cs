using System;
using CoreData.Common.Authentication;
using CoreData.Common.Logging;

namespace CoreData.Common.Config
{
    /// <summary>
    /// The program's settings. Units: *Interval, *Timeout and TaskRetryDelay in milliseconds unless
    /// noted; UpdateCheckInterval in minutes; VersionCacheLifeTime, VirtualNav* in seconds; sizes in MB.
    /// </summary>
    public interface IConfiguration
    {
        // connection and sign-in
        string Url { get; set; }
        string Username { get; set; }
        string Password { get; set; }
        bool SaveCredentials { get; set; }
        bool Sso { get; set; }
        string SsoUsername { get; set; }
        AuthenticationType AuthenticationType { get; set; }
        int MaxAuthFailures { get; }
        /// <summary>
        /// Address probed to tell "no internet" from "server down"; it must answer 2xx.
        /// </summary>
        string ConnectivityCheckUrl { get; }
        int CookieWaitTimeout { get; set; }

        // program
        bool AutoRun { get; set; }
        bool AutoUpdate { get; }
        int UpdateCheckInterval { get; }
        string VersionUrl { get; set; }
        string LastLoginVersion { get; set; }
        int MaxRetryServiceStartAttempts { get; }
        int ServiceStartAttemptInterval { get; }
        int ConnectionHealthCheckInterval { get; }
        int MaxRetryConnectionAttempts { get; }
        int MemoryManagerInterval { get; }
        int ListenerPort { get; }
        bool IsTerminalServiceEnvironment { get; }
        int OutlookSetIcon { get; set; }

        // logs
        bool SentryEnabled { get; }
        string SentryDsn { get; }
        string SentryExternalDsnEndpoint { get; }
        string SendLogEmailTo { get; }
        SendLogsType SendLogsType { get; set; }
        /// <summary>
        /// Null when no SMTP server is configured.
        /// </summary>
        SmtpClientConfig Smtp { get; }

        // virtual drive
        int CallbackEventTimeout { get; }
        int DelayedOperationInterval { get; }
        int OperationTimeout { get; }
        int TaskRetryDelay { get; }
        TimeSpan NodeCacheTimeout { get; set; }
        int MaxConcurrentTasks { get; }
        int MaxUploadRetries { get; }
        string TaskQueueFilename { get; }
        bool SaveQueue { get; set; }
        int VersionCacheLifeTime { get; }
        int VirtualNavApiTimeout { get; set; }
        int VirtualNavAwaitQuestionInterval { get; }
        bool ForceIndirectUpload { get; }
        int BufferSize { get; set; }
        int MaxBufferFileSize { get; set; }
        decimal MaxRecoveryFilesize { get; set; }
        decimal MaxRecoveryStoreSize { get; set; }
        int RecoveryStorageCapacityThreshold { get; }
        string IgnoredFileExtensions { get; set; }

        /// <summary>
        /// Copies the user's settings from the former company key once.
        /// </summary>
        void MigrateRegistry();
    }
}
