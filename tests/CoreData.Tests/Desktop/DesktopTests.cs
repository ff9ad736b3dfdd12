/*
 * Drives the tray program's desktop jobs through the classes its container joins, as the shared
 * fixture builds them. The local request server is called the way the browser's web app calls it:
 * a ping that answers only for the configured server and user, and an OpenDocument call that makes
 * the program fetch a file from the server. Update check results are checked by the balloons they
 * log and by the download address they leave for the updater. The recovery form is driven on the
 * UI thread with a timer that plays the user in the modal dialogs. Log sending and the
 * system-information report are checked by the files and requests they produce.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Reflection;
using System.Text;
using System.Web;
using System.Windows.Forms;
using CoreData.Common.Reporters;
using CoreData.Common.Services;
using CoreData.Common.Settings;
using CoreData.Common.SystemInformation;
using CoreData.Desktop.Engine.Filesystem;
using CoreData.Desktop.Engine.Node.Cache;
using CoreData.Desktop.Forms;
using CoreData.Desktop.Reporters;
using CoreData.Desktop.Services;
using CoreData.Rest.Contracts.Nodes;
using log4net;
using log4net.Appender;
using log4net.Core;
using log4net.Repository.Hierarchy;
using Newtonsoft.Json.Linq;
using Xunit;

namespace CoreData.Tests.Desktop
{
    /// <summary>The tray program's jobs through its own classes as its container joins them (see DesktopFixture).</summary>
    [Collection("Serial")]
    public class DesktopTests : IClassFixture<DesktopFixture>
    {
        private readonly DesktopFixture _app;

        public DesktopTests(DesktopFixture app) => _app = app;

        /// <summary>A request to the local request server as the web app in the browser sends it.</summary>
        private (HttpStatusCode Status, string Body, WebHeaderCollection Headers) Cdds(string user, string json = null, string url = null) =>
            DesktopFixture.Send($"{_app.CddsUrl}process?url={HttpUtility.UrlEncode(url ?? _app.ServerUrl)}&user={user}"
                                + (json == null ? "" : "&json=" + HttpUtility.UrlEncode(json)));

        /// <summary>
        /// The path is pasted into the JSON as it is, so it must not contain quotes or backslashes.
        /// </summary>
        private static string OpenDocument(string path) => "{\"method\":\"OpenDocument\",\"params\":[{\"name\":\"path\",\"value\":\"" + path + "\"}]}";

        [Fact]
        public void LocalRequestServerAnswersAPingOnlyForTheConfiguredServerAndUser()
        {
            // The user in upper case is still answered, so the user name is compared without
            // regard to case.
            var ping = Cdds("ALICE");
            Assert.Equal(HttpStatusCode.OK, ping.Status);
            Assert.Equal("image/png", ping.Headers["Content-Type"]);
            Assert.Equal("*", ping.Headers["Access-Control-Allow-Origin"]);
            // The ping answer is a PNG image: the body starts with the PNG signature.
            Assert.StartsWith("\x89PNG", ping.Body);

            Assert.Equal(HttpStatusCode.Unauthorized, Cdds("bob").Status);
            Assert.Equal(HttpStatusCode.Unauthorized, Cdds("alice", url: "http://other.invalid/").Status);
            // A preflight OPTIONS request is answered with 204 and no user check.
            Assert.Equal(HttpStatusCode.NoContent, DesktopFixture.Send(_app.CddsUrl + "process", "OPTIONS").Status);
        }

        [Fact]
        public void OpenDocumentFetchesTheFileOnTheDriveFromTheServer()
        {
            Assert.Equal(HttpStatusCode.NotFound, Cdds("alice", OpenDocument("/ws/docs/missing.docx")).Status);

            // Requests() grows with every call to the server; counting it first lets the check
            // below look only at what this call sent.
            var before = _app.Requests().Length;
            Assert.Equal(HttpStatusCode.OK, Cdds("alice", OpenDocument("/ws/docs/report.docx")).Status);
            Assert.Contains("ws/docs/report.docx", _app.Requests().Substring(before));
        }

        [Theory]
        [InlineData(false, "1.0.0.0", "1.0", false, null)]
        [InlineData(true, "1.0.0.0", "1.0", false, "Info|You are running the latest version CoreData Desktop|CoreData Desktop is up to date")]
        [InlineData(true, null, null, false, "Warning|CoreData Desktop update|Cannot currently check for updates. Try it again later.")]
        [InlineData(false, "1.1", "1.0", true, "Info|CoreData Desktop update available|CoreData Desktop upgrade is available, click here to update")]
        [InlineData(false, "2.0", "1.5", true, "Warning|CoreData Desktop update available|Important CoreData Desktop upgrade is available, click here to update")]
        public void UpdateCheckResultShowsItsBalloon(bool interactive, string version, string minVersion, bool important, string expected)
        {
            var result = version == null ? null : new UpdateCheckResult(new Version(1, 0, 0, 0),
                new VersionInfo { version = version, minVersion = minVersion, important = important }, "http://127.0.0.1:9/setup-" + version + ".msi");
            var updater = _app.Get<IUpdater>();
            // Cleared first, so the last assertion shows whether this notification set the
            // address.
            updater.UpdateUrl = null;
            // Each balloon the tray shows is logged first ("Show balloon: ..."); the update balloons name the product.
            var balloons = new MemoryAppender();
            var logger = (Logger)LogManager.GetLogger(typeof(TrayNotifier)).Logger;
            ((Hierarchy)logger.Repository).Configured = true;
            logger.Level = Level.Info;
            logger.AddAppender(balloons);
            // interactive is passed as forceResult: the first two rows show that a result that is
            // already up to date shows a balloon only when forced.
            try { _app.Get<IUpdateSubscriber>().NotifyUpdateCheckResults(result, interactive); }
            finally { logger.RemoveAppender(balloons); logger.Level = null; }

            var p = expected?.Split('|');
            Assert.Equal(p == null ? new string[0] : new[] { "Show balloon: " + new Balloon(p[1], p[2], (ToolTipIcon)Enum.Parse(typeof(ToolTipIcon), p[0])).DisplayInfo },
                balloons.GetEvents().Select(e => e.RenderedMessage).Where(m => m.StartsWith("Show balloon: ") && m.Contains("CoreData Desktop")));
            // Only the "available" balloons store the result's download address in the updater.
            Assert.Equal(expected?.Contains("available") == true ? result.UpdateUrl : null, updater.UpdateUrl);
        }

        /// <summary>A damaged copy (cut short) cannot be restored: the file the user already had at the target stays.</summary>
        [Theory]
        [InlineData("draft.txt", false)]
        [InlineData("damaged.txt", true)]
        public void RecoveryFormListsAStoredCopyAndRestoresIt(string name, bool damaged)
        {
            var store = _app.Get<ILocalRecoveryStore>();
            var node = _app.Get<IVirtualNodeController>().Create("File", "/ws/docs/" + name, name);
            // The stored copy holds "kept copy"; restoring writes that text to the chosen target.
            node.content = new LocalContent(new MemoryStream(Encoding.UTF8.GetBytes("kept copy")), NodeCache.LOCAL_CONTENT_TIMEOUT);
            var copy = store.AddFile(node);
            Assert.NotNull(copy);
            // The target has no extension, and the file checked afterwards is target plus ".txt",
            // so the save dialog adds the extension to the typed name.
            var target = Path.Combine(_app.Temp, "restored-" + name.Replace(".txt", ""));
            if (damaged)
            {
                // Overwriting the stored copy with shorter text makes the restore fail, and the
                // user's own file at the target must stay untouched.
                File.WriteAllText(copy, "cut");
                File.WriteAllText(target + ".txt", "my own");
            }
            string answer = null;

            // On the UI thread, as the Diagnostics menu shows the form: a new one for each case, as the container makes it.
            _app.OnUi(() =>
            {
                var form = new RecoveryForm(store);
                form.Show();
                // The tree is keyed by the copy's path, and the version node sits under the file
                // name, then each folder of its path, up to the root.
                var version = Field<TreeView>(form, "tvRecovery").Nodes.Find(copy, true).Single();
                Assert.Equal(new[] { name, "docs", "ws" }, new[] { version.Parent, version.Parent.Parent, version.Parent.Parent.Parent }.Select(n => n.Text));
                Assert.Null(version.Parent.Parent.Parent.Parent);

                // The user picks the target in the save dialog, then reads the message box.
                var dialog = Field<SaveFileDialog>(form, "saveFileDialog1");
                var started = DateTime.UtcNow;
                // A WinForms timer fires on the UI thread while the modal save dialog and the
                // message box pump messages, so it can act for the user.
                using (var user = new Timer { Interval = 200 })
                {
                    user.Tick += (s, e) =>
                    {
                        var dialogForm = Field<Form>(dialog, "form", typeof(CommonDialog));
                        // Only a box on this thread: another part's tests may have left one open on theirs.
                        var box = Application.OpenForms.Cast<Form>().FirstOrDefault(f => f.GetType().Name == "MessageBoxForm" && !f.InvokeRequired);
                        // A message box ends the restore: its caption is the outcome the test
                        // asserts.
                        if (box != null)
                        {
                            answer = box.Text;
                            box.Close();
                        }
                        else if (dialogForm.Visible && DateTime.UtcNow - started > TimeSpan.FromSeconds(20))
                            dialogForm.Close();
                        else if (dialogForm.Visible)
                        {
                            // Types the target into the file name box and presses Save, as a user
                            // would.
                            Field<ComboBox>(dialog, "fileNameComboBox", typeof(FileDialog)).Text = target;
                            Field<Button>(dialog, "openSaveButton", typeof(FileDialog)).PerformClick();
                        }
                    };
                    user.Start();
                    // Another node is selected; the user right-clicks the version and picks Restore.
                    var tree = Field<TreeView>(form, "tvRecovery");
                    // Another node is selected first, so the restore depends on the right-click to
                    // pick the version.
                    tree.SelectedNode = version.Parent.Parent;
                    version.EnsureVisible();
                    var at = new MouseEventArgs(MouseButtons.Right, 1, version.Bounds.X + 2, version.Bounds.Y + 2, 0);
                    // The protected mouse handlers are raised directly, with the click placed
                    // inside the version node's bounds.
                    foreach (var raise in new[] { "OnMouseDown", "OnMouseUp" })
                        typeof(Control).GetMethod(raise, BindingFlags.Instance | BindingFlags.NonPublic).Invoke(tree, new object[] { at });
                    // This runs the restore, which blocks in the modal dialogs until the timer has
                    // answered them; the timer is disposed only after that.
                    Field<ToolStripMenuItem>(form, "restoreToolStripMenuItem").PerformClick();
                }
                form.Close();
            });

            Assert.Equal(damaged ? "File restore failure" : "File restore completed", answer);
            Assert.Equal(damaged ? "my own" : "kept copy", File.ReadAllText(target + ".txt"));
        }

        /// <summary>
        /// Reads a private field by reflection. A private field declared on a base class is not
        /// found through the derived type, so the declaring type can be passed.
        /// </summary>
        private static T Field<T>(object owner, string name, Type type = null) =>
            (T)(type ?? owner.GetType()).GetField(name, BindingFlags.Instance | BindingFlags.NonPublic).GetValue(owner);

        [Fact]
        public void SendLogsBundlesTheLogsTheUserPicks()
        {
            _app.WithAppData(() =>
            {
                var sender = _app.Get<IDesktopLogSender>();
                // Where the program's App.config has log4net write its log.
                var logs = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "CoreData Solutions", "CoreData Desktop");
                Directory.CreateDirectory(logs);
                // The older file's write time is set a day back, which sets it apart from today's
                // log.
                File.WriteAllText(Path.Combine(logs, "CoreData.Desktop.log.1"), "yesterday");
                File.SetLastWriteTime(Path.Combine(logs, "CoreData.Desktop.log.1"), DateTime.Now.AddDays(-1));
                File.WriteAllText(Path.Combine(logs, "CoreData.Desktop.log"), "today");
                string[] picked;
                using (var form = new AdvancedSendLogsForm(sender.LogLocation)) picked = form.SelectedItems;
                // The form picks both logs, newest first.
                Assert.Equal(new[] { "CoreData.Desktop.log", "CoreData.Desktop.log.1" }, picked);

                // Only the first log is sent, so the zip must contain that one entry with today's
                // text.
                var info = sender.PrepareLogInfo(picked.Take(1).ToArray(), "Drive went away");
                Assert.Equal("Logs[CoreData Desktop]: alice@" + _app.ServerUrl, info.Subject);
                using (var zip = ZipFile.OpenRead(info.Attachments.Single()))
                using (var reader = new StreamReader(zip.Entries.Single(e => e.Name == "CoreData.Desktop.log").Open()))
                    Assert.Equal("today", reader.ReadToEnd());
                // The attachment is a temp zip; its folder is removed so later runs start clean.
                Directory.Delete(Path.GetDirectoryName(info.Attachments[0]), true);
            });
        }

        [Fact]
        public void SendLogsToTheLogsLocationWritesTheMailsToThePickupFolder()
        {
            var values = _app.Get<CoreData.Common.Config.IConfigurationReader>();
            _app.WithAppData(() =>
            {
                var sender = _app.Get<IDesktopLogSender>();
                Directory.CreateDirectory(sender.LogLocation);
                File.WriteAllText(Path.Combine(sender.LogLocation, "CoreData.Desktop.log"), "today");
                // OpenFolder makes the sender write mails to a pickup folder instead of sending
                // them. The finally block resets the value so that other tests keep the default.
                values.Write("SendLogsType", CoreData.Common.SendLogsType.OpenFolder);
                values.Write("SendLogEmailTo", "support@127.0.0.1");
                try { sender.SendLogs(this, new[] { "CoreData.Desktop.log" }, "Drive went away"); }
                finally { values.Write("SendLogsType", null); }
                var pickup = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "CoreData Solutions", "CoreData Desktop", "SendLogs");
                // Exactly one mail is expected in the pickup folder; its headers carry the user,
                // the support address, the subject and the zipped log.
                var mail = File.ReadAllText(Directory.GetFiles(pickup, "*.eml").Single());
                Assert.Contains("From: \"alice\" <alice@127.0.0.1>", mail);
                Assert.Contains("To: \"CoreData Support\" <support@127.0.0.1>", mail);
                Assert.Contains("Logs[CoreData Desktop]: alice@" + _app.ServerUrl, mail);
                Assert.Contains("attachment; filename=\"CoreData Desktop_01.zip\"", mail);
            });
        }

        [Fact]
        public void SystemInformationReportReachesTheServer()
        {
            var system = _app.Get<ISystemInformation>();
            // The report is waited on for up to 30 seconds, and the server's request log is read
            // afterwards.
            _app.Get<ISystemInformationReporter>().ReportSystemInformationAsync(_app.ServerUrl).Wait(30000);

            var report = JArray.Parse(_app.Requests()).Single(r => ((string)r["path"]).StartsWith("/api/v2/reporting/systemInfo/"));
            Assert.Equal(200, (int)report["status"]);
            // The report sends its data as query values; each value must equal what
            // ISystemInformation reports.
            var query = HttpUtility.ParseQueryString(new Uri(_app.ServerUrl + ((string)report["path"]).Substring(1)).Query);
            Assert.Equal(new[] { system.WindowsVersion, system.PlatformBitness, system.DotNetVersion }, new[] { query["windowsVersion"], query["platform"], query["dotNetVersion"] });
        }
    }
}
