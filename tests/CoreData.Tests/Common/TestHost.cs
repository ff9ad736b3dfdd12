using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using CoreData.Common;
using CoreData.Common.Config;
using CoreData.Common.SystemInformation;
using DryIoc;
using Xunit;

namespace CoreData.Tests.Common
{
    /// <summary>
    /// Tests that write the user's settings key or drive WinForms run one at a time: Mono's registry
    /// and WinForms driver are not safe for use from several threads at once.
    /// </summary>
    [CollectionDefinition("Serial")]
    public class SerialCollection { }

    /// <summary>The user's values kept in memory instead of the registry.</summary>
    internal sealed class MemoryValues : System.Collections.Concurrent.ConcurrentDictionary<string, object>, IConfigurationReader
    {
        public T Read<T>(string key, T defaultValue) =>
            !TryGetValue(key, out var value) ? defaultValue : value is T typed ? typed : (T)Convert.ChangeType(value, typeof(T), System.Globalization.CultureInfo.InvariantCulture);

        public void Write(string key, object value)
        {
            if (value == null) TryRemove(key, out _);
            else this[key] = value;
        }
    }

    /// <summary>Joins the container as the programs do; the host's appSettings are a dictionary.</summary>
    internal sealed class TestHost : IDependencyModule, ISettingsValueProvider, IMainAssemblyInfo
    {
        private IDictionary<string, string> _appSettings;

        /// <summary>Starts the document server stand-in, built beside the tests, on 127.0.0.1.</summary>
        public static System.Diagnostics.Process StartServer(int port, string arguments)
        {
            var exe = System.IO.Path.Combine(System.IO.Path.GetDirectoryName(new Uri(typeof(TestHost).Assembly.CodeBase).LocalPath), "CoreDataServer.exe");
            var server = System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo("mono", $"\"{exe}\" --port {port} {arguments}")
                { UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true });
            server.BeginOutputReadLine();
            server.BeginErrorReadLine();
            return server;
        }

        /// <summary>
        /// Starts an STA thread that pumps messages, as a program's UI thread does; the returned control
        /// marshals calls onto it. onStart runs on that thread before the loop.
        /// </summary>
        public static System.Windows.Forms.Control StartUiThread(Action onStart = null)
        {
            System.Windows.Forms.Control ui = null;
            var ready = new ManualResetEventSlim();
            var thread = new Thread(() =>
            {
                ui = new System.Windows.Forms.Control();
                _ = ui.Handle;
                onStart?.Invoke();
                ready.Set();
                System.Windows.Forms.Application.Run();
            }) { IsBackground = true };
            thread.SetApartmentState(ApartmentState.STA);
            thread.Start();
            ready.Wait();
            return ui;
        }

        /// <summary>A port on 127.0.0.1 that nothing listens on.</summary>
        public static int FreePort()
        {
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            var port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            return port;
        }
        private Action<Container> _register;

        /// <summary>The user's values in memory, for services that read them from other threads.</summary>
        public static DependencyContainer Start(MemoryValues values, Action<Container> register = null, params IDependencyModule[] modules) =>
            Start(new Dictionary<string, string>(), c => { c.UseInstance<IConfigurationReader>(values); register?.Invoke(c); }, modules);

        public static DependencyContainer Start(IDictionary<string, string> appSettings, Action<Container> register = null, params IDependencyModule[] modules)
        {
            var container = new DependencyContainerFactory().GetObject();
            var all = new List<IDependencyModule> { new CoreData.Common.Module(), new TestHost { _appSettings = appSettings, _register = register } };
            container.Initialize(all.Concat(modules).ToArray());
            return container;
        }

        public static void WaitFor(Func<bool> condition, string what, int seconds = 60)
        {
            var deadline = DateTime.UtcNow.AddSeconds(seconds);
            while (!condition())
            {
                Assert.True(DateTime.UtcNow < deadline, "Timed out waiting for " + what);
                Thread.Sleep(20);
            }
        }

        public Assembly Assembly => typeof(TestHost).Assembly;
        public string ExternalUserAgent { get; set; }
        public object GetValue(string key) => _appSettings.TryGetValue(key, out var value) ? value : null;

        public void Register(Container container)
        {
            container.UseInstance<ISettingsValueProvider>(this);
            container.UseInstance<IMainAssemblyInfo>(this);
            _register?.Invoke(container);
        }
    }

    /// <summary>Serves one body (null: 404) on 127.0.0.1 at a free port.</summary>
    internal sealed class LoopbackServer : IDisposable
    {
        private readonly HttpListener _listener = new HttpListener();

        public LoopbackServer()
        {
            var port = TestHost.FreePort();
            _listener.Prefixes.Add($"http://127.0.0.1:{port}/");
            _listener.Start();
            Url = $"http://127.0.0.1:{port}/versions.json";
            Task.Run(Serve);
        }

        public string Url { get; }
        public volatile string Body;
        /// <summary>The body of the last request.</summary>
        public volatile string Received;

        private async Task Serve()
        {
            while (_listener.IsListening)
            {
                HttpListenerContext context;
                try { context = await _listener.GetContextAsync(); }
                catch (Exception) { return; }
                using (var reader = new System.IO.StreamReader(context.Request.InputStream)) Received = reader.ReadToEnd();
                var body = Body;
                var bytes = Encoding.UTF8.GetBytes(body ?? "not found");
                context.Response.StatusCode = body == null ? 404 : 200;
                context.Response.OutputStream.Write(bytes, 0, bytes.Length);
                context.Response.Close();
            }
        }

        public void Dispose() => _listener.Close();
    }
}
