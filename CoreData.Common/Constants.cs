using System.IO;

namespace CoreData.Common
{
    public static class Constants
    {
        public static class CoreFS
        {
            /// <summary>
            /// OS Standard maximum path length for file
            /// The standard Windows API has a maximum path length of MAX_PATH, 
            /// which is defined as 260 characters.
            /// 248 char length as a standard limit.
            /// </summary>
            public const int MaxPathLimitOsStandard = 248;

            public static readonly char SystemPathSeparator = Path.DirectorySeparatorChar;
            public static readonly char VirtualPathSeparator = Path.AltDirectorySeparatorChar;
            public const string FolderType = "Folder";
            public const string FileType = "File";
            public const string WorkspaceType = "Workspace";
        }

        public static class Outlook
        {
            public const string AddinMessageTitle = "CoreData Outlook Addin";
            public const string FormRegionName = "CoreData.Region";
            public const string EmptySubject = "The subject is empty";
            public const uint MaxMessageCount = 20;

            public static class Processor
            {
                public static string FiledMailMileage = "InCoreData CoreDataFiled";
                public static string DorberioMessageClass = "IPM.Note.Dorberio.CoreData";
                public static string UsualMessageClass = "IPM.Note";
            }

            public static class MailProperties
            {
                public const string MessageId = "http://coredata.is/mailproperties/messageid";
                public const string DocumentId = "http://coredata.is/mailproperties/documentid";
                public const string ProjectId = "http://coredata.is/mailproperties/projectid";
                public const string ProjectName = "http://coredata.is/mailproperties/projectname";
            }
        }

        public static class CBFSHandler
        {
            public const string VolumeLabel = "CoreData";
            public const int VolumeId = 0x12345678;
        }

        public static class CDDS
        {
            public static class Pipe
            {
                public const string PipePrefix = "CDD_pipe_";
                public const int PipeKeepAliveTimeout = 1000; /* 1 second */
                public const string MessagePipeNameParameterName = "pipename";
                public const string MessageSessionIdParameterName = "sessionId";
            }

            public static class Request
            {
                public const string QueryStringUrl = "url";
                public const string QueryStringUser = "user";
                public const string QueryStringJson = "json";
            }

            public static class Server
            {
                public const int ErrorAlreadyExists = 183;
                public const string ClientProcessName = "PriviDor";
                public const string ProcessUrl = "/process";
            }
        }


        public static class ContentTypes
        {
            public const string ApplicationXFormUrlEncoded = "application/x-www-form-urlencoded";
            public const string ApplicationFileContent = "application/octet-stream";
            public const string ApplicationJson = "application/json";
        }

        public static class HttpHeaderKeys
        {
            public const string AuthorizationKey = "Authorization";
            public const string RemoteUserNameKey = "X-Remote-User-Name";
            public const string CoreDataApplication = "X-Coredata-Application";
            public const string CoreDataXBusinessTransactionId = "X-Business-Transaction-Id";
            public const string DocTypeHeaderKey = "X-doc-type";
            public const string DigestKey = "X-Coredata-fields-filedigest";
        }

        public static class Messages
        {
            public const string ConflictMessageFormat = "CoreData Desktop was unable to save \"{0}\", possibly because another user has saved a newer version of the file that you are trying to save. Please try to save to a different location";
            public const string GoneMessage = "Task could not be finished because parent folder has been removed or file is locked or file has been changed";
            public const string ExistingInstanceMessage = "There is already running CDD instance!";
            public const string OpenFolder = "Open Folder";
            public const string OpenFile = "Open File";
        }

        public static class Settings
        {
            public const string DefaultTitle = "Settings";
            public const int DefaultAuthTimeoutMs = 15000;
            public const string SentryFileAppender = nameof(SentryFileAppender);
            public const string SentryClientAppender = nameof(SentryClientAppender);
            public const string CoreDataSupport = "CoreData Support";
            public const string SmtpEntropy = "Smtp Entropy";
            public const string DesktopLogLocation = @"CoreData Solutions\CoreData Desktop";
            public const string SyncLogLocation = @"CoreData Solutions\CoreData Desktop Sync";
            public const string OutlookLogLocation = @"CoreData Solutions\Outlook Addin";
            public const string DesktopSendLogsOutput = @"CoreData Solutions\CoreData Desktop\SendLogs";
            public const string SyncSendLogsOutput = @"CoreData Solutions\CoreData Desktop Sync\SendLogs";
            public const string ExecTraceMarkerPropertyName = "exectracemarker";
        }
    }
}
