using System.Linq;
using System.Net;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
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
            Assert.Equal(BackendVerifyResultStatus.AuthenticationFailed, _f.SignIn("wrong"));
            Assert.Null(_f.Verifier.Connection);
            Assert.Equal(BackendVerifyResultStatus.Authenticated, _f.SignIn(StandInServer.Password));
            Assert.Same(Backend, _f.Verifier.Connection.Backend);
            Assert.True(_f.Verifier.IsConnected());
        }

        [Fact]
        public async Task ListingGivesTheFoldersChildren()
        {
            var nodes = await Backend.GetChildrenByVirtualPathAsync("/ws/list", CancellationToken.None);
            Assert.Equal(new[] { "/ws/list/a.txt File", "/ws/list/b.txt File", "/ws/list/sub Folder" },
                nodes.Select(n => n.Path + " " + n.Type).OrderBy(s => s));
            Assert.Null(_f.Node("/ws/list/none.txt"));
        }

        [Fact]
        public async Task UploadedContentDownloadsByVersion()
        {
            var id = await _f.Upload(_f.Node("/ws/uploads").Id, "new.txt", "first");
            var node = _f.Node("/ws/uploads/new.txt");
            Assert.Equal(id, node.Id);
            Assert.Equal(RestFixture.Md5("second"), await Backend.SetFileContentAsync(id, node.SnapshotId, "new.txt", false, RestFixture.Content("second"), CancellationToken.None, null));
            Assert.Equal("second", await _f.Download(id));
            Assert.Equal("first", await _f.Download(id, node.Version));
        }

        [Fact]
        public async Task RenameRefusesATakenNameAndChangesTheName()
        {
            var file = _f.Node("/ws/rename/old.txt");
            var conflict = await Assert.ThrowsAsync<WebException>(() => Backend.RenameDocumentAsync(file.Id, file.SnapshotId, RenameDocumentType.File, "taken.txt"));
            Assert.Equal(HttpStatusCode.Conflict, ((HttpWebResponse)conflict.Response).StatusCode);

            await Backend.RenameDocumentAsync(file.Id, file.SnapshotId, RenameDocumentType.File, "new.txt");
            Assert.Null(_f.Node("/ws/rename/old.txt"));
            Assert.Equal(file.Id, _f.Node("/ws/rename/new.txt").Id);
        }

        [Fact]
        public void MoveTakesADocumentIntoAnotherFolderUnderANewName()
        {
            var file = _f.Node("/ws/move/travel.txt");
            var dest = _f.Node("/ws/move/dest");
            Assert.True(Backend.MoveDocument(file.Id, dest.Id, "moved.txt"));
            Assert.Null(_f.Node("/ws/move/travel.txt"));
            Assert.Equal(file.Id, _f.Node("/ws/move/dest/moved.txt").Id);
            Assert.False(Backend.MoveDocument(_f.Node("/ws/move/stay.txt").Id, dest.Id, "keep.txt"));
        }

        [Fact]
        public async Task DeleteRefusesAFolderThatIsNotEmpty()
        {
            var folderId = await Backend.CreateFolderAsync(_f.Node("/ws").Id, "trash");
            var fileId = await _f.Upload(folderId, "junk.txt", "junk");

            var refused = await Backend.DeleteDocumentAsync(folderId, false);
            Assert.Equal(Status.Error, refused.Status);
            Assert.Equal(HttpStatusCode.Conflict, refused.ResponseCode);
            Assert.Contains("not empty", refused.ErrorMessage);

            var deleted = await Backend.DeleteDocumentAsync(fileId, false);
            Assert.True(deleted.Status == Status.OK, deleted.ErrorMessage);
            Assert.Null(_f.Node("/ws/trash/junk.txt"));
            Backend.RestoreDocument(fileId);
            Assert.Equal(fileId, _f.Node("/ws/trash/junk.txt").Id);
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
            Assert.True(_f.Backend.UseDirectUpload);
            var id = await _f.Upload(_f.Node("/ws/uploads").Id, "direct.txt", "blob one");
            var node = _f.Node("/ws/uploads/direct.txt");
            Assert.Equal(id, node.Id);
            Assert.Equal(RestFixture.Md5("blob two"), await _f.Backend.SetFileContentAsync(id, node.SnapshotId, "direct.txt", false, RestFixture.Content("blob two"), CancellationToken.None, null));
            Assert.Equal("blob two", await _f.Download(id));
            Assert.Equal("blob one", await _f.Download(id, node.Version));

            var log = _f.Requests();
            Assert.Equal(2, Regex.Matches(log, "\"PUT\",\"path\":\"/_blob/[^\"]*\",\"status\":2").Count);
        }
    }
}
