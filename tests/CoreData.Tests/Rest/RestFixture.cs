/*
 * Starts a local REST server process for the tests and builds the client container that talks to
 * it. StandInServer seeds a temp folder with a small tree under ws. It launches the server on a
 * free loopback port with that root and fixed Basic credentials, then polls the request log until
 * the server answers. RestFixture then starts the dependency container with in-memory settings
 * that lead to that URL and signs in, so every test in a class shares one authenticated backend.
 * Disposal runs in reverse order: the container first, then the process and the temp folder.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using CoreData.Common;
using CoreData.Common.Authentication;
using CoreData.Common.Config;
using CoreData.Rest;
using CoreData.Rest.Backend;
using CoreData.Rest.Contracts.Nodes;
using CoreData.Tests.Common;
using Xunit;

namespace CoreData.Tests.Rest
{
    /// <summary>The server stand-in on a free 127.0.0.1 port, seeded from a temp folder; killed in Dispose.</summary>
    public class StandInServer : IDisposable
    {
        public const string User = "alice", Password = "secret";
        /// <summary>
        /// A GUID without dashes makes the folder unique per instance, so fixtures that follow one
        /// another never share a seed. Dispose deletes it.
        /// </summary>
        public readonly string Temp = Path.Combine(Path.GetTempPath(), "rest-" + Guid.NewGuid().ToString("N"));
        public readonly string Url;
        private readonly Process _process;

        public StandInServer() : this(false) { }

        /// <summary>
        /// The flag only appends --direct-upload to the server arguments. The seed and the start-up
        /// wait are the same either way.
        /// </summary>
        protected StandInServer(bool directUpload)
        {
            var seed = Path.Combine(Temp, "seed");
            // Each file holds its own relative path as text, so list/a.txt contains "list/a.txt".
            // move/dest/keep.txt exists so that a move naming keep.txt collides with it.
            foreach (var file in new[] { "list/a.txt", "list/b.txt", "move/stay.txt", "move/dest/keep.txt", "uploads/keep.txt" })
            {
                var path = Path.Combine(seed, "ws", file);
                Directory.CreateDirectory(Path.GetDirectoryName(path));
                File.WriteAllText(path, file);
            }
            // This empty subfolder gives list three children: two files and one folder.
            Directory.CreateDirectory(Path.Combine(seed, "ws", "list", "sub"));

            var port = TestHost.FreePort();
            Url = $"http://127.0.0.1:{port}/";
            // The quotes keep a seed path that contains spaces as one argument.
            _process = TestHost.StartServer(port, $"--root \"{seed}\" --user {User} --password {Password}" + (directUpload ? " --direct-upload" : ""));
            var deadline = DateTime.UtcNow.AddSeconds(60);
            // The server counts as ready once its request log answers. The loop allows 60 seconds
            // at 100 ms per poll, about 600 tries, and stops early if the process exits.
            while (Requests() == null)
            {
                // A constructor that throws leaves no object for the test runner to dispose, so
                // Dispose runs here to kill the process and remove the folder first.
                if (DateTime.UtcNow > deadline || _process.HasExited) { Dispose(); throw new InvalidOperationException("the server stand-in did not start"); }
                Thread.Sleep(100);
            }
        }

        /// <summary>The server's request log (JSON), null while it does not answer.</summary>
        public string Requests()
        {
            // Any WebException, such as a refused connection or an error status, becomes null,
            // which is what the start-up loop waits past.
            try { using (var client = new WebClient()) return client.DownloadString(Url + "_requests"); }
            catch (WebException) { return null; }
        }

        public virtual void Dispose()
        {
            // Each step swallows its own failure, so a failed kill still lets the folder delete
            // run. WaitForExit gives the process up to 10 seconds to exit first.
            try { if (!_process.HasExited) _process.Kill(); _process.WaitForExit(10000); } catch (Exception) { }
            try { Directory.Delete(Temp, true); } catch (Exception) { }
        }
    }

    /// <summary>
    /// The REST client as the programs join it: CoreData.Common's and CoreData.Rest's modules, the user's settings in memory (Url, Username
    /// and the connectivity check pointed at the stand-in), signed in with Basic through BackendVerifier.
    /// </summary>
    public class RestFixture : StandInServer
    {
        public readonly DependencyContainer Container;

        public RestFixture() : this(false) { }

        protected RestFixture(bool directUpload) : base(directUpload)
        {
            // All three settings lead to the local server. The password is not stored here; SignIn
            // writes it.
            var values = new MemoryValues { ["Url"] = Url, ["Username"] = User, ["ConnectivityCheckUrl"] = Url + "generate_204" };
            Container = TestHost.Start(values, null, new CoreData.Rest.Module());
            var status = SignIn(Password);
            // A failed sign-in tears down the container path's server and folder before the error
            // reaches the test runner.
            if (status != BackendVerifyResultStatus.Authenticated) { Dispose(); throw new InvalidOperationException("sign-in at the stand-in: " + status); }
        }

        public ICoreDataBackend Backend => Container.Get<ICoreDataBackend>();
        public IBackendVerifier Verifier => Container.Get<IBackendVerifier>();

        /// <summary>
        /// Writes the password into the shared configuration and verifies it, so the last call
        /// decides the state later tests see. Returns null when the verifier gives no result.
        /// </summary>
        public BackendVerifyResultStatus? SignIn(string password)
        {
            var configuration = Container.Get<IConfiguration>();
            configuration.Password = password;
            return Verifier.VerifySettings(configuration, EAuthenticationAttemptSource.Gui)?.Status;
        }

        public VirtualNode Node(string path) => Backend.GetNodeByVirtualPath(path);

        /// <summary>
        /// The title argument is the filename without its extension, so new.txt is uploaded with
        /// the title new.
        /// </summary>
        public Task<string> Upload(string parentId, string filename, string text) =>
            Backend.UploadFileAsync(parentId, null, Path.GetFileNameWithoutExtension(filename), filename, Content(text), CancellationToken.None, null);

        /// <summary>
        /// A null version reads the current content. The bytes are decoded as UTF-8 to mirror
        /// Content.
        /// </summary>
        public async Task<string> Download(string id, string version = null)
        {
            using (var copy = new MemoryStream())
            {
                await Backend.CopyFileContentAsync(id, version, copy, CancellationToken.None, null);
                return Encoding.UTF8.GetString(copy.ToArray());
            }
        }

        public static Stream Content(string text) => new MemoryStream(Encoding.UTF8.GetBytes(text));

        /// <summary>
        /// Produces lowercase hex with the hyphens removed, the format the direct-upload test
        /// compares with SetFileContentAsync's return value.
        /// </summary>
        public static string Md5(string text)
        {
            using (var md5 = MD5.Create()) return BitConverter.ToString(md5.ComputeHash(Encoding.UTF8.GetBytes(text))).Replace("-", "").ToLowerInvariant();
        }

        public override void Dispose()
        {
            Container.Dispose();
            base.Dispose();
        }
    }

    /// <summary>
    /// The same fixture with direct upload on. A separate class gives xUnit a separate instance and
    /// server.
    /// </summary>
    public sealed class DirectUploadFixture : RestFixture
    {
        public DirectUploadFixture() : base(true) { }
    }
}
