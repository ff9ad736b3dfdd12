// Stand-in for the document server: the REST requests the client makes (api/v2, api/v3, api/auth) and the blob store.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;

namespace CoreDataServer
{
    public partial class Server
    {
        private const string DigestHeader = "X-Coredata-fields-filedigest";

        /// <summary>A blob announced by a presigned upload URL; Data is set once the client has PUT it.</summary>
        private class Blob
        {
            public long Length;
            public byte[] Data;
        }

        private readonly ConcurrentDictionary<string, Blob> _blobs = new ConcurrentDictionary<string, Blob>();

        private Reply Route(Request r)
        {
            string[] a;
            // Open to anyone: the connectivity check, the system-info report, blob uploads (signed URL), the update feed.
            if (r.Is("GET", "generate_204")) return Reply.Empty(204);
            if (r.Is("GET", "_requests")) return Requests();
            if (r.Is("GET", "api/v2/reporting/systemInfo")) return SystemInfo(r);
            if (r.Is("PUT", "_blob/*", out a)) return PutBlob(r, a[0]);
            if (r.Segments.Length > 0 && r.Segments[0] == "updates") return Updates(r);
            if (r.Segments.Length == 0 || r.Segments[0] == "accounts") return Account(r);

            if (r.User == null)
            {
                if (r.Segments[0] == "api") return Reply.Error(401, r.BadCredentials ? "Wrong user name or password" : "Sign-in required");
                return Reply.Redirect(r.BaseUrl + "accounts/login/?next=" + Uri.EscapeDataString(r.Path + "/"));
            }
            if (r.Segments[0] != "api") return Page(r);

            lock (_tree.Lock)
            {
                if (r.Is("GET", "api/auth/validate")) return Validate(r);
                if (r.Method == "GET" && r.Segments.Length >= 4 && r.Segments[1] == "v2" && r.Segments[2] == "nav")
                {
                    // api/v2/nav/dir{path} lists a folder; api/v2/nav{path} answers the node itself.
                    var listing = r.Segments[3] == "dir";
                    var node = _tree.ByPath(r.Segments.Skip(listing ? 4 : 3));
                    if (!listing) return NodeReply(node);
                    return Reply.Json(new { items = _tree.Children(node).Select(NodeJson).ToList() }, 200, node.Type);
                }
                if (r.Is("GET", "api/v2/nav")) return NodeReply(_tree.Root);
                if (r.Is("GET", "api/v2/docs/*", out a)) return DocumentJson(_tree.Get(a[0]));
                if (r.Is("DELETE", "api/v2/docs/*", out a)) { var n = _tree.Get(a[0]); _tree.Delete(n); return Reply.Json(new { id = n.Id, deleted = true }, 200, n.Type); }
                if (r.Is("GET", "api/v2/docs/*/target", out a)) return NodeReply(_tree.Get(a[0]));
                if (r.Is("GET", "api/v2/docs/*/modifiedsince", out a)) return ModifiedSince(r, a[0]);
                if (r.Is("PUT", "api/v2/docs/*/move", out a))
                {
                    var node = _tree.Get(a[0]);
                    _tree.Move(node, Escape(r.Q("parent")), Escape(r.Q("name")));
                    return NodeReply(node);
                }
                if (r.Is("POST", "api/v2/docs/*/restore", out a))
                {
                    var node = _tree.Get(a[0], true);
                    _tree.Restore(node);
                    return NodeReply(node, 201);
                }
                if (r.Is("POST", "api/v2/files")) return CreateFile(r);
                if (r.Is("GET", "api/v2/files")) return FindMails(r);
                if (r.Is("POST", "api/v2/files/upload")) return UploadMail(r);
                if (r.Is("PUT", "api/v2/files/*", out a)) return Rename(r, a[0], false);
                if (r.Is("PUT", "api/v2/folders/*", out a)) return Rename(r, a[0], true);
                if (r.Is("GET", "api/v2/files/*/content", out a)) return Download(r, a[0]);
                if (r.Is("PUT", "api/v2/files/*/content", out a)) return SetContent(r, a[0]);
                if (r.Is("POST", "api/v2/folders")) return CreateFolder(r);
                if (r.Is("GET", "api/v2/version")) return Versions();
                if (r.Is("GET", "api/v2/token")) return Token(r);
                if (r.Is("GET", "api/v3/capabilities")) return Reply.Json(new { features = Features() });
                if (r.Is("POST", "api/v3/blob/presigned-upload-url")) return PresignedUrl(r);
                if (r.Segments.Length >= 4 && r.Segments[1] == "v2" && r.Segments[2] == "user" && r.Segments[3] == "projects") return ProjectLists(r);
            }
            return Reply.Error(404, $"No such resource: {r.Method} {r.Path}/");
        }

        /// <summary>Basic credentials (or an existing session) are valid: the answer sets the session cookie.</summary>
        private Reply Validate(Request r)
        {
            var reply = Reply.Json(new { user = r.User }, 200, "session");
            if (r.SessionId == null)
            {
                var session = NewSession(r.User);
                // The client counts a Basic sign-in by this cookie's path; the cookie for "/" lets web pages share it.
                reply.With("Set-Cookie", $"sessionid={session}; Path=/api/auth/; HttpOnly")
                     .With("Set-Cookie", $"sessionid={session}; Path=/; HttpOnly");
            }
            return reply;
        }

        private List<string> Features() => _directUpload ? new List<string> { "FEATURE_DIRECT_UPLOAD" } : new List<string>();

        // ---- documents --------------------------------------------------------------------------------------------

        /// <summary>A node as CoreData.Rest's VirtualNodeSerializer reads it (access 3 = read and write; no attribute bits kept).</summary>
        private Dictionary<string, object> NodeJson(Node node)
        {
            var version = node.Current;
            return new Dictionary<string, object>
            {
                ["id"] = node.Id,
                ["parent_id"] = node.ParentId,
                ["path"] = _tree.PathOf(node),
                ["name"] = node.Name,
                ["title"] = node.Title,
                ["type"] = node.Type,
                ["version"] = version?.Number.ToString(CultureInfo.InvariantCulture),
                ["snapshot_id"] = version?.SnapshotId,
                ["digest"] = version?.Digest,
                ["size"] = version?.Data.LongLength ?? 0,
                ["access"] = 3,
                ["attributes"] = 0,
                ["virtual"] = false,
                ["created"] = node.Created,
                ["modified"] = version?.Created ?? node.Modified,
                ["node_modified"] = node.Modified,
            };
        }

        private Reply NodeReply(Node node, int status = 200) => Reply.Json(NodeJson(node), status, node.Type);

        private Reply DocumentJson(Node node)
        {
            var json = NodeJson(node);
            json["filename"] = node.Name;
            json["versions"] = node.Versions.Select(v => new { version = v.Number, snapshot_id = v.SnapshotId, size = v.Data.Length, digest = v.Digest, created = v.Created, author = v.Author }).ToList();
            return Reply.Json(json, 200, node.Type);
        }

        private Reply ModifiedSince(Request r, string id)
        {
            var node = _tree.Get(id);
            var since = ParseDate(Escape(r.Q("since")));
            var vpath = Escape(r.Q("vpath"));
            // A node no longer at the path the client knows has changed for it, whatever the time.
            var moved = !string.IsNullOrEmpty(vpath) && !string.Equals(vpath.TrimEnd('/'), _tree.PathOf(node).TrimEnd('/'), StringComparison.OrdinalIgnoreCase);
            return Reply.Json(new Dictionary<string, bool> { ["result"] = moved || _tree.ModifiedSince(node, since) }, 200, node.Type);
        }

        private static DateTime ParseDate(string text)
        {
            if (string.IsNullOrEmpty(text)) throw new HttpError(400, "since is missing");
            var formats = new[] { "yyyyMMdd'T'HHmmss'Z'", "yyyyMMddHHmmss", "yyyy-MM-dd'T'HH:mm:ss.FFFFFFFK", "yyyy-MM-dd HH:mm:ss.FFFFFFFK" };
            const DateTimeStyles styles = DateTimeStyles.AssumeLocal | DateTimeStyles.AdjustToUniversal;
            if (DateTime.TryParseExact(text, formats, CultureInfo.InvariantCulture, styles, out var date) ||
                DateTime.TryParse(text, CultureInfo.InvariantCulture, styles, out date))
                return date;
            if (long.TryParse(text, out var seconds)) return DateTimeOffset.FromUnixTimeSeconds(seconds).UtcDateTime;
            throw new HttpError(400, $"'{text}' is not a date");
        }

        private Reply Download(Request r, string id)
        {
            var node = _tree.Get(id);
            var ver = Escape(r.Q("ver"));
            var version = string.IsNullOrEmpty(ver) ? node.Current : node.Versions.FirstOrDefault(v => v.Number.ToString() == ver || v.SnapshotId == ver);
            if (version == null) throw new HttpError(404, $"'{node.Name}' has no version {ver}");
            return new Reply { ContentType = "application/octet-stream", Body = version.Data, DocType = node.Type }
                .With(DigestHeader, version.Digest);
        }

        /// <summary>New file: multipart with parent, filename, title and the file part "content", or blob_name and digest.</summary>
        private Reply CreateFile(Request r)
        {
            var form = Multipart(r);
            if (!form.TryGetValue("parent", out var parent)) throw new HttpError(400, "parent is missing");
            if (!form.TryGetValue("filename", out var filename)) throw new HttpError(400, "filename is missing");
            form.TryGetValue("title", out var title);
            var data = form.TryGetValue("blob_name", out var blobName)
                ? TakeBlob(blobName.Text, form.TryGetValue("digest", out var digest) ? digest.Text : null)
                : form.TryGetValue("content", out var content) ? content.Data : throw new HttpError(400, "content is missing");
            var node = _tree.CreateFile(parent.Text, filename.Text, title?.Text, data, r.User);
            return NodeReply(node, 201).With("Location", $"{r.BaseUrl}api/v2/files/{node.Id}/").With(DigestHeader, node.Current.Digest);
        }

        /// <summary>New content for a file: the body, or (blob_name, digest) of a blob uploaded before.</summary>
        private Reply SetContent(Request r, string id)
        {
            var node = _tree.Get(id);
            if (!node.IsFile) throw new HttpError(400, $"Document '{id}' is not a file");
            _tree.CheckSnapshot(node, Escape(r.Q("snapshot_id")));
            var blobName = Escape(r.Q("blob_name"));
            var data = blobName != null ? TakeBlob(blobName, Escape(r.Q("digest"))) : r.Body;
            var version = _tree.AddVersion(node, data, r.User);
            return NodeReply(node).With(DigestHeader, version.Digest);
        }

        private Reply Rename(Request r, string id, bool folder)
        {
            var node = _tree.Get(id);
            if (node.IsFile == folder) throw new HttpError(400, $"Document '{id}' is not a {(folder ? "folder" : "file")}");
            _tree.CheckSnapshot(node, Escape(r.Q("snapshot_id")));
            var json = ParseObject(r);
            var title = Field(json, "Title");
            var name = folder ? title : Field(json, "Filename") ?? title;
            _tree.Rename(node, name, title);
            return Reply.Empty(204, node.Type);
        }

        private Reply CreateFolder(Request r)
        {
            var json = ParseObject(r);
            var node = _tree.CreateFolder(Field(json, "Parent"), Field(json, "Title"));
            return NodeReply(node, 201).With("Location", $"{r.BaseUrl}api/v2/folders/{node.Id}");
        }

        /// <summary>The API version and this server's build; it names no minimum client version, so every client is supported.</summary>
        private Reply Versions() => Reply.Json(new Dictionary<string, string>
        {
            ["api"] = "2", ["server"] = typeof(Server).Assembly.GetName().Version.ToString(),
        });

        /// <summary>A new API token for the signed-in user, accepted afterwards as "Authorization: Token ...".</summary>
        private Reply Token(Request r)
        {
            var token = RandomHex(20);
            _tokens[token] = r.User;
            return Reply.Json(new Dictionary<string, string> { ["token"] = token }, 200, "token");
        }

        // ---- direct upload ----------------------------------------------------------------------------------------

        private Reply PresignedUrl(Request r)
        {
            if (!long.TryParse(r.Q("content_length"), out var length) || length < 0) throw new HttpError(400, "content_length is missing");
            var name = Guid.NewGuid().ToString("N");
            var expires = DateTimeOffset.UtcNow.AddHours(1).ToUnixTimeSeconds();
            _blobs[name] = new Blob { Length = length };
            var url = $"{r.BaseUrl}_blob/{name}?length={length}&expires={expires}&signature={Sign($"{name}|{length}|{expires}")}";
            return Reply.Json(new Dictionary<string, object>
            {
                ["presigned_url"] = url, ["blob_name"] = name, ["content_length"] = length,
                ["content_type"] = Escape(r.Q("content_type")) ?? "application/octet-stream", ["expires"] = expires,
            }, 200, "blob");
        }

        /// <summary>The PUT to a presigned URL: the signature stands for the sign-in; the length must be the one announced.</summary>
        private Reply PutBlob(Request r, string name)
        {
            long.TryParse(r.Q("expires"), out var expires);
            if (!_blobs.TryGetValue(name, out var blob) || r.Q("signature") != Sign($"{name}|{r.Q("length")}|{expires}") || r.Q("length") != blob.Length.ToString())
                return Reply.Error(403, "The upload URL is not valid");
            if (DateTimeOffset.UtcNow.ToUnixTimeSeconds() > expires) return Reply.Error(403, "The upload URL has expired");
            if (r.Body.LongLength != blob.Length) return Reply.Error(400, $"Expected {blob.Length} bytes, got {r.Body.LongLength}");
            blob.Data = r.Body;
            return Reply.Empty(201).With("ETag", "\"" + DocumentTree.Md5Hex(r.Body) + "\"");
        }

        /// <summary>The content of an uploaded blob, which is used up; the digest (MD5, hex or base64) must match it.</summary>
        private byte[] TakeBlob(string name, string digest)
        {
            if (!_blobs.TryGetValue(name, out var blob) || blob.Data == null) throw new HttpError(400, $"Blob '{name}' has not been uploaded");
            var hex = DocumentTree.Md5Hex(blob.Data);
            var base64 = Convert.ToBase64String(Enumerable.Range(0, 16).Select(i => Convert.ToByte(hex.Substring(i * 2, 2), 16)).ToArray());
            if (digest != null && !string.Equals(digest, hex, StringComparison.OrdinalIgnoreCase) && digest != base64)
                throw new HttpError(400, $"Digest {digest} does not match the uploaded blob ({hex})");
            _blobs.TryRemove(name, out _);
            return blob.Data;
        }

        // ---- forms ------------------------------------------------------------------------------------------------

        private class Part
        {
            public string FileName;
            public byte[] Data;
            public string Text => Encoding.UTF8.GetString(Data);
        }

        /// <summary>The parts of a multipart/form-data body by name.</summary>
        private static Dictionary<string, Part> Multipart(Request r)
        {
            var contentType = r.Headers["Content-Type"] ?? "";
            var at = contentType.IndexOf("boundary=", StringComparison.OrdinalIgnoreCase);
            if (!contentType.StartsWith("multipart/form-data") || at < 0) throw new HttpError(400, "Expected multipart/form-data");
            var boundary = Encoding.ASCII.GetBytes("--" + contentType.Substring(at + 9).Trim('"', ' '));
            var body = r.Body;
            var parts = new Dictionary<string, Part>();
            var start = IndexOf(body, boundary, 0);
            while (start >= 0)
            {
                start += boundary.Length;
                if (start + 2 <= body.Length && body[start] == '-' && body[start + 1] == '-') break;
                var headerEnd = IndexOf(body, Encoding.ASCII.GetBytes("\r\n\r\n"), start);
                var next = IndexOf(body, boundary, start);
                if (headerEnd < 0 || next < 0) break;
                var headers = Encoding.UTF8.GetString(body, start, headerEnd - start);
                var dataStart = headerEnd + 4;
                var data = new byte[Math.Max(0, next - 2 - dataStart)];
                Array.Copy(body, dataStart, data, 0, data.Length);
                var name = HeaderParam(headers, "name");
                if (name != null) parts[name] = new Part { FileName = HeaderParam(headers, "filename"), Data = data };
                start = next;
            }
            return parts;
        }

        private static string HeaderParam(string headers, string name)
        {
            var m = System.Text.RegularExpressions.Regex.Match(headers, "[;\\s]" + name + "=\"([^\"]*)\"");
            return m.Success ? m.Groups[1].Value : null;
        }

        private static int IndexOf(byte[] data, byte[] what, int from)
        {
            for (var i = from; i <= data.Length - what.Length; i++)
            {
                var j = 0;
                while (j < what.Length && data[i + j] == what[j]) j++;
                if (j == what.Length) return i;
            }
            return -1;
        }
    }
}
