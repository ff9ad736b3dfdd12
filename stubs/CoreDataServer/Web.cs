// Stand-in for the document server: web pages (sign-in, documents, Outlook filing), project lists, mail lookups and upload, system-info report and the update feed.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Web;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace CoreDataServer
{
    public partial class Server
    {
        private class MailToFile
        {
            public string MessageId, Subject, BlobName, Digest;
        }

        private class Filing
        {
            public string Id, User, Type, ProjectId;
            public List<MailToFile> Mails;
        }

        private readonly Dictionary<string, HashSet<string>> _favorites = new Dictionary<string, HashSet<string>>();
        private readonly Dictionary<string, Dictionary<string, DateTime>> _visited = new Dictionary<string, Dictionary<string, DateTime>>();
        private readonly Dictionary<string, Dictionary<string, DateTime>> _filed = new Dictionary<string, Dictionary<string, DateTime>>();
        private readonly ConcurrentDictionary<string, Part> _uploadedMails = new ConcurrentDictionary<string, Part>();
        private readonly ConcurrentDictionary<string, Filing> _filings = new ConcurrentDictionary<string, Filing>();

        private static TValue Of<TValue>(Dictionary<string, TValue> byUser, string user) where TValue : new()
        {
            if (!byUser.TryGetValue(user.ToLowerInvariant(), out var value)) byUser[user.ToLowerInvariant()] = value = new TValue();
            return value;
        }

        // ---- projects and mails (api) ---------------------------------------------------------------------------

        private Dictionary<string, string> ProjectJson(Node workspace) => new Dictionary<string, string>
        {
            ["id"] = workspace.Id, ["identifier"] = Identifier(workspace), ["title"] = workspace.Name,
        };

        private static string Identifier(Node workspace) => "P" + workspace.Id.PadLeft(4, '0');

        private Node Project(string id)
        {
            var node = _tree.Get(id);
            if (node.Type != DocumentTree.Workspace) throw new HttpError(400, $"Document '{id}' is not a project");
            return node;
        }

        /// <summary>recent/?last_filed: by last filing; recent/: by last page visit; favorite/: the user's favourites.</summary>
        private Reply ProjectLists(Request r)
        {
            string[] a;
            IEnumerable<string> ids = null;
            if (r.Is("GET", "api/v2/user/projects/recent"))
            {
                var times = Of(r.Query.ContainsKey("last_filed") ? _filed : _visited, r.User);
                ids = times.OrderByDescending(t => t.Value).Select(t => t.Key).ToList();
            }
            else if (r.Is("GET", "api/v2/user/projects/favorite"))
                ids = Of(_favorites, r.User);
            else if (r.Is("POST", "api/v2/user/projects/favorite/*", out a))
                Of(_favorites, r.User).Add(Project(a[0]).Id);
            else if (r.Is("DELETE", "api/v2/user/projects/favorite/*", out a))
                Of(_favorites, r.User).Remove(Project(a[0]).Id);
            else
                return Reply.Error(404, $"No such resource: {r.Method} {r.Path}/");

            ids = r.Segments[4] == "favorite" ? Of(_favorites, r.User).OrderBy(id => id.PadLeft(10, '0')).ToList() : ids;
            var projects = ids.Select(id => _tree.All.FirstOrDefault(n => n.Id == id && n.Type == DocumentTree.Workspace)).Where(n => n != null).Take(20);
            return Reply.Json(new { items = projects.Select(ProjectJson).ToList() }, 200, "projects");
        }

        /// <summary>Filed mails with message_id=X, or with one of message_id__in=A,B.</summary>
        private Reply FindMails(Request r)
        {
            var ids = r.Query.ContainsKey("message_id") ? new[] { Escape(r.Q("message_id")) }
                : r.Query.ContainsKey("message_id__in") ? r.Q("message_id__in").Split(',').Select(Escape).ToArray()
                : throw new HttpError(400, "message_id or message_id__in is required");
            var items = _tree.All.Where(n => n.IsFile && n.MessageId != null && ids.Contains(n.MessageId))
                .Select(n => new Dictionary<string, object>
                {
                    ["id"] = n.Id, ["title"] = n.Title, ["message_id"] = n.MessageId, ["project"] = ProjectJson(_tree.WorkspaceOf(n)),
                }).ToList();
            return Reply.Json(new { items }, 200, "documents");
        }

        /// <summary>A mail's content (file part "file") kept under its message id (key) until the filing page files it.</summary>
        private Reply UploadMail(Request r)
        {
            var key = Escape(r.Q("key"));
            if (string.IsNullOrEmpty(key)) throw new HttpError(400, "key is missing");
            if (!Multipart(r).TryGetValue("file", out var file)) throw new HttpError(400, "file is missing");
            var name = Escape(r.Q("filename")) ?? file.FileName ?? "";
            file.FileName = name.Substring(name.LastIndexOfAny(new[] { '/', '\\' }) + 1);
            _uploadedMails[r.User.ToLowerInvariant() + "|" + key] = file;
            return Reply.Json(new { key, filename = file.FileName, size = file.Data.Length }, 201, "mail");
        }

        // ---- open requests ------------------------------------------------------------------------------------------

        /// <summary>The client's report of its system (each key may repeat): answered with the values as read.</summary>
        private static Reply SystemInfo(Request r)
        {
            var query = HttpUtility.ParseQueryString(r.RawQuery);
            return Reply.Json(new { received = query.AllKeys.Where(k => k != null).ToDictionary(k => k, k => query.GetValues(k)) });
        }

        /// <summary>
        /// updates/versions.json: per product, from the files in --releases named "{Product} {version}{.ext}": the
        /// latest version and its file, the oldest one as minVersion, important when the latest changes major or minor.
        /// updates/{file} serves the file.
        /// </summary>
        private Reply Updates(Request r)
        {
            var files = _releases != null && Directory.Exists(_releases) ? Directory.GetFiles(_releases) : new string[0];
            if (r.Is("GET", "updates/versions.json"))
            {
                var releases = files.Select(f => new { file = Path.GetFileName(f), name = Path.GetFileNameWithoutExtension(f) })
                    .Where(f => f.name.LastIndexOf(' ') > 0)
                    .Select(f => new { f.file, product = f.name.Substring(0, f.name.LastIndexOf(' ')), text = f.name.Substring(f.name.LastIndexOf(' ') + 1) })
                    .Where(f => Version.TryParse(f.text, out _))
                    .Select(f => new { f.file, f.product, version = Version.Parse(f.text) });
                var feed = new Dictionary<string, object>();
                foreach (var product in releases.GroupBy(f => f.product))
                {
                    var sorted = product.OrderByDescending(f => f.version).ToList();
                    var latest = sorted[0];
                    var previous = sorted.Count > 1 ? sorted[1].version : latest.version;
                    feed[product.Key] = new
                    {
                        version = latest.version.ToString(), minVersion = sorted.Last().version.ToString(),
                        important = latest.version.Major != previous.Major || latest.version.Minor != previous.Minor,
                        binary = r.BaseUrl + "updates/" + Uri.EscapeDataString(latest.file),
                    };
                }
                return Reply.Json(feed);
            }
            var path = r.Segments.Length == 2 ? files.FirstOrDefault(f => Path.GetFileName(f) == r.Segments[1]) : null;
            if (r.Method != "GET" || path == null) return Reply.Error(404, $"No such release: {r.Path}");
            return new Reply { ContentType = "application/octet-stream", Body = File.ReadAllBytes(path) };
        }

        // ---- web pages ----------------------------------------------------------------------------------------------

        private static string H(string text) => WebUtility.HtmlEncode(text ?? "");

        private static Reply Document(string title, string body, int status = 200) => Reply.Html(
            $"<!DOCTYPE html>\n<html><head><meta charset=\"utf-8\"><title>{H(title)}</title></head>\n<body><div id=\"outer-container\">\n{body}\n</div></body></html>\n", status);

        /// <summary>Sign-in page (a form posting user and password), sign-in, sign-out.</summary>
        private Reply Account(Request r)
        {
            var signIn = r.Segments.Length == 0 || r.Is("GET", "accounts/login") || r.Is("POST", "accounts/login");
            if (signIn && r.Method == "GET")
            {
                if (r.User != null) return Reply.Redirect(r.BaseUrl + Next(Escape(r.Q("next"))).TrimStart('/'));
                return SignInPage(Escape(r.Q("next")), null, 200);
            }
            if (signIn && r.Method == "POST")
            {
                var form = HttpUtility.ParseQueryString(r.BodyText);
                if (!CheckPassword(form["username"] ?? "", form["password"] ?? ""))
                    return SignInPage(form["next"], "Wrong user name or password.", 401);
                var session = NewSession(form["username"]);
                return Reply.Redirect(r.BaseUrl + Next(form["next"]).TrimStart('/')).With("Set-Cookie", $"sessionid={session}; Path=/; HttpOnly");
            }
            if (r.Is("GET", "accounts/logout"))
            {
                if (r.SessionId != null) _sessions.TryRemove(r.SessionId, out _);
                return Document("Signed out", "<p id=\"signed_out\">You are signed out.</p>")
                    .With("Set-Cookie", "sessionid=; Path=/; Expires=Thu, 01 Jan 1970 00:00:00 GMT")
                    .With("Set-Cookie", "sessionid=; Path=/api/auth/; Expires=Thu, 01 Jan 1970 00:00:00 GMT");
            }
            return Reply.Error(404, $"No such resource: {r.Method} {r.Path}/");
        }

        private static string Next(string next) => next != null && next.StartsWith("/doc/") ? next : $"/doc/{DocumentTree.RootId}/";

        private static Reply SignInPage(string next, string error, int status) => Document("Sign in to CoreData",
            (error == null ? "" : $"<p id=\"error\">{H(error)}</p>\n") +
            "<form id=\"login_form\" method=\"post\" action=\"/accounts/login/\">\n" +
            "<label>User <input id=\"username\" name=\"username\" type=\"text\"></label>\n" +
            "<label>Password <input id=\"password\" name=\"password\" type=\"password\"></label>\n" +
            $"<input type=\"hidden\" name=\"next\" value=\"{H(next)}\">\n" +
            "<button id=\"signin\" type=\"submit\">Sign in</button>\n</form>", status);

        /// <summary>Pages for a signed-in user: a document, the Outlook filing form and its save.</summary>
        private Reply Page(Request r)
        {
            string[] a;
            lock (_tree.Lock)
            {
                if (r.Is("GET", "doc/*", out a)) return DocumentPage(r, _tree.Get(a[0]));
                if (r.Is("POST", "outlook/file")) return FilingForm(r);
                if (r.Is("POST", "outlook/file/*/save", out a)) return SaveFiling(r, a[0]);
            }
            return Document("Not found", $"<p id=\"error\">No page at {H(r.Path)}/</p>", 404);
        }

        private Reply DocumentPage(Request r, Node node)
        {
            var workspace = _tree.WorkspaceOf(node);
            if (workspace != null) Of(_visited, r.User)[workspace.Id] = DateTime.UtcNow;
            var body = new StringBuilder();
            body.Append($"<h1 id=\"doc_title\">{H(node.Id == DocumentTree.RootId ? "CoreData" : node.Name)}</h1>\n");
            body.Append($"<p>Signed in as <span id=\"user\">{H(r.User)}</span>. <a href=\"/accounts/logout/\">Sign out</a></p>\n");
            body.Append($"<p><span id=\"doc_type\">{H(node.Type)}</span> <span id=\"doc_path\">{H(_tree.PathOf(node))}</span></p>\n");
            if (node.ParentId != null) body.Append($"<p><a id=\"parent\" href=\"/doc/{node.ParentId}/\">Up</a></p>\n");
            if (node.IsFile)
            {
                body.Append("<ul id=\"versions\">\n");
                foreach (var v in node.Versions)
                    body.Append($"<li><a href=\"/api/v2/files/{node.Id}/content/?ver={v.Number}\">Version {v.Number}</a> {v.Data.Length} bytes {v.Created:u}</li>\n");
                body.Append("</ul>");
            }
            else
            {
                body.Append("<ul id=\"children\">\n");
                foreach (var child in _tree.Children(node))
                    body.Append($"<li id=\"doc_{child.Id}\"><a href=\"/doc/{child.Id}/\">{H(child.Name)}</a> {H(child.Type)}</li>\n");
                body.Append("</ul>");
            }
            return Document(node.Id == DocumentTree.RootId ? "CoreData" : node.Name + " - CoreData", body.ToString());
        }

        /// <summary>
        /// POST outlook/file/?type=..&amp;project_id=.. with the mails as JSON: a form to choose the project, with the
        /// _save button that posts the choice to outlook/file/{filing}/save/.
        /// </summary>
        private Reply FilingForm(Request r)
        {
            JArray mails;
            try { mails = JArray.Parse(r.BodyText); }
            catch (JsonException) { throw new HttpError(400, "The body is not a JSON list of mails"); }
            var filing = new Filing
            {
                Id = RandomHex(8), User = r.User, Type = Escape(r.Q("type")), ProjectId = Escape(r.Q("project_id")),
                Mails = mails.OfType<JObject>().Select(m => new MailToFile
                {
                    MessageId = Field(m, "message_id"), Subject = Field(m, "subject") ?? Field(m, "title"),
                    BlobName = Field(m, "BlobName") ?? Field(m, "blob_name"), Digest = Field(m, "Digest"),
                }).ToList(),
            };
            if (filing.Mails.Count == 0 || filing.Mails.Any(m => string.IsNullOrEmpty(m.MessageId)))
                throw new HttpError(400, "Every mail needs a message_id");
            _filings[filing.Id] = filing;
            return FilingPage(filing, null, 200);
        }

        private Reply FilingPage(Filing filing, string error, int status)
        {
            var body = new StringBuilder();
            if (error != null) body.Append($"<p id=\"olk_error\">{H(error)}</p>\n");
            body.Append($"<form id=\"filing_form\" method=\"post\" action=\"/outlook/file/{filing.Id}/save/\">\n");
            body.Append($"<p>File {filing.Mails.Count} {H(filing.Type)} message(s) to</p>\n<select id=\"project\" name=\"project\">\n");
            foreach (var w in _tree.Children(_tree.Root).Where(n => n.Type == DocumentTree.Workspace))
                body.Append($"<option value=\"{w.Id}\"{(w.Id == filing.ProjectId ? " selected" : "")}>{H(Identifier(w) + " - " + w.Name)}</option>\n");
            body.Append("</select>\n<ul id=\"mails\">\n");
            foreach (var mail in filing.Mails) body.Append($"<li>{H(mail.Subject)}</li>\n");
            body.Append("</ul>\n<button id=\"_save\" type=\"submit\">Save</button> <a href=\"#CloseWindow\">Cancel</a>\n</form>");
            return Document("File to CoreData", body.ToString(), status);
        }

        /// <summary>
        /// Files each mail into the chosen project: its content is the mail uploaded under its message id, or the blob
        /// named in its details. A mail already filed there gets a new version. Answers the page the add-in reads.
        /// </summary>
        private Reply SaveFiling(Request r, string id)
        {
            if (!_filings.TryGetValue(id, out var filing) || filing.User != r.User) throw new HttpError(404, $"No filing {id}");
            var projectId = HttpUtility.ParseQueryString(r.BodyText)["project"];
            if (string.IsNullOrEmpty(projectId)) return FilingPage(filing, "Choose a project.", 400);
            var project = Project(projectId);
            var userKey = r.User.ToLowerInvariant() + "|";

            var missing = filing.Mails.Where(m => !_uploadedMails.ContainsKey(userKey + m.MessageId) &&
                                                  (m.BlobName == null || !_blobs.TryGetValue(m.BlobName, out var b) || b.Data == null)).ToList();
            if (missing.Count > 0)
                return FilingPage(filing, "Not uploaded yet: " + string.Join(", ", missing.Select(m => m.Subject)), 409);

            var filed = new List<KeyValuePair<MailToFile, Node>>();
            foreach (var mail in filing.Mails)
            {
                _uploadedMails.TryRemove(userKey + mail.MessageId, out var uploaded);
                var data = uploaded?.Data ?? TakeBlob(mail.BlobName, mail.Digest);
                var existing = _tree.All.FirstOrDefault(n => n.IsFile && n.MessageId == mail.MessageId && _tree.WorkspaceOf(n) == project);
                if (existing != null)
                    _tree.AddVersion(existing, data, r.User);
                else
                {
                    var extension = Path.GetExtension(uploaded?.FileName ?? "");
                    existing = _tree.CreateFile(project.Id, UniqueName(project, SafeName(mail.Subject), string.IsNullOrEmpty(extension) ? ".eml" : extension), mail.Subject, data, r.User);
                    existing.MessageId = mail.MessageId;
                }
                filed.Add(new KeyValuePair<MailToFile, Node>(mail, existing));
            }
            Of(_filed, r.User)[project.Id] = Of(_visited, r.User)[project.Id] = DateTime.UtcNow;
            _filings.TryRemove(id, out _);

            var body = new StringBuilder();
            body.Append($"<div id=\"olk_operation_done\">Filed {filed.Count} message(s) to {H(Identifier(project))} - {H(project.Name)}</div>\n");
            body.Append($"<p>Project <span id=\"coredata_project_id\">{project.Id}</span> <span id=\"coredata_project_name\">{H(Identifier(project) + " " + project.Name)}</span></p>\n<ul>\n");
            foreach (var f in filed)
                body.Append($"<li><a href=\"/doc/{f.Value.Id}/\">{H(f.Value.Name)}</a> <span id=\"coredata_message_id_{H(f.Key.MessageId)}\">{f.Value.Id}</span></li>\n");
            body.Append("</ul>\n<a id=\"close\" href=\"#CloseWindow\">Close</a>");
            return Document("Filed to CoreData", body.ToString());
        }

        private static string SafeName(string subject)
        {
            // Characters Windows does not allow in a file name become '_'.
            var name = new string((subject ?? "").Select(c => c < ' ' || "<>:\"/\\|?*".IndexOf(c) >= 0 ? '_' : c).ToArray()).Trim();
            return name.Length == 0 ? "Message" : name.Length > 100 ? name.Substring(0, 100) : name;
        }

        private string UniqueName(Node folder, string stem, string extension)
        {
            var names = new HashSet<string>(_tree.Children(folder).Select(c => c.Name), StringComparer.OrdinalIgnoreCase);
            var name = stem + extension;
            for (var i = 2; names.Contains(name); i++) name = $"{stem} ({i}){extension}";
            return name;
        }
    }
}
