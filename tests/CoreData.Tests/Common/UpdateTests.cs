/*
 * Checks the update check against a local HTTP server that serves a JSON feed, with the test
 * assembly taken as the running program. The first test starts the update service through the
 * container and waits for it to report a result to a subscriber. The second calls the provider
 * directly with several feed bodies: a newer version, the same version, an entry under another
 * key, no body, and an entry without minVersion. The provider reads only the entry under its own
 * key and compares it with its assembly's version.
 */
using System.Reflection;
using System.Threading.Tasks;
using CoreData.Common.Config;
using CoreData.Common.Services;
using CoreData.Common.SystemInformation;
using DryIoc;
using Xunit;

namespace CoreData.Tests.Common
{
    public class UpdateTests
    {
        /// <summary>
        /// Looks up the "desktop" entry of the feed and compares it with the test assembly's
        /// version.
        /// </summary>
        private sealed class DesktopFeed : UpdateInfoProvider
        {
            public DesktopFeed(IConfiguration configuration, ISystemInformation systemInformation) : base(configuration, systemInformation) { }
            public override string VersionKey => "desktop";
            protected override Assembly Assembly => typeof(UpdateTests).Assembly; // version 1.0.0.0
        }

        private sealed class Subscriber : IUpdateSubscriber
        {
            /// <summary>
            /// Volatile because the service reports from its own thread while the test polls the
            /// field from another.
            /// </summary>
            public volatile UpdateCheckResult Result;
            public void NotifyUpdateCheckResults(UpdateCheckResult result, bool forceResult = false) => Result = result;
        }

        /// <summary>
        /// Builds a feed with one entry under key; the binary address ends in setup-{version}.msi,
        /// which the tests read back as the result's UpdateUrl.
        /// </summary>
        private static string Feed(string key, string version, string minVersion, bool important) =>
            $"{{\"{key}\":{{\"version\":\"{version}\",\"minVersion\":\"{minVersion}\",\"important\":{(important ? "true" : "false")},\"binary\":\"http://127.0.0.1/setup-{version}.msi\"}}}}";

        [Fact]
        public async Task UpdateServiceStartsAndReportsTheFeedToItsSubscriber()
        {
            using (var server = new LoopbackServer { Body = Feed("desktop", "9.0", "1.0", false) })
            {
                var subscriber = new Subscriber();
                // An UpdateCheckInterval of 0 lets the service's first check run without waiting.
                var container = TestHost.Start(new MemoryValues { ["VersionUrl"] = server.Url, ["UpdateCheckInterval"] = 0 }, c =>
                {
                    c.Register<IUpdateInfoProvider, DesktopFeed>(Reuse.Singleton);
                    c.UseInstance<IUpdateSubscriber>(subscriber);
                });
                var service = container.Get<IUpdateService>();

                // Start runs on the thread pool and must end within 20 seconds, so a start that
                // hangs fails the test instead of stalling it.
                var start = Task.Run(() => service.Start());
                Assert.Same(start, await Task.WhenAny(start, Task.Delay(20000)));
                Assert.True(start.Result);
                // The result comes from the service's own check, not from Start, so the test polls
                // for it.
                TestHost.WaitFor(() => subscriber.Result != null, "an update check result");
                Assert.Equal("http://127.0.0.1/setup-9.0.msi", subscriber.Result.UpdateUrl);
                Assert.False(subscriber.Result.IsRunningLatestVersion);

                Assert.True(await service.Stop());
                // Cancelling the app-wide token also ends work that the service's stop does not.
                container.Get<IAppActivity>().TokenSource.Cancel();
            }
        }

        [Fact]
        public async Task CheckComparesTheRunningVersionWithTheFeed()
        {
            using (var server = new LoopbackServer())
            {
                var container = TestHost.Start(new MemoryValues { ["VersionUrl"] = server.Url });
                var provider = new DesktopFeed(container.Get<IConfiguration>(), container.Get<ISystemInformation>());

                server.Body = Feed("desktop", "2.0", "1.5", true);
                var result = provider.ForceCheckForUpdates();
                Assert.True(!result.IsRunningLatestVersion && result.IsLatestImportant && result.IsLatestMinorGreater);

                server.Body = Feed("desktop", "1.0.0.0", "0.9", false);
                result = provider.ForceCheckForUpdates();
                // Same version as the assembly: it is the latest, and with minVersion 0.9
                // IsLatestMinorGreater is false.
                Assert.True(result.IsRunningLatestVersion && !result.IsLatestImportant && !result.IsLatestMinorGreater);

                server.Body = Feed("outlook", "2.0", "1.5", true);
                // No entry under the provider's own key gives null, not a result.
                Assert.Null(provider.ForceCheckForUpdates());
                server.Body = null;
                Assert.Null(provider.ForceCheckForUpdates());
                server.Body = "{\"desktop\":{\"version\":\"2.0\",\"important\":false}}";    // no minVersion: no result, as the service's loop expects
                Assert.Null(await provider.CheckForUpdatesAsync());
            }
        }
    }
}
