// Stand-in for the kernel side of the file-system driver: while mounted, the volume is served on
// http://127.0.0.1:{CBFS_PORT or 8765}/ and each plain HTTP request becomes the callback sequence a kernel
// would issue (GET folder = list, GET file = read, PUT = write, MKCOL = new folder, DELETE, MOVE + Destination).
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;

namespace CallbackFS
{
    public partial class CallbackFileSystem
    {
        private const int Chunk = 65536;
        /// <summary>
        /// In this stub every open passes share mode 7 (ShareAll) and one fixed access mask per
        /// kind of request (listing, reading, writing, deleting), whereas the library's driver
        /// passes the desired access and share mode that the requesting process asked for.
        /// </summary>
        private const uint ShareAll = 7, AttrDirectory = 0x10, AttrNormal = 0x80;
        private const uint ListAccess = 0x100001, ReadAccess = 0x120089, ReadWriteAccess = 0x12019F, DeleteAccess = 0x110080;

        private sealed class OpenFile
        {
            public CbFsFileInfo Info;
            public int Handles;
        }

        // One CbFsFileInfo per open path, shared by its handles, as the kernel keeps one file object per file.
        // Opens, closes and renames run one at a time under this table's lock; reads, writes and listings run in parallel.
        private readonly Dictionary<string, OpenFile> _open = new Dictionary<string, OpenFile>(StringComparer.OrdinalIgnoreCase);
        [ThreadStatic]
        private static HttpListenerRequest _caller;

        private static string Prefix
        {
            get
            {
                int port;
                return $"http://127.0.0.1:{(int.TryParse(Environment.GetEnvironmentVariable("CBFS_PORT"), out port) ? port : 8765)}/";
            }
        }

        private void Listen(HttpListener listener)
        {
            while (listener.IsListening)
            {
                HttpListenerContext context;
                try
                {
                    context = listener.GetContext();
                }
                catch (Exception)
                {
                    return; // closed by UnmountMedia
                }
                ThreadPool.QueueUserWorkItem(state => Serve(context));
            }
        }

        /// <summary>Each request on its own thread; a thrown ECBFSError becomes an HTTP error whose body is "error {code}: {message}".</summary>
        private void Serve(HttpListenerContext context)
        {
            var request = context.Request;
            var response = context.Response;
            int status = 200;
            byte[] body = null;
            try
            {
                _caller = request;
                lock (_sync)
                {
                    if (!Active) throw new ECBFSError(ECBFSError.errStorageNotActive, 21);
                    if (_mountingPoints.Count == 0) throw new ECBFSError("The volume has no mounting point", 3);
                }
                var name = ToName(request.Url.AbsolutePath);
                switch (request.HttpMethod)
                {
                    case "GET": body = Get(name, request.QueryString["mask"] ?? "*", response); break;
                    case "PUT": status = Put(name, request) ? 201 : 204; break;
                    case "MKCOL": MakeFolder(name); status = 201; break;
                    case "DELETE": Delete(name); status = 204; break;
                    case "MOVE": Move(name, request.Headers["Destination"]); status = 201; break;
                    default: status = 405; break;
                }
            }
            catch (ECBFSError e)
            {
                int code = e.ErrorCode;
                status = code == 2 || code == 3 ? 404 : code == 5 ? 403 : code == 87 ? 400 : code == 80 || code == 145 || code == 183 ? 409 : code == 112 ? 507 : 500;
                body = Encoding.UTF8.GetBytes($"error {code}: {e.Message}\n");
                response.ContentType = "text/plain; charset=utf-8";
            }
            catch (Exception e)
            {
                status = 500;
                body = Encoding.UTF8.GetBytes($"error: {e.GetType().Name}: {e.Message}\n");
                response.ContentType = "text/plain; charset=utf-8";
            }
            finally
            {
                _caller = null;
            }
            try
            {
                response.StatusCode = status;
                response.ContentLength64 = body?.Length ?? 0;
                if (body != null) response.OutputStream.Write(body, 0, body.Length);
                response.Close();
            }
            catch (Exception)
            {
                // the client went away
            }
        }

        /// <summary>"/a/b%20c.txt" -> "\a\b c.txt"; "/" and "" -> "\".</summary>
        private static string ToName(string urlPath)
        {
            var path = Uri.UnescapeDataString(urlPath).Replace('/', '\\').TrimEnd('\\');
            return path.StartsWith("\\") ? path : "\\" + path;
        }

        private bool Exists(string name, out long size, out uint attributes)
        {
            size = 0;
            attributes = AttrDirectory;
            if (name == "\\") return true;
            bool exists = false;
            DateTime created = default(DateTime), accessed = default(DateTime), written = default(DateTime), changed = default(DateTime);
            long allocation = 0, id = 0;
            uint links = 0;
            string shortName = null, realName = null;
            attributes = 0;
            OnGetFileInfo?.Invoke(this, name, ref exists, ref created, ref accessed, ref written, ref changed, ref size, ref allocation, ref id, ref attributes, ref links, ref shortName, ref realName);
            return exists;
        }

        /// <summary>Opens (or creates) a handle, runs the body, then cleans up and closes it; the last close of a file marked for deletion deletes it first.</summary>
        private void Use(string name, bool create, uint access, uint attributes, Action<OpenFile, CbFsHandleInfo> body)
        {
            OpenFile file;
            var handle = new CbFsHandleInfo();
            lock (_open)
            {
                if (!_open.TryGetValue(name, out file)) file = new OpenFile { Info = new CbFsFileInfo(name) };
                (create ? OnCreateFile : OnOpenFile)?.Invoke(this, name, access, attributes, ShareAll, file.Info, handle);
                file.Handles++;
                _open[name] = file;
            }
            try
            {
                body(file, handle);
            }
            finally
            {
                lock (_open)
                {
                    try
                    {
                        OnCleanupFile?.Invoke(this, file.Info, handle);
                        if (--file.Handles == 0)
                        {
                            _open.Remove(file.Info.FileName);
                            if (file.Info.DeleteFile) OnDeleteFile?.Invoke(this, file.Info);
                        }
                    }
                    finally
                    {
                        OnCloseFile?.Invoke(this, file.Info, handle);
                    }
                }
            }
        }

        private byte[] Get(string name, string mask, HttpListenerResponse response)
        {
            long size;
            uint attributes;
            if (!Exists(name, out size, out attributes)) throw new ECBFSError("File not found", 2);
            var output = new MemoryStream();
            if ((attributes & AttrDirectory) == 0)
            {
                response.ContentType = "application/octet-stream";
                Use(name, false, ReadAccess, 0, (file, handle) =>
                {
                    var buffer = new byte[Chunk];
                    for (long position = 0; position < size;)
                    {
                        int read = 0;
                        OnReadFile?.Invoke(this, file.Info, position, buffer, (int)Math.Min(Chunk, size - position), ref read);
                        if (read <= 0) break;
                        output.Write(buffer, 0, read);
                        position += read;
                    }
                });
                return output.ToArray();
            }
            // Listing: one line per entry, "name<TAB>size<TAB>attributes (decimal)<TAB>last write (yyyy-MM-ddTHH:mm:ss)".
            response.ContentType = "text/plain; charset=utf-8";
            if (name == "\\") AddVolumeHeaders(response);
            var text = new StringBuilder();
            Use(name, false, ListAccess, 0, (file, handle) =>
            {
                var enumeration = new CbFsDirectoryEnumerationInfo();
                try
                {
                    for (int index = 0; ; index++)
                    {
                        bool found = false;
                        string entry = null, shortName = null;
                        DateTime created = default(DateTime), accessed = default(DateTime), written = default(DateTime), changed = default(DateTime);
                        long length = 0, allocation = 0, id = 0;
                        uint entryAttributes = 0;
                        OnEnumerateDirectory?.Invoke(this, file.Info, handle, enumeration, mask, index, index == 0, ref found, ref entry, ref shortName,
                            ref created, ref accessed, ref written, ref changed, ref length, ref allocation, ref id, ref entryAttributes);
                        if (!found) break;
                        text.Append($"{entry}\t{length}\t{entryAttributes}\t{written:yyyy-MM-ddTHH:mm:ss}\n");
                    }
                }
                finally
                {
                    OnCloseDirectoryEnumeration?.Invoke(this, file.Info, enumeration);
                }
            });
            return Encoding.UTF8.GetBytes(text.ToString());
        }

        private void AddVolumeHeaders(HttpListenerResponse response)
        {
            string label = null;
            uint id = 0;
            long total = 0, free = 0;
            OnGetVolumeLabel?.Invoke(this, ref label);
            OnGetVolumeId?.Invoke(this, ref id);
            OnGetVolumeSize?.Invoke(this, ref total, ref free);
            response.AddHeader("X-Volume-Label", label ?? "");
            response.AddHeader("X-Volume-Id", id.ToString("X8"));
            response.AddHeader("X-Volume-Size", (total * SectorSize).ToString());
            response.AddHeader("X-Volume-Free", (free * SectorSize).ToString());
        }

        /// <summary>Create (new) or open (existing), write the body in chunks, set allocation and end of file, flush, close. True when created.</summary>
        private bool Put(string name, HttpListenerRequest request)
        {
            long size;
            uint attributes;
            bool exists = Exists(name, out size, out attributes);
            if (exists && (attributes & AttrDirectory) != 0) throw new ECBFSError("Cannot write a directory", 5);
            Use(name, !exists, ReadWriteAccess, exists ? 0 : AttrNormal, (file, handle) =>
            {
                var buffer = new byte[Chunk];
                long position = 0;
                int count;
                while ((count = Fill(request.InputStream, buffer)) > 0)
                {
                    int written = 0;
                    OnWriteFile?.Invoke(this, file.Info, position, buffer, count, ref written);
                    if (written != count) throw new ECBFSError("Write incomplete", 29);
                    position += count;
                }
                OnSetAllocationSize?.Invoke(this, file.Info, position);
                OnSetEndOfFile?.Invoke(this, file.Info, position);
                DateTime modified;
                // A client that sends Last-Modified sets the file time, as a copy program would.
                if (DateTime.TryParse(request.Headers["Last-Modified"], out modified))
                    OnSetFileAttributes?.Invoke(this, file.Info, handle, default(DateTime), default(DateTime), modified, default(DateTime), 0);
                OnFlushFile?.Invoke(this, file.Info);
            });
            return !exists;
        }

        private static int Fill(Stream input, byte[] buffer)
        {
            int count = 0, read;
            while (count < buffer.Length && (read = input.Read(buffer, count, buffer.Length - count)) > 0) count += read;
            return count;
        }

        private void MakeFolder(string name)
        {
            long size;
            uint attributes;
            if (Exists(name, out size, out attributes)) throw new ECBFSError("Already exists", 183);
            Use(name, true, ListAccess, AttrDirectory, (file, handle) => { });
        }

        /// <summary>Open for delete, check (folders: empty first), mark delete-on-close; the last close deletes.</summary>
        private void Delete(string name)
        {
            long size;
            uint attributes;
            if (!Exists(name, out size, out attributes)) throw new ECBFSError("File not found", 2);
            if (name == "\\") throw new ECBFSError("Cannot delete the root", 5);
            Use(name, false, DeleteAccess, 0, (file, handle) =>
            {
                bool empty = true, canBeDeleted = true;
                if ((attributes & AttrDirectory) != 0) OnIsDirectoryEmpty?.Invoke(this, file.Info, name, ref empty);
                if (!empty) throw new ECBFSError("Directory not empty", 145);
                OnCanFileBeDeleted?.Invoke(this, file.Info, handle, ref canBeDeleted);
                if (!canBeDeleted) throw new ECBFSError("Access denied", 5);
                file.Info.DeleteFile = true;
            });
        }

        private void Move(string name, string destination)
        {
            if (string.IsNullOrEmpty(destination)) throw new ECBFSError("Destination header missing", 87);
            // "http://127.0.0.1:8765/a/b.txt" or "/a/b.txt" (Mono would read the latter as a file: URI).
            Uri uri;
            var target = ToName(!destination.StartsWith("/") && Uri.TryCreate(destination, UriKind.Absolute, out uri) ? uri.AbsolutePath : destination.Split('?')[0]);
            long size;
            uint attributes;
            if (!Exists(name, out size, out attributes) || name == "\\") throw new ECBFSError("File not found", 2);
            if (Exists(target, out size, out attributes)) throw new ECBFSError("Destination exists", 183);
            Use(name, false, DeleteAccess, 0, (file, handle) =>
            {
                if (OnRenameOrMoveFile == null) throw new ECBFSError("Rename not supported", 50);
                lock (_open)
                {
                    OnRenameOrMoveFile(this, file.Info, target);
                    _open.Remove(name);
                    file.Info.FileName = target;
                    _open[target] = file;
                }
            });
        }

        public bool GetOriginatorProcessId(ref uint processId)
        {
            var pid = CallerProcessId();
            if (pid == null) return false;
            processId = pid.Value;
            return true;
        }

        /// <summary>The client's thread is not visible through a socket.</summary>
        public bool GetOriginatorThreadId(ref uint threadId)
        {
            // This stub always returns false, whereas the library's driver reports the thread that
            // issued the request.
            return false;
        }

        public bool GetOriginatorProcessName(ref string processName)
        {
            var pid = CallerProcessId();
            var name = pid == null ? null : ReadLink($"/proc/{pid}/exe");
            if (name == null) return false;
            processName = name;
            return true;
        }

        /// <summary>Inside a callback, the process that owns the client end of the request's loopback connection (read from /proc).</summary>
        private uint? CallerProcessId()
        {
            var caller = _caller;
            if (caller?.RemoteEndPoint == null || caller.LocalEndPoint == null) return null;
            try
            {
                string clientPort = ":" + caller.RemoteEndPoint.Port.ToString("X4"), serverPort = ":" + caller.LocalEndPoint.Port.ToString("X4");
                var inode = new[] { "/proc/net/tcp", "/proc/net/tcp6" }.Where(File.Exists).SelectMany(File.ReadLines)
                    .Select(line => line.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries))
                    .Where(f => f.Length > 9 && f[1].EndsWith(clientPort) && f[2].EndsWith(serverPort))
                    .Select(f => "socket:[" + f[9] + "]").FirstOrDefault();
                if (inode == null) return null;
                foreach (var dir in Directory.GetDirectories("/proc"))
                {
                    uint pid;
                    if (!uint.TryParse(Path.GetFileName(dir), out pid)) continue;
                    try
                    {
                        if (Directory.GetFiles(dir + "/fd").Any(fd => ReadLink(fd) == inode)) return pid;
                    }
                    catch (Exception)
                    {
                        // process gone or not ours to read
                    }
                }
            }
            catch (Exception)
            {
                // no /proc here
            }
            return null;
        }

        [DllImport("libc", EntryPoint = "readlink")]
        private static extern int NativeReadLink(string path, byte[] buffer, int size);

        private static string ReadLink(string path)
        {
            try
            {
                var buffer = new byte[1024];
                int length = NativeReadLink(path, buffer, buffer.Length);
                return length > 0 ? Encoding.UTF8.GetString(buffer, 0, length) : null;
            }
            catch (Exception)
            {
                return null;
            }
        }
    }
}
