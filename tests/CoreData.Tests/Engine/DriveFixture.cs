/*
 * Builds the drive as the tray program composes it and shares it across DriveTests. A test server
 * process runs on a free loopback port and is seeded from a temp folder with the files the tests
 * use. The real engine modules are registered in the container, with this class supplying what the
 * desktop program would register. Construction goes in order: wait for the server, set the drive's
 * port and the settings, initialize the container, sign in, start the engine and load the node
 * tree. After that it opens the recovery store, requeues persisted tasks and waits until the
 * mounted drive answers. Send and Get are the HTTP helpers for both the drive and the server, and
 * Dispose tears everything down step by step.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Text;
using CoreData.Common;
using CoreData.Common.Authentication;
using CoreData.Common.Config;
using CoreData.Common.Encryption;
using CoreData.Common.Reporters;
using CoreData.Common.Services;
using CoreData.Common.SystemInformation;
using CoreData.Desktop.Engine;
using CoreData.Desktop.Engine.Async;
using CoreData.Desktop.Engine.Async.Persistance;
using CoreData.Desktop.Engine.Filesystem;
using CoreData.Desktop.Engine.FileSystem;
using CoreData.Desktop.Engine.Node.Cache;
using CoreData.Rest.Backend;
using CoreData.Rest.Contracts.Nodes;
using DryIoc;
using Xunit;

using CoreData.Tests.Common;

namespace CoreData.Tests.Engine
{
    /// <summary>
    /// The drive as the tray program composes it: the server stand-in on a free loopback port seeded from a temp
    /// folder, the real modules of CoreData.Common, CoreData.Rest and the two engine projects, sign-in through BackendVerifier, engine started and the volume
    /// mounted (the driver stand-in serves it on CBFS_PORT). Only what CoreData.Desktop supplies is replaced by the doubles below.
    /// </summary>
    public sealed class DriveFixture : IDisposable, IDependencyModule, IBubbleProvider, IConnectionLoseSubscriber, IMainAssemblyInfo
    {
        /// <summary>
        /// Credentials for the test server, used for sign-in, for Basic headers on direct server
        /// calls and as the recovery store's key text.
        /// </summary>
        public const string User = "alice", Password = "secret";
        private readonly Process _server;
        /// <summary>
        /// A new folder per fixture, so runs never share seed files, queue files or recovery
        /// copies.
        /// </summary>
        public readonly string Temp = Path.Combine(Path.GetTempPath(), "drive-" + Guid.NewGuid().ToString("N"));
        public readonly string ServerUrl, DriveUrl;
        public readonly DependencyContainer Container = new DependencyContainerFactory().GetObject();
        /// <summary>
        /// Stands in for the user's settings store; the values are written before the container is
        /// initialized.
        /// </summary>
        private readonly MemoryValues _settings = new MemoryValues();

        public DriveFixture()
        {
            var seed = Path.Combine(Temp, "seed");
            // Each file below is used by one test in DriveTests, by name and content, so renaming
            // one breaks its test.
            Directory.CreateDirectory(Path.Combine(seed, "ws", "docs"));
            Directory.CreateDirectory(Path.Combine(seed, "ws", "archive"));
            File.WriteAllText(Path.Combine(seed, "ws", "docs", "readme.txt"), "hello drive");
            File.WriteAllText(Path.Combine(seed, "ws", "docs", "old.txt"), "old name");
            File.WriteAllText(Path.Combine(seed, "ws", "docs", "gone.txt"), "to delete");
            File.WriteAllText(Path.Combine(seed, "ws", "docs", "travel.txt"), "to move");
            File.WriteAllText(Path.Combine(seed, "ws", "docs", "trip.txt"), "to move and rename");
            File.WriteAllText(Path.Combine(seed, "ws", "docs", "lost.txt"), "first");
            File.WriteAllText(Path.Combine(seed, "ws", "docs", "kept.txt"), "rolled back");

            ServerUrl = $"http://127.0.0.1:{TestHost.FreePort()}";
            _server = TestHost.StartServer(new Uri(ServerUrl).Port, $"--root \"{seed}\" --user {User} --password {Password}");
            try
            {
                // The server answers /generate_204 once it is listening; the same URL becomes the
                // connectivity check below.
                TestHost.WaitFor(() => Get(ServerUrl + "/generate_204") != null, "the server stand-in");

                DriveUrl = $"http://127.0.0.1:{TestHost.FreePort()}/";
                // The drive's HTTP side reads CBFS_PORT, so the variable is set before the engine
                // starts; it is process-wide, which is why the drive tests run alone.
                Environment.SetEnvironmentVariable("CBFS_PORT", new Uri(DriveUrl).Port.ToString());
                // The task queue is persisted inside the temp folder. A delay of 500 ms keeps
                // delayed operations short in tests.
                _settings["TaskQueueFilename"] = Path.Combine(Temp, "queue", "TaskQueue.dat");
                _settings["DelayedOperationInterval"] = "500";
                _settings["ConnectivityCheckUrl"] = ServerUrl + "/generate_204";

                // Program.Main and CoredataForm_Load/InitializeConnectionDependencies, the engine part only.
                Container.Initialize(new CoreData.Common.Module(), new CoreData.Rest.Module(), new CoreData.Desktop.Engine.Module(),
                    new CoreData.Desktop.Engine.FileSystem.Module(), this);
                CBFSHandler.Register();
                // Initialize is asserted to return false for these options; the engine is started
                // later, after sign-in.
                Assert.False(Get<ICDDEngine>().Initialize(DriverOperationsOptions.None));
                // A random 16-byte key is set for the encrypted streams before any file content is
                // cached.
                SeekableCryptoStream.KEY = CoreData.Common.Encryption.Random.GenerateRandomBytes(16);
                var verifier = Get<IBackendVerifier>();
                // Sign-in must authenticate, because its connection is what the engine is started
                // with.
                Assert.Equal(BackendVerifyResultStatus.Authenticated, verifier.VerifySettings(ServerUrl, AuthenticationType.Basic, User, Password, EAuthenticationAttemptSource.Gui)?.Status);
                Get<ICDDEngine>().PersistTasks = true;
                Get<ICDDEngine>().Start(verifier.Connection);
                var nodes = Get<IVirtualNodeController>();
                nodes.Initialize();
                Get<INodeCache>().UpdateDocumentCache(nodes.Root);
                // The recovery store takes its folder from XDG_DATA_HOME at start only, so it is
                // pointed into the temp folder just for that call.
                WithDataHome(Path.Combine(Temp, "data"), () => Get<ILocalRecoveryStore>().Initialize(User + ":" + Password));
                // Tasks persisted by an earlier run are queued again, as at program start.
                foreach (var task in Get<ITaskPersistor>().Load()) Get<ITaskManager>().QueueTask(task);
                TestHost.WaitFor(() => Get(DriveUrl) != null, "the mounted drive");
            }
            catch
            {
                // The fixture was not handed to xunit, so it cleans up itself before rethrowing.
                Dispose(); // xunit does not dispose a fixture whose constructor threw
                throw;
            }
        }

        public T Get<T>() => Container.Get<T>();

        /// <summary>The recovery store lives under the user's local application data: here a temp folder, set just for its start.</summary>
        public void WithDataHome(string folder, Action start)
        {
            // The old value is restored even when start throws, because other code reads the
            // variable process-wide.
            var data = Environment.GetEnvironmentVariable("XDG_DATA_HOME");
            Environment.SetEnvironmentVariable("XDG_DATA_HOME", folder);
            try { start(); }
            finally { Environment.SetEnvironmentVariable("XDG_DATA_HOME", data); }
        }

        /// <summary>A drive or server request; the answer's status and body.</summary>
        public (HttpStatusCode Status, string Body) Send(string method, string url, string body = null, string destination = null)
        {
            var request = (HttpWebRequest)WebRequest.Create(url);
            request.Method = method;
            // 100 seconds for both the connection and each read or write, since drive requests can
            // wait on server work.
            request.Timeout = request.ReadWriteTimeout = 100000;
            if (destination != null) request.Headers["Destination"] = destination;
            // Only server URLs get the Basic header; drive requests go without credentials.
            if (url.StartsWith(ServerUrl)) request.Headers["Authorization"] = "Basic " + Convert.ToBase64String(Encoding.UTF8.GetBytes(User + ":" + Password));
            // A PUT always sends a body, even an empty one, with its length set.
            if (body != null || method == "PUT")
            {
                var bytes = Encoding.UTF8.GetBytes(body ?? "");
                request.ContentLength = bytes.Length;
                using (var stream = request.GetRequestStream()) stream.Write(bytes, 0, bytes.Length);
            }
            HttpWebResponse response;
            try { response = (HttpWebResponse)request.GetResponse(); }
            catch (WebException e) when (e.Response != null) { response = (HttpWebResponse)e.Response; }
            using (response)
            using (var reader = new StreamReader(response.GetResponseStream()))
                return (response.StatusCode, reader.ReadToEnd());
        }

        public string Get(string url)
        {
            try
            {
                var (status, body) = Send("GET", url);
                // Any status of 300 or more, or any failure, gives null, which lets WaitFor poll
                // until something answers.
                return (int)status < 300 ? body : null;
            }
            catch (Exception) { return null; }
        }

        public void Dispose()
        {
            // Each step has its own try so that one failure does not skip the rest. The engine is
            // disposed before the container that built it, and the server is killed before its
            // seed folder is deleted.
            try { Get<ICDDEngine>().Dispose(); } catch (Exception) { }
            try { Container.Dispose(); } catch (Exception) { }
            try { if (!_server.HasExited) _server.Kill(); _server.WaitForExit(10000); } catch (Exception) { }
            try { Directory.Delete(Temp, true); } catch (Exception) { }
        }

        // What CoreData.Desktop registers: the tray's balloons, the connection health subscriber, the main assembly info; and the
        // user's settings kept in memory instead of the registry.
        public void Register(Container container)
        {
            // Called by Container.Initialize, since the fixture is passed in as a module.
            container.UseInstance<IBubbleProvider>(this);
            container.UseInstance<IConnectionLoseSubscriber>(this);
            container.UseInstance<IMainAssemblyInfo>(this);
            container.UseInstance<IConfigurationReader>(_settings);
        }

        /// <summary>
        /// Balloons and connection-loss notices are dropped; no test here checks them.
        /// </summary>
        public void ShowBalloonTip(Balloon balloon) { }
        public void NotifyConnectionLost(bool explicitConnectionCheck, bool? isConnectionLost = null, string explanation = null) { }
        public Assembly Assembly => typeof(DriveFixture).Assembly;
        public string ExternalUserAgent { get; set; }
    }
}
