using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Windows.Forms;
using CoreData.Common;
using CoreData.Common.Authentication;
using CoreData.Common.Config;
using CoreData.Common.Encryption;
using CoreData.Common.Extensions;
using CoreData.Common.Services;
using CoreData.Desktop.Engine;
using CoreData.Desktop.Engine.Filesystem;
using CoreData.Desktop.Engine.FileSystem;
using CoreData.Desktop.Engine.Node.Cache;
using CoreData.Desktop.Forms;
using CoreData.Engine.CDDS;
using CoreData.Rest.Backend;
using CoreData.Rest.Contracts.Nodes;
using DryIoc;
using Xunit;

using CoreData.Tests.Common;

namespace CoreData.Tests.Desktop
{
    /// <summary>
    /// The tray program's container as Program.Main joins it (its seven modules) against the server stand-in on a free
    /// loopback port, seeded from a temp folder. As CoredataForm_Load and InitializeConnectionDependencies do: signed in,
    /// engine started (drive mounted), node cache filled, recovery store opened, local request server started.
    /// Doubles: the main form (its SafeInvoke runs the action on the UI thread, as the form's does) and the user's settings kept in memory.
    /// </summary>
    public sealed class DesktopFixture : IDisposable, IDependencyModule, IMainForm
    {
        public const string User = "alice", Password = "secret";
        public readonly string Temp = Path.Combine(Path.GetTempPath(), "desktop-" + Guid.NewGuid().ToString("N"));
        public readonly string ServerUrl, CddsUrl;
        public readonly DependencyContainer Container = new DependencyContainerFactory().GetObject();
        private readonly MemoryValues _values = new MemoryValues();
        private readonly Process _server;
        private Control _ui;

        public DesktopFixture()
        {
            var seed = Path.Combine(Temp, "seed", "ws", "docs");
            Directory.CreateDirectory(seed);
            File.WriteAllText(Path.Combine(seed, "report.docx"), "report");
            var port = TestHost.FreePort();
            ServerUrl = $"http://127.0.0.1:{port}/";
            _server = TestHost.StartServer(port, $"--root \"{Path.GetDirectoryName(Path.GetDirectoryName(seed))}\" --user {User} --password {Password}");
            TestHost.WaitFor(() => Requests() != null, "the server stand-in");

            var listenerPort = TestHost.FreePort();
            CddsUrl = $"http://localhost:{listenerPort}/";
            _values["Url"] = ServerUrl;
            _values["Username"] = User;
            _values["ConnectivityCheckUrl"] = ServerUrl + "generate_204";
            _values["ListenerPort"] = listenerPort;
            _values["TaskQueueFilename"] = Path.Combine(Temp, "queue", "TaskQueue.dat");
            Container.Initialize(new CoreData.Common.Module(), new CoreData.Common.Settings.Module(), new CoreData.Rest.Module(),
                new CoreData.Desktop.Engine.Module(), new CoreData.Desktop.Engine.FileSystem.Module(), new CoreData.Engine.CDDS.Module(),
                new CoreData.Desktop.Module(), this);

            // The program's UI thread: the tray notifier is made and pumped there, as Application.Run does.
            _ui = TestHost.StartUiThread();
            OnUi(() => Get<ITrayNotifier>());

            CBFSHandler.Register();
            Assert.False(Get<ICDDEngine>().Initialize(DriverOperationsOptions.None));
            SeekableCryptoStream.KEY = CoreData.Common.Encryption.Random.GenerateRandomBytes(16);
            var verifier = Get<IBackendVerifier>();
            Assert.Equal(BackendVerifyResultStatus.Authenticated, verifier.VerifySettings(ServerUrl, AuthenticationType.Basic, User, Password, EAuthenticationAttemptSource.Gui)?.Status);
            // The driver stand-in serves the volume on CBFS_PORT (process-wide): set just before the mount.
            Environment.SetEnvironmentVariable("CBFS_PORT", TestHost.FreePort().ToString());
            Get<ICDDEngine>().Start(verifier.Connection);
            Get<IVirtualNodeController>().Initialize();
            Get<INodeCache>().UpdateDocumentCache(Get<IVirtualNodeController>().Root);
            // The recovery store lives under the user's local application data: a temp folder here, set for its start.
            WithAppData(() => Get<ILocalRecoveryStore>().Initialize(User + ":" + Password));
            Assert.True(Get<ICDDSService>().Start().Result);
        }

        public T Get<T>() => Container.Get<T>();

        public void OnUi(Action action) => _ui.Invoke(action);

        /// <summary>Runs an action with the user's application data folders (XDG) under Temp.</summary>
        public void WithAppData(Action action)
        {
            var names = new[] { "XDG_DATA_HOME", "XDG_CONFIG_HOME" };
            var saved = Array.ConvertAll(names, Environment.GetEnvironmentVariable);
            try
            {
                foreach (var name in names) Environment.SetEnvironmentVariable(name, Path.Combine(Temp, name));
                action();
            }
            finally
            {
                for (var i = 0; i < names.Length; i++) Environment.SetEnvironmentVariable(names[i], saved[i]);
            }
        }

        /// <summary>The server's request log (JSON), null while it does not answer.</summary>
        public string Requests() => Send(ServerUrl + "_requests").Body;

        public static (HttpStatusCode Status, string Body, WebHeaderCollection Headers) Send(string url, string method = "GET")
        {
            var request = (HttpWebRequest)WebRequest.Create(url);
            request.Method = method;
            request.Proxy = null;
            request.Timeout = request.ReadWriteTimeout = 30000;
            try
            {
                HttpWebResponse response;
                try { response = (HttpWebResponse)request.GetResponse(); }
                catch (WebException e) when (e.Response != null) { response = (HttpWebResponse)e.Response; }
                using (response)
                using (var reader = new StreamReader(response.GetResponseStream(), System.Text.Encoding.GetEncoding("ISO-8859-1")))
                    return (response.StatusCode, reader.ReadToEnd(), response.Headers);
            }
            catch (WebException) { return (0, null, null); }
        }

        public void Dispose()
        {
            try { Get<ICDDSService>().Stop().Wait(10000); } catch (Exception) { }
            try { Get<ICDDEngine>().Dispose(); } catch (Exception) { }
            Container.Dispose();
            _ui.BeginInvoke((Action)Application.ExitThread);
            try { if (!_server.HasExited) _server.Kill(); _server.WaitForExit(10000); } catch (Exception) { }
            try { Directory.Delete(Temp, true); } catch (Exception) { }
        }

        public void Register(Container container)
        {
            container.UseInstance<IConfigurationReader>(_values);
            container.UseInstance<IMainForm>(this);
        }

        // The main form double.
        public bool ConnectionDependenciesInitialized { get; set; }
        public void SafeInvoke(Action action) => _ui.SafeInvoke(action);
        public void ShowConnectionState(string connectionState, ToolTipIcon icon, bool statusBar = true) { }
        public void MaybeLogin() { }
        public void NotifyConnected(bool showNotification = true) { }
    }
}
