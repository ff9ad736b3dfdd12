/*
 * Tests log bundling and error reporting. FolderLogSender points a LogSenderBase at a temp folder,
 * so PrepareLogInfo can be checked on known files. The Sentry test sends an exception to a
 * loopback server and looks for both exception messages in the body it received.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Linq;
using CoreData.Common;
using CoreData.Common.Config;
using CoreData.Common.Logging;
using CoreData.Common.Logging.Sentry;
using CoreData.Common.SystemInformation;
using log4net;
using log4net.Core;
using Xunit;

namespace CoreData.Tests.Common
{
    public class LogBundleTests
    {
        /// <summary>
        /// Sends nothing itself: SendToCompany always returns false, so only PrepareLogInfo is
        /// exercised.
        /// </summary>
        private sealed class FolderLogSender : LogSenderBase
        {
            public FolderLogSender(IConfiguration configuration, ISystemInformation systemInformation, IMarshal marshal, string folder)
                : base(configuration, systemInformation, marshal) { LogLocation = folder; }

            public override string LogLocation { get; }
            public override bool SendToCompany(object sender, SendLogInfo info) => false;
        }

        [Fact]
        public void PrepareLogInfoZipsTheChosenFilesNewestFirstInArchivesOfAtMostTenMiB()
        {
            var folder = Path.Combine(Path.GetTempPath(), "CoreDataTestLogs" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(folder);
            // 11 MiB from a seeded Random barely compresses, so the archive holding it cannot come
            // in under the 10 MiB limit together with another file.
            var big = new byte[11 * 1024 * 1024];
            new Random(7).NextBytes(big);
            File.WriteAllBytes(Path.Combine(folder, "big.log"), big);
            File.WriteAllText(Path.Combine(folder, "small.log"), "line one");
            File.WriteAllText(Path.Combine(folder, "other.txt"), "not chosen");
            // small.log is an hour older than big.log, so newest-first puts big.log in _01.zip and
            // small.log in _02.zip.
            File.SetLastWriteTime(Path.Combine(folder, "small.log"), DateTime.Now.AddHours(-1));
            SendLogInfo info = null;
            try
            {
                var container = TestHost.Start(new MemoryValues { ["Url"] = "http://127.0.0.1:9", ["Username"] = "ann" });
                var configuration = container.Get<IConfiguration>();
                var sender = new FolderLogSender(configuration, container.Get<ISystemInformation>(), container.Get<IMarshal>(), folder);

                // "BIG.log" still selects big.log, so names are matched regardless of case;
                // other.txt is not named and must not appear.
                info = sender.PrepareLogInfo(new[] { "BIG.log", "small.log" }, "Drive went away");

                Assert.Contains("Drive went away", info.Body);
                Assert.Equal(new[] { "_01.zip", "_02.zip" }, info.Attachments.Select(a => a.Substring(a.Length - 7)));
                var entries = info.Attachments.Select(a =>
                {
                    using (var zip = ZipFile.OpenRead(a))
                    {
                        var entry = zip.Entries.Single();
                        // Short entries are compared by content and large ones by length, so the
                        // 11 MiB entry is never read into a string.
                        using (var reader = new StreamReader(entry.Open())) return entry.Name + ":" + (entry.Length < 100 ? reader.ReadToEnd() : entry.Length.ToString());
                    }
                });
                Assert.Equal(new[] { "big.log:" + big.Length, "small.log:line one" }, entries);
            }
            finally
            {
                Directory.Delete(folder, true);
                // The archives go to their own folder, which is removed only if any were made.
                if (info?.Attachments.Count > 0) Directory.Delete(Path.GetDirectoryName(info.Attachments[0]), true);
            }
        }

        [Fact]
        public void ErrorReportsSendEachExceptionWithItsOwnText()
        {
            using (var server = new LoopbackServer { Body = "{}" })
            {
                var dsn = server.Url.Replace("http://", "http://public@").Replace("versions.json", "1");
                TestHost.Start(new MemoryValues { ["Url"] = "http://127.0.0.1:9", ["SentryEnabled"] = true, ["SentryDsn"] = dsn });
                try
                {
                    var error = new IOException("Upload failed", new TimeoutException("No answer in time"));
                    SentryAppender.Default.DoAppend(new LoggingEvent(GetType(), LogManager.GetRepository(), "test", Level.Error, "Upload failed", error));

                    TestHost.WaitFor(() => server.Received != null, "the error report");
                    Assert.Contains("\"value\":\"No answer in time\"", server.Received);
                    // The outer and the inner exception must each be reported with its own
                    // message.
                    Assert.Contains("\"value\":\"Upload failed\"", server.Received);
                }
                finally { SentryAppender.Default.Dsn = null; }
            }
        }
    }
}
