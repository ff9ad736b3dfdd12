/*
 * Runs each drive job through HTTP on the mounted volume and checks the result on the test server.
 * The helpers read the drive's listing, read the server's node and content by path, and wait for
 * the upload queue to drain, because uploads happen in background tasks after the drive answers.
 * Other tests work on the engine's classes directly: task ordering, commit and rollback of
 * deletes, concurrent node adds, and the recovery store's lookup, deletion and size limit. They
 * also check that the task queue is persisted and loaded again. All tests share one fixture, so
 * each uses its own file names.
 */
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using CoreData.Desktop.Engine.Async;
using CoreData.Desktop.Engine.Async.Persistance;
using CoreData.Desktop.Engine.Async.Tasks;
using CoreData.Desktop.Engine.Filesystem;
using CoreData.Desktop.Engine.Local;
using CoreData.Desktop.Engine.Node.Cache;
using CoreData.Rest.Contracts.Nodes;
using Newtonsoft.Json.Linq;
using Xunit;
using CoreData.Tests.Common;

namespace CoreData.Tests.Engine
{
    /// <summary>The drive sets process-wide variables (CBFS_PORT, XDG_DATA_HOME for a moment), so it runs alone.</summary>
    [CollectionDefinition(nameof(DriveCollection), DisableParallelization = true)]
    public class DriveCollection { }

    /// <summary>Each job through the driver stand-in's kernel side (HTTP on the mounted volume) against the server stand-in.</summary>
    [Collection(nameof(DriveCollection))]
    public class DriveTests : IClassFixture<DriveFixture>
    {
        private readonly DriveFixture _drive;

        public DriveTests(DriveFixture drive) => _drive = drive;

        /// <summary>
        /// MOVE takes its target in destination, either a drive path or a full drive URL.
        /// </summary>
        private (HttpStatusCode Status, string Body) Drive(string method, string path, string body = null, string destination = null) =>
            _drive.Send(method, _drive.DriveUrl + path, body, destination);

        /// <summary>The server's node at a path, or null.</summary>
        private JObject Server(string path)
        {
            // Returns null for any path the server does not have, which the tests use to check
            // deletes and moves.
            var body = _drive.Get(_drive.ServerUrl + "/api/v2/nav" + path);
            return body == null ? null : JObject.Parse(body);
        }

        private string ServerContent(string path) => _drive.Get($"{_drive.ServerUrl}/api/v2/files/{Server(path)["id"]}/content/");

        /// <summary>
        /// Polls until the server has the node and its content matches, since uploads run after the
        /// drive has answered.
        /// </summary>
        private void WaitForServer(string path, string content) =>
            TestHost.WaitFor(() => Server(path) != null && ServerContent(path) == content, $"{path} holding \"{content}\" on the server");

        /// <summary>
        /// Done when the task manager lists no tasks at all, whether queued or delayed.
        /// </summary>
        private void WaitForQueue() => TestHost.WaitFor(() => !_drive.Get<ITaskManager>().GetTasksInfo().Any(), "an empty task queue");

        /// <summary>The drive's listing of a folder: name and attributes.</summary>
        private System.Collections.Generic.Dictionary<string, uint> Listing(string folder) =>
            Drive("GET", folder).Body.Split('\n').Where(l => l.Length > 0).Select(l => l.Split('\t')).ToDictionary(f => f[0], f => uint.Parse(f[2]));

        /// <summary>A new file node at path with the given content (the parent id of /ws/docs), as the drive builds one.</summary>
        private VirtualNode NewFile(string path, string content)
        {
            var node = _drive.Get<IVirtualNodeController>().Create("File", path, Path.GetFileName(path));
            // The parent is always /ws/docs on the server, whatever folder path says.
            node.ParentId = (string)Server("/ws/docs")["id"];
            node.content = new LocalContent(new MemoryStream(Encoding.UTF8.GetBytes(content)), NodeCache.LOCAL_CONTENT_TIMEOUT);
            return node;
        }

        private static string Recovered(ILocalRecoveryStore store, string copy)
        {
            using (var reader = new StreamReader(store.RecoverFile(copy))) return reader.ReadToEnd();
        }

        [Fact]
        public void ListsAFolderAndReadsAFile()
        {
            // 11 is the byte length of "hello drive".
            Assert.Contains("readme.txt\t11\t", Drive("GET", "ws/docs").Body);
            Assert.Equal("hello drive", Drive("GET", "ws/docs/readme.txt").Body);
            Assert.Equal(HttpStatusCode.NotFound, Drive("GET", "ws/docs/nothing.txt").Status);
        }

        [Fact]
        public void WritesANewFileAndANewVersionThatAreUploaded()
        {
            Assert.Equal(HttpStatusCode.Created, Drive("PUT", "ws/docs/new.txt", "fresh content").Status);
            WaitForServer("/ws/docs/new.txt", "fresh content");
            // 13 is the byte length of "fresh content".
            Assert.Contains("new.txt\t13\t", Drive("GET", "ws/docs").Body);
            Assert.Equal("fresh content", Drive("GET", "ws/docs/new.txt").Body);
            // An overwrite answers 204, where the first PUT answered 201.
            Assert.Equal(HttpStatusCode.NoContent, Drive("PUT", "ws/docs/new.txt", "second version").Status);
            WaitForServer("/ws/docs/new.txt", "second version");
        }

        [Fact]
        public void CreatesAFolder()
        {
            Assert.Equal(HttpStatusCode.Created, Drive("MKCOL", "ws/docs/made").Status);
            TestHost.WaitFor(() => (string)Server("/ws/docs/made")?["type"] == "Folder", "the new folder on the server");
            // 0x10 is the directory attribute bit in the listing.
            Assert.Equal(0x10u, Listing("ws/docs")["made"] & 0x10);
        }

        [Fact]
        public void RenamesAndMovesFiles()
        {
            Assert.Equal(HttpStatusCode.Created, Drive("MOVE", "ws/docs/old.txt", destination: "/ws/docs/renamed.txt").Status);
            Assert.Equal(HttpStatusCode.Created, Drive("MOVE", "ws/docs/travel.txt", destination: _drive.DriveUrl + "ws/archive/travel.txt").Status);
            WaitForServer("/ws/docs/renamed.txt", "old name");
            WaitForServer("/ws/archive/travel.txt", "to move");
            Assert.Null(Server("/ws/docs/old.txt"));
            Assert.Null(Server("/ws/docs/travel.txt"));
            Assert.Equal("to move", Drive("GET", "ws/archive/travel.txt").Body);
        }

        [Fact]
        public void AMoveThatRenamesQueuesNoSecondRename()
        {
            Assert.Equal(HttpStatusCode.Created, Drive("MOVE", "ws/docs/trip.txt", destination: "/ws/archive/voyage.txt").Status);
            // The cross-folder move also renames, yet no separate rename task is queued for the
            // old path.
            Assert.Empty(_drive.Get<ITaskManager>().GetTasksInfo<RenameFileTask>(t => t.SrcFileName == "/ws/docs/trip.txt"));
            WaitForServer("/ws/archive/voyage.txt", "to move and rename");
        }

        [Fact]
        public void DeletesAFile()
        {
            Assert.Equal(HttpStatusCode.NoContent, Drive("DELETE", "ws/docs/gone.txt").Status);
            TestHost.WaitFor(() => Server("/ws/docs/gone.txt") == null, "the delete on the server");
            Assert.DoesNotContain("gone.txt", Drive("GET", "ws/docs").Body);
        }

        [Fact]
        public void AFileDeletedBeforeItsUploadRanStaysDeleted()
        {
            Assert.Equal(HttpStatusCode.Created, Drive("PUT", "ws/docs/brief.txt", "short-lived").Status);
            Assert.Equal(HttpStatusCode.NoContent, Drive("DELETE", "ws/docs/brief.txt").Status);
            // Creating another file commits the pending delete at once, while the upload still waits.
            Assert.Equal(HttpStatusCode.Created, Drive("PUT", "ws/docs/after.txt", "next").Status);
            WaitForServer("/ws/docs/after.txt", "next");
            WaitForQueue();
            Assert.Null(Server("/ws/docs/brief.txt"));
        }

        [Fact]
        public void ARenamedFileStaysListedUnderItsNewName()
        {
            Assert.Equal(HttpStatusCode.Created, Drive("PUT", "ws/docs/named.txt", "named twice").Status);
            WaitForServer("/ws/docs/named.txt", "named twice");
            WaitForQueue();
            Assert.Contains("named.txt", Listing("ws/docs").Keys);
            // The file is fully uploaded before the first rename, and each rename must show at
            // once in the listing under the new name.
            Assert.Equal(HttpStatusCode.Created, Drive("MOVE", "ws/docs/named.txt", destination: "/ws/docs/named1.txt").Status);
            Assert.Contains("named1.txt", Listing("ws/docs").Keys);
            WaitForServer("/ws/docs/named1.txt", "named twice");
            Assert.Equal(HttpStatusCode.Created, Drive("MOVE", "ws/docs/named1.txt", destination: "/ws/docs/named2.txt").Status);
            Assert.Contains("named2.txt", Listing("ws/docs").Keys);
            // After the second rename the intermediate name must not come back into the listing.
            Assert.DoesNotContain("named1.txt", Listing("ws/docs").Keys);
        }

        [Fact]
        public void ACommitOfDeletesIgnoresADeleteRolledBackMeanwhile()
        {
            // The delete's continuations run on a scheduler the test holds, so the rollback lands while the commit waits.
            var held = new ConcurrentExclusiveSchedulerPair().ExclusiveScheduler;
            var coreFs = _drive.Get<ICoreFS>();
            // The delete is queued with a delay of ten minutes from a task on the exclusive
            // scheduler, so it never runs by its timer. Its continuations are tied to that
            // scheduler.
            Task.Factory.StartNew(() => _drive.Get<ITaskManager>().QueueDelayed(new DeleteFileTask(coreFs.GetNode("/ws/docs/kept.txt")), 600000),
                CancellationToken.None, TaskCreationOptions.None, held).Wait();
            // Commit and rollback run in one task on the exclusive scheduler. Continuations of the
            // commit cannot run until this task returns, so the rollback is certain to come first.
            var commit = Task.Factory.StartNew(() =>
            {
                var pending = coreFs.CommitDeleteAsync("/ws/docs/kept.txt");
                coreFs.RollbackDelete("/ws/docs/kept.txt");
                return pending;
            }, CancellationToken.None, TaskCreationOptions.None, held).Unwrap();
            Assert.True(commit.Wait(60000));
            // The file's content is still on the server, so the commit skipped the rolled-back
            // delete.
            Assert.Equal("rolled back", ServerContent("/ws/docs/kept.txt"));
        }

        [Fact]
        public void AFailedUploadKeepsItsCopyInTheRecoveryStore()
        {
            // Reading the file through the drive loads its node before the server copy is removed
            // behind its back.
            Drive("GET", "ws/docs/lost.txt");
            Assert.Equal(HttpStatusCode.OK, _drive.Send("DELETE", $"{_drive.ServerUrl}/api/v2/docs/{Server("/ws/docs/lost.txt")["id"]}/").Status);
            // The drive accepts the write, but the upload then fails because the server no longer
            // has the file.
            Assert.Equal(HttpStatusCode.NoContent, Drive("PUT", "ws/docs/lost.txt", "second").Status);
            WaitForQueue();
            var store = _drive.Get<ILocalRecoveryStore>();
            // The failed upload leaves a copy of "second" in the recovery store.
            var copy = store.LatestRecoveryStoreFilepath("/ws/docs/lost.txt");
            Assert.NotNull(copy);
            Assert.Equal("second", Recovered(store, copy));
        }

        [Fact]
        public void RenamesWaitingOnUploadsQueuedLaterDoNotHoldEveryPermit()
        {
            WaitForQueue();
            var tasks = _drive.Get<ITaskManager>();
            // Four files are built in memory; none of them exists on the server yet.
            var nodes = Enumerable.Range(0, 4).Select(i => NewFile($"/ws/docs/chain{i}.txt", "chained " + i)).ToArray();
            // Each rename takes one of the four permits and waits on its upload, which starts a moment later.
            foreach (var node in nodes) tasks.QueueDelayed(new UploadFileTask(node), 1000);
            // The renames are queued at once, while their uploads wait their one-second delay. All
            // four must complete, so a waiting rename may not keep the uploads from running.
            for (var i = 0; i < nodes.Length; i++) tasks.QueueTask(new RenameFileTask(nodes[i], nodes[i].Path, $"/ws/docs/chained{i}.txt"));
            for (var i = 0; i < nodes.Length; i++) WaitForServer($"/ws/docs/chained{i}.txt", "chained " + i);
        }

        [Fact]
        public void ALocalFileMovedToAnotherFolderIsCreatedThere()
        {
            // A file name that starts with "~" is written, then moved to another folder.
            Assert.Equal(HttpStatusCode.Created, Drive("PUT", "ws/docs/~moving.txt", "moved away").Status);
            Assert.Equal(HttpStatusCode.Created, Drive("MOVE", "ws/docs/~moving.txt", destination: "/ws/archive/moved.txt").Status);
            WaitForServer("/ws/archive/moved.txt", "moved away");
            // The file must be created under its new name in the target folder only.
            Assert.Null(Server("/ws/docs/moved.txt"));
        }

        [Fact]
        public void AddingNodesUnderNewParentsFromTwoThreadsKeepsBoth()
        {
            var store = _drive.Get<ILocalStore>();
            var controller = _drive.Get<IVirtualNodeController>();
            const int parents = 20000;
            // The barrier sets both threads off together for each new parent, so both add a child
            // under the same missing parent at the same moment, 20,000 times.
            var together = new System.Threading.Barrier(2);
            System.Exception failure = null;
            var threads = new[] { "a", "b" }.Select(name => new System.Threading.Thread(() =>
            {
                for (var i = 0; i < parents; i++)
                {
                    together.SignalAndWait();
                    try { store.AddUpdateNode(controller.Create("File", $"/race/p{i}/{name}", name)); }
                    catch (System.Exception e) { failure = e; }
                }
            })).ToArray();
            foreach (var thread in threads) thread.Start();
            foreach (var thread in threads) thread.Join();
            Assert.Null(failure);
            // Both children must be kept under every parent.
            Assert.All(Enumerable.Range(0, parents), i => Assert.Equal(2, store.GetNodeChildren($"/race/p{i}").Count));
        }

        [Fact]
        public void TheRecoveryStoreFindsAndDeletesOnlyAFilesOwnCopies()
        {
            var store = _drive.Get<ILocalRecoveryStore>();
            // NewFile gives every node the parent id of /ws/docs, but the store keys its copies by
            // the node's path.
            string Add(string path, string content) => store.AddFile(NewFile(path, content));
            Add("/ws/keep/report.doc", "doc");
            var own = Add("/ws/keep/report.txt", "report");
            var suffix = Add("/ws/keep/old-report.txt", "old");
            var sub = Add("/ws/keep/sub/report.txt", "sub");
            var sibling = Add("/ws/keeper/report.txt", "sibling");

            Assert.Equal("report", Recovered(store, store.LatestRecoveryStoreFilepath("/ws/keep/report.txt")));
            Assert.Equal("doc", Recovered(store, store.LatestRecoveryStoreFilepath("/ws/keep/report.doc")));
            // A path that only starts like a stored one is not found.
            Assert.Null(store.LatestRecoveryStoreFilepath("/ws/keep/reporting.txt"));

            // Deleting by path must remove only that path's copy, not copies whose paths share its
            // name as a suffix, sit in a subfolder, or are in a folder with a longer name.
            store.DeleteFile(NewFile("/ws/keep/report.txt", ""));
            Assert.False(File.Exists(own));
            Assert.True(File.Exists(suffix) && File.Exists(sub) && File.Exists(sibling));
        }

        [Fact]
        public void AFullRecoveryStoreEvictsItsOldestCopy()
        {
            // A store of its own with a 2,500-byte limit, opened in its own folder so that the
            // shared store is left as it is.
            var store = new LocalRecoveryStore { MaxStoreSize = 2500 };
            _drive.WithDataHome(Path.Combine(_drive.Temp, "small"), () => store.Initialize(DriveFixture.User + ":" + DriveFixture.Password));
            var body = new string('x', 1000);
            // Named in the order they are added, should two copies share a timestamp.
            var copies = new[] { "copy1.txt", "copy2.txt", "copy3.txt", "copy4.txt" }.Select(name =>
            {
                var copy = store.AddFile(NewFile("/ws/docs/" + name, body));
                // The first copy is deleted as soon as the second is added, so it is gone before
                // the limit matters.
                if (name == "copy2.txt") store.DeleteFile(NewFile("/ws/docs/copy1.txt", ""));
                return copy;
            }).ToArray();
            // Room for two: adding the fourth evicts the second, the oldest left.
            Assert.Equal(new[] { false, false, true, true }, copies.Select(File.Exists));
        }

        [Fact]
        public void TheTaskQueuePersistsAndReloads()
        {
            WaitForQueue();
            var node = NewFile("/ws/docs/queued.txt", "from the queue");
            // A recovery copy is stored before the upload is queued.
            Assert.NotNull(_drive.Get<ILocalRecoveryStore>().AddFile(node));
            var tasks = _drive.Get<ITaskManager>();
            // The ten-minute delay keeps the upload queued, so it is persisted but does not run.
            var delayed = tasks.QueueDelayed(new UploadFileTask(node), 600000);

            // The persisted queue already holds the delayed upload, and it can be loaded as a new
            // task.
            var loaded = _drive.Get<ITaskPersistor>().Load().OfType<UploadFileTask>().Single(t => t.Node.Path == node.Path);
            delayed.Cts.Cancel();
            delayed.DelayCts.Cancel();
            // Cancelling both tokens ends the delayed task with an exception, and the task leaves
            // the persisted queue.
            Assert.ThrowsAny<System.AggregateException>(() => delayed.Task.Wait(60000));
            Assert.Empty(_drive.Get<ITaskPersistor>().Load());

            // Queuing the loaded copy uploads the file as if after a restart.
            tasks.QueueTask(loaded);
            WaitForServer("/ws/docs/queued.txt", "from the queue");
        }
    }
}
