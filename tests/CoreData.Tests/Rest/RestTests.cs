/*
 * Integration tests of the REST backend against RestFixture's local server. All tests in a class
 * share one seeded tree and one signed-in client, so each test either only reads the seed or
 * writes under names no other test uses. The Serial collection keeps these classes from running
 * alongside other members of that collection. DirectUploadTests repeats an upload and an overwrite
 * against the direct-upload server, then counts the blob PUTs in the server's request log.
 */
using System;
using System.Linq;
using System.Net;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using CoreData.Common.Config;
using CoreData.Rest;
using CoreData.Rest.Backend;
using Xunit;

namespace CoreData.Tests.Rest
{
    [Collection("Serial")]
    public class RestTests : IClassFixture<RestFixture>
    {
        private readonly RestFixture _f;
        public RestTests(RestFixture fixture) => _f = fixture;
        private ICoreDataBackend Backend => _f.Backend;

        [Fact]
        public void SignInTakesTheRightPasswordOnly()
        {
            // A wrong password must fail and clear the connection. Signing in again with the right
            // one restores it, so later tests still run authenticated.
            Assert.Equal(BackendVerifyResultStatus.AuthenticationFailed, _f.SignIn("wrong"));
            Assert.Null(_f.Verifier.Connection);
            Assert.Equal(BackendVerifyResultStatus.Authenticated, _f.SignIn(StandInServer.Password));
            // The verifier's connection must carry the very backend instance that the container
            // hands out.
            Assert.Same(Backend, _f.Verifier.Connection.Backend);
            Assert.True(_f.Verifier.IsConnected());
        }

        [Fact]
        public async Task ListingGivesTheFoldersChildren()
        {
            var nodes = await Backend.GetChildrenByVirtualPathAsync("/ws/list", CancellationToken.None);
            // Only the actual side is sorted, so the server's listing order does not matter. sub
            // is the empty folder from the seed.
            Assert.Equal(new[] { "/ws/list/a.txt File", "/ws/list/b.txt File", "/ws/list/sub Folder" },
                nodes.Select(n => n.Path + " " + n.Type).OrderBy(s => s));
            // A missing path yields null rather than an exception.
            Assert.Null(_f.Node("/ws/list/none.txt"));
        }

        [Fact]
        public async Task UploadedContentDownloadsByVersion()
        {
            var id = await _f.Upload(_f.Node("/ws/uploads").Id, "new.txt", "first");
            var node = _f.Node("/ws/uploads/new.txt");
            // Overwrites with "second" using the snapshot read after the upload. The version taken
            // from that node must still read "first".
            await Backend.SetFileContentAsync(id, node.SnapshotId, "new.txt", false, RestFixture.Content("second"), CancellationToken.None, null);
            Assert.Equal("first", await _f.Download(id, node.Version));
        }

        [Fact]
        public void MoveAnswersFalseWhenTheNameIsTaken()
        {
            // dest already holds keep.txt from the seed, so the move reports false rather than
            // throwing.
            Assert.False(Backend.MoveDocument(_f.Node("/ws/move/stay.txt").Id, _f.Node("/ws/move/dest").Id, "keep.txt"));
        }

        [Fact]
        public async Task MoveKeepsANameWithAmpersandHashAndSpaceAndTheCheckFindsItUnchanged()
        {
            var id = await _f.Upload(_f.Node("/ws/uploads").Id, "notes.txt", "notes");
            // The new name contains &, # and a space, each of which changes a URL if sent
            // unescaped. The lookup by path must find the same id afterwards.
            Assert.True(Backend.MoveDocument(id, _f.Node("/ws/move/dest").Id, "Q&A #2.txt"));
            Assert.Equal(id, _f.Node("/ws/move/dest/Q&A #2.txt")?.Id);
            // The reference time is one second after now, so the just-moved file must count as
            // unchanged since then.
            Assert.False(Backend.IsModifiedSince(id, "/ws/move/dest/Q&A #2.txt", DateTime.Now.AddSeconds(1)));
        }

        [Fact]
        public async Task ACallWithABodySendsItAgainWhenRetriedAfterSigningInAgain()
        {
            var parent = _f.Node("/ws/uploads").Id;
            // The client last signed in with an old password; the settings now hold the right one.
            void SignedInWithAnOldPassword()
            {
                Assert.Equal(BackendVerifyResultStatus.AuthenticationFailed, _f.SignIn("old"));
                _f.Container.Get<IConfiguration>().Password = StandInServer.Password;
            }

            SignedInWithAnOldPassword();
            // Each call runs from that failed state: a raw synchronous POST with a JSON body, then
            // an async folder create, then a file upload.
            using (Backend.Client.HttpRequest(HttpMethod.POST, _f.Url + "api/v2/folders/", Backend.Context, RestFixture.Content("{\"Title\": \"sync\", \"Parent\": \"" + parent + "\"}"), "application/json")) { }
            SignedInWithAnOldPassword();
            await Backend.CreateFolderAsync(parent, "async");
            SignedInWithAnOldPassword();
            using (await Backend.Client.UploadFileAsync(_f.Url + "api/v2/files/", parent, null, "retried", "retried.txt", RestFixture.Content("retried"), Backend.Context, CancellationToken.None, null)) { }
            // Reading back "retried" shows that the retried upload sent the whole body, not an
            // already-read stream.
            Assert.Equal("retried", await _f.Download(_f.Node("/ws/uploads/retried.txt").Id));
            Assert.NotNull(_f.Node("/ws/uploads/sync"));
            Assert.NotNull(_f.Node("/ws/uploads/async"));
        }

        [Fact]
        public async Task DeleteRefusesAFolderThatIsNotEmpty()
        {
            var folderId = await Backend.CreateFolderAsync(_f.Node("/ws").Id, "trash");
            await _f.Upload(folderId, "junk.txt", "junk");

            // With false as the second argument, the server's 409 Conflict comes back as an Error
            // result carrying the message, not as an exception.
            var refused = await Backend.DeleteDocumentAsync(folderId, false);
            Assert.Equal(Status.Error, refused.Status);
            Assert.Equal(HttpStatusCode.Conflict, refused.ResponseCode);
            Assert.Contains("not empty", refused.ErrorMessage);
        }
    }

    [Collection("Serial")]
    public class DirectUploadTests : IClassFixture<DirectUploadFixture>
    {
        private readonly DirectUploadFixture _f;
        public DirectUploadTests(DirectUploadFixture fixture) => _f = fixture;

        [Fact]
        public async Task ContentGoesToThePresignedUrlWhenTheServerOffersIt()
        {
            // The backend must have switched to direct upload because the server offers it.
            Assert.True(_f.Backend.UseDirectUpload);
            var id = await _f.Upload(_f.Node("/ws/uploads").Id, "direct.txt", "blob one");
            var node = _f.Node("/ws/uploads/direct.txt");
            Assert.Equal(id, node.Id);
            // The overwrite returns the MD5 of the new content, which must match the hash computed
            // locally.
            Assert.Equal(RestFixture.Md5("blob two"), await _f.Backend.SetFileContentAsync(id, node.SnapshotId, "direct.txt", false, RestFixture.Content("blob two"), CancellationToken.None, null));
            Assert.Equal("blob two", await _f.Download(id));
            // The version captured after the first upload still reads the first blob.
            Assert.Equal("blob one", await _f.Download(id, node.Version));

            var log = _f.Requests();
            // The pattern counts PUTs on /_blob/ paths whose status starts with 2. There must be
            // exactly two: the upload and the overwrite.
            Assert.Equal(2, Regex.Matches(log, "\"PUT\",\"path\":\"/_blob/[^\"]*\",\"status\":2").Count);
        }
    }
}
