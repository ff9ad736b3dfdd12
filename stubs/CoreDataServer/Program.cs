// Stand-in for the document server: command line, HTTP listener, sign-in check, request log and small helpers.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace CoreDataServer
{
    public static class Program
    {
        private const string Usage =
            "usage: CoreDataServer.exe --port N --root DIR --user NAME --password PASS [--direct-upload] [--releases DIR]";

        public static int Main(string[] args)
        {
            var options = new Dictionary<string, string>();
            for (var i = 0; i < args.Length; i++)
            {
                if (!args[i].StartsWith("--")) { Console.Error.WriteLine(Usage); return 2; }
                var flag = args[i] == "--direct-upload";
                options[args[i].Substring(2)] = flag ? "true" : (i + 1 < args.Length ? args[++i] : null);
            }
            if (!options.TryGetValue("port", out var port) || !int.TryParse(port, out var portNumber) ||
                !options.ContainsKey("user") || !options.ContainsKey("password"))
            {
                Console.Error.WriteLine(Usage);
                return 2;
            }

            var tree = new DocumentTree();
            if (options.TryGetValue("root", out var root))
            {
                if (!Directory.Exists(root)) { Console.Error.WriteLine("no such folder: " + root); return 2; }
                tree.Seed(root);
            }
            options.TryGetValue("releases", out var releases);
            var server = new Server(tree, options["user"], options["password"], options.ContainsKey("direct-upload"), releases);
            server.Start(portNumber);
            Console.WriteLine($"CoreDataServer listening on http://127.0.0.1:{portNumber}/ ({tree.All.Count()} documents)");
            Console.Out.Flush();
            System.Threading.Thread.Sleep(System.Threading.Timeout.Infinite);
            return 0;
        }
    }

    /// <summary>What the server answers: status, headers and body.</summary>
    public class Reply
    {
        public int Status = 200;
        public string ContentType;
        public byte[] Body;
        public string DocType;
        public readonly List<KeyValuePair<string, string>> Headers = new List<KeyValuePair<string, string>>();

        public static Reply Json(object value, int status = 200, string docType = null) => new Reply
        {
            Status = status, ContentType = "application/json; charset=utf-8", DocType = docType,
            Body = Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(value))
        };

        public static Reply Html(string html, int status = 200) => new Reply
        {
            Status = status, ContentType = "text/html; charset=utf-8", Body = Encoding.UTF8.GetBytes(html)
        };

        public static Reply Empty(int status, string docType = null) => new Reply { Status = status, DocType = docType };

        public static Reply Error(int status, string message) => Json(new { error_message = message }, status);

        public static Reply Redirect(string location) => Empty(302).With("Location", location);

        public Reply With(string name, string value)
        {
            Headers.Add(new KeyValuePair<string, string>(name, value));
            return this;
        }
    }

    /// <summary>One received request: its method, path (segments unescaped one by one), raw query, headers, body and user.</summary>
    public class Request
    {
        public string Method, RawUrl, Path, User, SessionId;
        public string[] Segments;
        public Dictionary<string, string> Query = new Dictionary<string, string>();
        public WebHeaderCollection Headers = new WebHeaderCollection();
        public byte[] Body;
        public string BaseUrl;
        public bool BadCredentials;

        public string Q(string name) => Query.TryGetValue(name, out var value) ? value : null;

        public string RawQuery => RawUrl.Contains("?") ? RawUrl.Substring(RawUrl.IndexOf('?')) : "";

        public IEnumerable<KeyValuePair<string, string>> Cookies =>
            (Headers["Cookie"] ?? "").Split(';').Select(c => c.Trim()).Where(c => c.IndexOf('=') > 0)
                .Select(c => new KeyValuePair<string, string>(c.Substring(0, c.IndexOf('=')), c.Substring(c.IndexOf('=') + 1)));

        public bool Is(string method, string pattern, out string[] args)
        {
            args = null;
            var parts = pattern.Split('/');
            if (Method != method || parts.Length != Segments.Length) return false;
            var found = new List<string>();
            for (var i = 0; i < parts.Length; i++)
            {
                if (parts[i] == "*") found.Add(Segments[i]);
                else if (parts[i] != Segments[i]) return false;
            }
            args = found.ToArray();
            return true;
        }

        public bool Is(string method, string pattern) => Is(method, pattern, out _);

        public string BodyText => Encoding.UTF8.GetString(Body);
    }

    public partial class Server
    {
        private readonly DocumentTree _tree;
        private readonly string _user, _password, _releases;
        private readonly bool _directUpload;
        private TcpListener _listener;
        private readonly ConcurrentDictionary<string, string> _sessions = new ConcurrentDictionary<string, string>();
        private readonly ConcurrentDictionary<string, string> _tokens = new ConcurrentDictionary<string, string>();
        private readonly List<object> _received = new List<object>();
        private readonly byte[] _secret = new byte[32];

        public Server(DocumentTree tree, string user, string password, bool directUpload, string releases)
        {
            _tree = tree;
            _user = user;
            _password = password;
            _directUpload = directUpload;
            _releases = releases;
            using (var random = RandomNumberGenerator.Create()) random.GetBytes(_secret);
        }

        /// <summary>
        /// Listens on the loopback port. A plain HTTP/1.1 reader stands in for HttpListener, which under Mono answers
        /// 411 itself to a PUT or POST without Content-Length, as Mono's HttpWebRequest sends a bodyless one.
        /// </summary>
        public void Start(int port)
        {
            _listener = new TcpListener(IPAddress.Loopback, port);
            _listener.Start();
            Task.Run(async () =>
            {
                while (true)
                {
                    var client = await _listener.AcceptTcpClientAsync().ConfigureAwait(false);
                    _ = Task.Run(() => Serve(client));
                }
            });
        }

        /// <summary>
        /// Each connection carries exactly one request and is closed after the reply, unlike
        /// HttpListener, which can keep a connection open for further requests.
        /// </summary>
        private void Serve(TcpClient client)
        {
            using (client)
            using (var stream = client.GetStream())
            {
                try
                {
                    var request = Read(stream);
                    if (request != null) Write(stream, Handle(request));
                }
                catch (Exception e)
                {
                    Console.Error.WriteLine("unreadable request: " + e.Message);
                }
            }
        }

        private Reply Handle(Request request)
        {
            Authenticate(request);
            Reply reply;
            try
            {
                reply = Route(request);
            }
            catch (HttpError e)
            {
                reply = Reply.Error(e.Status, e.Message);
            }
            catch (Exception e)
            {
                Console.Error.WriteLine(e);
                reply = Reply.Error(500, e.Message);
            }

            // A 2xx answer to a signed-in request carries the document type and the user name.
            if (request.User != null && reply.Status >= 200 && reply.Status < 300)
            {
                reply.With("X-doc-type", reply.DocType ?? "none").With("X-Remote-User-Name", request.User);
            }

            lock (_received)
            {
                Console.WriteLine($"{request.Method} {request.RawUrl} {reply.Status}");
                _received.Add(new { method = request.Method, path = request.RawUrl, status = reply.Status, user = request.User });
            }
            return reply;
        }

        private static Request Read(Stream stream)
        {
            var head = ReadHead(stream);
            if (head == null) return null;
            var lines = head.Split(new[] { "\r\n" }, StringSplitOptions.None);
            var first = lines[0].Split(' ');
            if (first.Length < 3) throw new FormatException("bad request line: " + lines[0]);
            var request = new Request { Method = first[0].ToUpperInvariant(), RawUrl = first[1] };
            foreach (var line in lines.Skip(1).Where(l => l.IndexOf(':') > 0))
                request.Headers.Add(line.Substring(0, line.IndexOf(':')).Trim(), line.Substring(line.IndexOf(':') + 1).Trim());
            if (string.Equals(request.Headers["Expect"], "100-continue", StringComparison.OrdinalIgnoreCase))
                stream.Write(Encoding.ASCII.GetBytes("HTTP/1.1 100 Continue\r\n\r\n"), 0, 25);

            // A body has a Content-Length or is chunked; a request with neither has none.
            var body = new MemoryStream();
            if ((request.Headers["Transfer-Encoding"] ?? "").IndexOf("chunked", StringComparison.OrdinalIgnoreCase) >= 0)
            {
                long size;
                while ((size = Convert.ToInt64(ReadLine(stream).Split(';')[0].Trim(), 16)) > 0)
                {
                    Copy(stream, body, size);
                    ReadLine(stream);
                }
                while (ReadLine(stream).Length > 0) { }
            }
            else if (long.TryParse(request.Headers["Content-Length"], out var length))
                Copy(stream, body, length);
            request.Body = body.ToArray();

            var rawUrl = request.RawUrl;
            if (rawUrl.StartsWith("http://") || rawUrl.StartsWith("https://")) rawUrl = request.RawUrl = new Uri(rawUrl).PathAndQuery;
            var queryStart = rawUrl.IndexOf('?');
            var path = queryStart < 0 ? rawUrl : rawUrl.Substring(0, queryStart);
            request.BaseUrl = $"http://{request.Headers["Host"]}/";
            request.Segments = path.Split(new[] { '/' }, StringSplitOptions.RemoveEmptyEntries).Select(Uri.UnescapeDataString).ToArray();
            request.Path = "/" + string.Join("/", request.Segments);
            if (queryStart >= 0)
            {
                // Values are kept as raw as the client sends them (it escapes some and not others): '+' stays '+'.
                foreach (var pair in rawUrl.Substring(queryStart + 1).Split('&').Where(p => p.Length > 0))
                {
                    var eq = pair.IndexOf('=');
                    // Only the key is unescaped, unlike HttpListener's QueryString, which decodes
                    // values too.
                    request.Query[Uri.UnescapeDataString(eq < 0 ? pair : pair.Substring(0, eq))] = eq < 0 ? "" : pair.Substring(eq + 1);
                }
            }
            return request;
        }

        private static string ReadHead(Stream stream)
        {
            var head = new StringBuilder();
            string line;
            while ((line = ReadLine(stream)) != null && line.Length > 0) head.Append(line).Append("\r\n");
            return head.Length == 0 ? null : head.ToString();
        }

        private static string ReadLine(Stream stream)
        {
            var line = new MemoryStream();
            int b;
            while ((b = stream.ReadByte()) >= 0 && b != '\n') if (b != '\r') line.WriteByte((byte)b);
            return b < 0 && line.Length == 0 ? null : Encoding.UTF8.GetString(line.ToArray());
        }

        private static void Copy(Stream from, Stream to, long count)
        {
            var buffer = new byte[81920];
            while (count > 0)
            {
                var read = from.Read(buffer, 0, (int)Math.Min(buffer.Length, count));
                if (read <= 0) throw new IOException("the body ended early");
                to.Write(buffer, 0, read);
                count -= read;
            }
        }

        private static void Write(Stream stream, Reply reply)
        {
            var body = reply.Body ?? new byte[0];
            var head = new StringBuilder($"HTTP/1.1 {reply.Status} {System.Web.HttpWorkerRequest.GetStatusDescription(reply.Status)}\r\n");
            foreach (var header in reply.Headers) head.Append($"{header.Key}: {header.Value}\r\n");
            if (reply.ContentType != null) head.Append($"Content-Type: {reply.ContentType}\r\n");
            head.Append($"Content-Length: {body.Length}\r\nConnection: close\r\n\r\n");
            var bytes = Encoding.UTF8.GetBytes(head.ToString());
            stream.Write(bytes, 0, bytes.Length);
            stream.Write(body, 0, body.Length);
            stream.Flush();
        }

        /// <summary>
        /// The user from the Authorization header (Basic with the user and password given on the command line, or a
        /// Token this server issued; the client may send both, comma-joined), else from a session cookie this server
        /// set. Basic credentials that do not match sign nobody in.
        /// </summary>
        private void Authenticate(Request request)
        {
            foreach (var value in (request.Headers["Authorization"] ?? "").Split(',').Select(v => v.Trim()))
            {
                if (value.StartsWith("Basic ", StringComparison.OrdinalIgnoreCase))
                {
                    string credentials;
                    try { credentials = Encoding.UTF8.GetString(Convert.FromBase64String(value.Substring(6).Trim())); }
                    catch (FormatException) { credentials = ""; }
                    var colon = credentials.IndexOf(':');
                    if (colon > 0 && CheckPassword(credentials.Substring(0, colon), credentials.Substring(colon + 1)))
                        request.User = credentials.Substring(0, colon);
                    else
                        request.BadCredentials = true;
                }
                else if (value.StartsWith("Token ", StringComparison.OrdinalIgnoreCase) && _tokens.TryGetValue(value.Substring(6).Trim(), out var user))
                    request.User = user;
            }
            if (request.BadCredentials) request.User = null;
            if (request.User != null || request.BadCredentials) return;
            foreach (var cookie in request.Cookies)
            {
                if (cookie.Key == "sessionid" && _sessions.TryGetValue(cookie.Value, out var user))
                {
                    request.User = user;
                    request.SessionId = cookie.Value;
                    return;
                }
            }
        }

        private bool CheckPassword(string user, string password) =>
            string.Equals(user, _user, StringComparison.OrdinalIgnoreCase) && password == _password;

        /// <summary>Starts a session for the user and returns its id.</summary>
        private string NewSession(string user)
        {
            var id = RandomHex(16);
            _sessions[id] = user;
            return id;
        }

        private static string RandomHex(int bytes)
        {
            var data = new byte[bytes];
            using (var random = RandomNumberGenerator.Create()) random.GetBytes(data);
            return BitConverter.ToString(data).Replace("-", "").ToLowerInvariant();
        }

        private string Sign(string text)
        {
            using (var hmac = new HMACSHA256(_secret))
                return BitConverter.ToString(hmac.ComputeHash(Encoding.UTF8.GetBytes(text))).Replace("-", "").ToLowerInvariant();
        }

        private static string Escape(string raw) => raw == null ? null : Uri.UnescapeDataString(raw);

        private static string Field(JObject json, string name) =>
            json?.GetValue(name, StringComparison.OrdinalIgnoreCase)?.Type == JTokenType.Null
                ? null
                : json?.GetValue(name, StringComparison.OrdinalIgnoreCase)?.ToString();

        private static JObject ParseObject(Request request)
        {
            try { return JObject.Parse(request.BodyText); }
            catch (JsonException) { throw new HttpError(400, "The body is not a JSON object"); }
        }

        private Reply Requests()
        {
            lock (_received) return Reply.Json(_received.ToList());
        }
    }
}
