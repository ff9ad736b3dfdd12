/*
 * A log4net appender that turns logging events into Sentry events and sends them through a shared
 * RavenClient. Setup stores the configuration, resolves the DSN from configuration or from the
 * backend, and builds the logger name and environment data. Append builds an event from the
 * exception or the rendered message. CaptureEvent adds the level, tags and environment extra.
 * BeforeSendViaRavenClient then hashes paths, the host URL and the remote user name out of the
 * packet before it is sent. While no DSN is set, every event is dropped.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using CoreData.Common.Extensions;
using CoreData.Common.SystemInformation;
using log4net;
using log4net.Appender;
using log4net.Core;
using SharpRaven;
using SharpRaven.Data;

namespace CoreData.Common.Logging.Sentry
{
    public class SentryAppender : AppenderSkeleton
    {
        public static readonly SentryAppender Default = new SentryAppender();
        private static readonly ILog Log = LogExtensions.GetCurrentClassLogger();
        /// <summary>
        /// Static and replaced on every UpdateSentryDsn call; the lambda reads Dsn and Logger only
        /// when Value is first used after that call.
        /// </summary>
        private static Lazy<RavenClient> _ravenClient;

        //sentry client library setup
        public string Dsn { get; set; }
        public string Logger { get; set; }

        private EnvironmentExtra _environment;
        /// <summary>
        /// Tags added through AddTag; each is rendered by its own layout for every event.
        /// </summary>
        private readonly IList<SentryTag> _tagLayouts = new List<SentryTag>();
        private Config.IConfiguration _configuration;
        /// <summary>
        /// User name that MaskSensitiveData replaces in messages; set by UpdateSentryDsn.
        /// </summary>
        private string _remoteUserName;

        /// <summary>
        /// Private, so Default is the only instance.
        /// </summary>
        private SentryAppender()
        {
        }

        public void Setup(ISystemInformation systemInformation, IMainAssemblyInfo mainAssemblyInfo, Config.IConfiguration configuration)
        {
            _configuration = configuration;

            Name = Constants.Settings.SentryClientAppender;
            // Runs before Logger is assigned below; the client still gets the right Logger because
            // the Lazy reads it only on the first capture.
            UpdateSentryDsn(configuration, _configuration.Username);

            Logger = systemInformation.GetAssemblyTitle(mainAssemblyInfo.Assembly) + " " + systemInformation.GetAppVersion(mainAssemblyInfo.Assembly);
            _environment = new EnvironmentExtra(systemInformation, mainAssemblyInfo);
        }

        /// <summary>
        /// A non-empty DSN in configuration wins; otherwise the DSN is fetched with a blocking HTTP
        /// GET from the backend base URI plus the external endpoint. If the download fails, the
        /// failure is logged at debug level and Dsn keeps its previous value, which stays empty on
        /// a first setup and makes Append drop events.
        /// </summary>
        public void UpdateSentryDsn(Config.IConfiguration configuration, string remoteUserName)
        {
            _remoteUserName = remoteUserName;

            if (!string.IsNullOrEmpty(configuration.SentryDsn))
            {
                Dsn = configuration.SentryDsn;
                Log.Trace($"Use Sentry Dsn from config, remote user is {_remoteUserName}");
            }
            else
            {
                var exSentryPath = $"{UrlHelper.BaseURI(configuration.Url)}{configuration.SentryExternalDsnEndpoint}";
                using (var client = new WebClient())
                {
                    try
                    {
                        // Trim strips surrounding whitespace, such as a trailing newline in the
                        // response body.
                        Dsn = client.DownloadString(exSentryPath).Trim();
                        Log.Trace($"Get Sentry Dsn from backend: {exSentryPath}, remote user is {_remoteUserName}");
                    }
                    catch (Exception ex)
                    {
                        Log.Debug($"Failed to retrieve Sentry Dsn from backend: {exSentryPath}, remote user is {_remoteUserName}", ex);
                    }
                }
            }

            _ravenClient = new Lazy<RavenClient>(() => new RavenClient(Dsn)
            {
                Logger = Logger,
                BeforeSend = BeforeSendViaRavenClient
            });
        }

        /// <summary>
        /// Runs on each packet just before RavenClient sends it. It masks the message and rebuilds
        /// MessageObject from the masked text, so both carry the masked form. It then masks each
        /// exception's Value.
        /// </summary>
        private Requester BeforeSendViaRavenClient(Requester requester)
        {
            requester.Packet.Message = MaskSensitiveData(requester.Packet.Message);
            requester.Packet.MessageObject = new SentryMessage(requester.Packet.Message);
            if (requester.Packet.Exceptions != null)
            {
                foreach (var exception in requester.Packet.Exceptions)
                {
                    exception.Value = MaskSensitiveData(exception.Value);
                }
            }

            return requester;
        }

        public void AddTag(SentryTag tag)
        {
            _tagLayouts.Add(tag);
        }

        protected override void Append(LoggingEvent loggingEvent)
        {
            // Any failure while building or queuing the event is swallowed here, so logging never
            // throws back into the caller.
            try
            {
                if (string.IsNullOrEmpty(Dsn))
                {
                    return;
                }

                var errorLevel = Translate(loggingEvent.Level);
                // A null rendering of a tag's layout becomes an empty string.
                Func<SentryTag, string> formatFunc = (tag) => (tag.Layout.Format(loggingEvent) ?? string.Empty).ToString();
                // An exception passed as the message object counts as the event's exception when
                // none was attached.
                var exception = loggingEvent.ExceptionObject ?? loggingEvent.MessageObject as Exception;


                SentryEvent sentryEvent = null;
                if (exception != null)
                {
                    sentryEvent = new SentryEvent(exception);
                }
                else
                {
                    var renderedMessage = loggingEvent.RenderedMessage;
                    // With neither an exception nor text, sentryEvent stays null and CaptureEvent
                    // does nothing.
                    if (!string.IsNullOrEmpty(renderedMessage))
                    {
                        sentryEvent = new SentryEvent(new SentryMessage(renderedMessage));
                    }
                }

                CaptureEvent(sentryEvent, errorLevel, formatFunc);
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// The regex takes an optional drive letter, then a slash or backslash, then text up to the
        /// first '.', ';', ',' or line end, then any non-space run. For example, C:\Logs\app.log
        /// matches whole and becomes (%Path:&lt;32 hex chars&gt;%). The configured URL and the
        /// remote user name are then replaced the same way. Equal inputs give equal hashes, so
        /// repeated values can still be matched across events.
        /// </summary>
        private string MaskSensitiveData(string message)
        {
            message = Regex.Replace(message, @"((?:\w:)?[/\\].*?(?:[\.;,]|$)\S*)",
                p => $"(%Path:{Md5Hash(p.Groups[0].Value)}%)", RegexOptions.IgnoreCase | RegexOptions.Compiled | RegexOptions.Multiline);

            message = message.Replace(_configuration.Url, $"(%Host:{Md5Hash(_configuration.Url)}%)");
            if (!string.IsNullOrEmpty(_remoteUserName))
            {
                message = message.Replace(_remoteUserName, $"(%User:{Md5Hash(_remoteUserName)}%)");
            }

            return message;
        }

        /// <summary>
        /// Returns the MD5 of the UTF-8 bytes as 32 uppercase hex characters, with the dashes from
        /// BitConverter removed.
        /// </summary>
        public static string Md5Hash(string input)
        {
            using (var md5 = new MD5CryptoServiceProvider())
            {
                var result = md5.ComputeHash(Encoding.UTF8.GetBytes(input));
                return BitConverter.ToString(result).Replace("-", string.Empty);
            }
        }

        /// <summary>
        /// Nests the environment details under a single CoreData property of the event's extra
        /// data.
        /// </summary>
        private object PrepareEnvironmentExtra()
        {
            return new
            {
                CoreData = _environment
            };
        }

        /// <summary>
        /// The capture is started without being awaited, so Append returns at once and the task's
        /// outcome is not observed.
        /// </summary>
        private void CaptureEvent(SentryEvent sentryEvent, ErrorLevel errorLevel, Func<SentryTag, string> formatFunc)
        {
            if (sentryEvent != null)
            {
                sentryEvent.Level = errorLevel;
                foreach (var tag in _tagLayouts)
                {
                    sentryEvent.Tags.Add(tag.Name, formatFunc(tag));
                }

                sentryEvent.Extra = PrepareEnvironmentExtra();
                _ravenClient.Value.CaptureAsync(sentryEvent).ConfigureAwait(false);
            }
        }

        /// <summary>
        /// WARN maps to Warning and NOTICE to Info. Any other name that parses case-insensitively
        /// as an ErrorLevel, such as ERROR or DEBUG, maps to that level. A name that does not parse
        /// falls back to Error.
        /// </summary>
        internal static ErrorLevel Translate(Level level)
        {
            switch (level.DisplayName)
            {
                case @"WARN":
                    return ErrorLevel.Warning;
                case @"NOTICE":
                    return ErrorLevel.Info;
                default:
                    if (Enum.TryParse(level.DisplayName, true, out ErrorLevel sentryLevel))
                    {
                        return sentryLevel;
                    }

                    break;
            }

            return ErrorLevel.Error;
        }

        /// <summary>
        /// Each event goes through the single-event Append, which catches its own failures, so one
        /// bad event does not stop the rest.
        /// </summary>
        protected override void Append(LoggingEvent[] loggingEvents)
        {
            foreach (var loggingEvent in loggingEvents)
            {
                Append(loggingEvent);
            }
        }
    }
}
