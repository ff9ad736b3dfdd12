// Stand-in for the document server: the document tree it keeps in memory (workspaces, folders, files and their versions).
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;

namespace CoreDataServer
{
    /// <summary>An error the server answers with its status and {"error_message": ...}.</summary>
    public class HttpError : Exception
    {
        public HttpError(int status, string message) : base(message) { Status = status; }
        public int Status { get; }
    }

    public class FileVersion
    {
        public int Number;
        public string SnapshotId;
        public byte[] Data;
        public string Digest;
        public DateTime Created;
        public string Author;
    }

    public class Node
    {
        public string Id, ParentId, Name, Title, Type, MessageId;
        public bool Deleted;
        public DateTime Created, Modified;
        public readonly List<FileVersion> Versions = new List<FileVersion>();

        public FileVersion Current => Versions.Count == 0 ? null : Versions[Versions.Count - 1];
        public bool IsFile => Type == DocumentTree.File;
    }

    /// <summary>
    /// The tree: the root (id "0", path "/") holds the workspaces (projects); folders and files lie below. Names are
    /// unique among the live children of a folder, case-insensitively. Deleting marks a node deleted (restorable);
    /// a folder with live children cannot be deleted (409).
    /// </summary>
    public class DocumentTree
    {
        public const string File = "File", Folder = "Folder", Workspace = "Workspace", RootId = "0";

        private readonly Dictionary<string, Node> _nodes = new Dictionary<string, Node>();
        private int _lastId;
        public readonly object Lock = new object();

        public DocumentTree()
        {
            var now = DateTime.UtcNow;
            _nodes[RootId] = new Node { Id = RootId, Name = "", Title = "", Type = Folder, Created = now, Modified = now };
        }

        public Node Root => _nodes[RootId];

        /// <summary>Adds the folder's subfolders and files: those at the top become workspaces.</summary>
        public void Seed(string dir, Node parent = null)
        {
            parent = parent ?? Root;
            foreach (var sub in Directory.GetDirectories(dir).OrderBy(d => d, StringComparer.Ordinal))
            {
                var node = Add(parent, Path.GetFileName(sub), parent == Root ? Workspace : Folder, Directory.GetCreationTimeUtc(sub));
                Seed(sub, node);
                node.Modified = Directory.GetLastWriteTimeUtc(sub);
            }
            foreach (var file in Directory.GetFiles(dir).OrderBy(f => f, StringComparer.Ordinal))
            {
                var node = Add(parent, Path.GetFileName(file), File, System.IO.File.GetCreationTimeUtc(file));
                node.Title = Path.GetFileNameWithoutExtension(file);
                AddVersion(node, System.IO.File.ReadAllBytes(file), null);
                node.Modified = node.Current.Created = System.IO.File.GetLastWriteTimeUtc(file);
            }
        }

        private Node Add(Node parent, string name, string type, DateTime created)
        {
            var node = new Node
            {
                Id = (++_lastId).ToString(), ParentId = parent.Id, Name = name, Title = name, Type = type,
                Created = created, Modified = created
            };
            _nodes[node.Id] = node;
            Touch(parent);
            return node;
        }

        private static void Touch(Node node) => node.Modified = DateTime.UtcNow;

        /// <summary>The live node with this id; 404 when unknown, 410 when deleted (unless allowed).</summary>
        public Node Get(string id, bool allowDeleted = false)
        {
            if (id == null || !_nodes.TryGetValue(id, out var node))
                throw new HttpError(404, $"Document '{id}' does not exist");
            if (node.Deleted && !allowDeleted)
                throw new HttpError(410, $"Document '{id}' has been deleted");
            return node;
        }

        public Node Parent(Node node) => node.ParentId == null ? null : _nodes[node.ParentId];

        public IEnumerable<Node> Children(Node node) =>
            _nodes.Values.Where(n => n.ParentId == node.Id && !n.Deleted).OrderBy(n => n.Type == File).ThenBy(n => n.Name, StringComparer.OrdinalIgnoreCase);

        public IEnumerable<Node> All => _nodes.Values.Where(n => !n.Deleted && n.Id != RootId && IsLive(n));

        private bool IsLive(Node node)
        {
            for (var n = node; n != null; n = Parent(n))
                if (n.Deleted) return false;
            return true;
        }

        public string PathOf(Node node)
        {
            var names = new List<string>();
            for (var n = node; n.Id != RootId; n = Parent(n)) names.Insert(0, n.Name);
            return "/" + string.Join("/", names);
        }

        /// <summary>The workspace (project) the node lies in, or null for the root.</summary>
        public Node WorkspaceOf(Node node)
        {
            var n = node;
            while (n != null && n.ParentId != RootId) n = Parent(n);
            return n;
        }

        /// <summary>The live node at a virtual path such as "/Project/Folder/file.txt"; 404 when there is none.</summary>
        public Node ByPath(IEnumerable<string> names)
        {
            var node = Root;
            foreach (var name in names)
            {
                node = Children(node).FirstOrDefault(c => string.Equals(c.Name, name, StringComparison.OrdinalIgnoreCase));
                if (node == null) throw new HttpError(404, $"No document at '/{string.Join("/", names)}'");
            }
            return node;
        }

        private void CheckName(Node parent, string name, Node self = null)
        {
            if (string.IsNullOrWhiteSpace(name) || name.IndexOfAny(new[] { '/', '\\' }) >= 0)
                throw new HttpError(400, $"'{name}' is not a valid name");
            if (Children(parent).Any(c => c != self && string.Equals(c.Name, name, StringComparison.OrdinalIgnoreCase)))
                throw new HttpError(409, $"'{name}' already exists in '{PathOf(parent)}'");
        }

        private Node Container(string parentId)
        {
            var parent = Get(string.IsNullOrEmpty(parentId) ? RootId : parentId);
            if (parent.IsFile) throw new HttpError(400, $"Document '{parent.Id}' is not a folder");
            return parent;
        }

        /// <summary>A folder; made at the top level it is a workspace.</summary>
        public Node CreateFolder(string parentId, string title)
        {
            var parent = Container(parentId);
            CheckName(parent, title);
            return Add(parent, title, parent.Id == RootId ? Workspace : Folder, DateTime.UtcNow);
        }

        public Node CreateFile(string parentId, string name, string title, byte[] data, string author)
        {
            var parent = Container(parentId);
            CheckName(parent, name);
            var node = Add(parent, name, File, DateTime.UtcNow);
            node.Title = string.IsNullOrEmpty(title) ? Path.GetFileNameWithoutExtension(name) : title;
            AddVersion(node, data, author);
            return node;
        }

        /// <summary>A snapshot id that is not the current one means the client wrote over another's change: 409.</summary>
        public void CheckSnapshot(Node node, string snapshotId)
        {
            if (!string.IsNullOrEmpty(snapshotId) && node.Current != null && node.Current.SnapshotId != snapshotId)
                throw new HttpError(409, $"'{node.Name}' was changed on the server (snapshot {node.Current.SnapshotId}, not {snapshotId})");
        }

        public FileVersion AddVersion(Node node, byte[] data, string author)
        {
            if (!node.IsFile) throw new HttpError(400, $"Document '{node.Id}' is not a file");
            var number = node.Versions.Count + 1;
            var version = new FileVersion
            {
                Number = number, SnapshotId = node.Id + "." + number, Data = data, Digest = Md5Hex(data),
                Created = DateTime.UtcNow, Author = author
            };
            node.Versions.Add(version);
            Touch(node);
            Touch(Parent(node));
            return version;
        }

        public void Rename(Node node, string name, string title)
        {
            if (node.Id == RootId) throw new HttpError(400, "The root cannot be renamed");
            CheckName(Parent(node), name, node);
            node.Name = name;
            node.Title = title ?? name;
            Touch(node);
            Touch(Parent(node));
        }

        public void Move(Node node, string parentId, string name)
        {
            var parent = Container(parentId);
            if (node.Id == RootId) throw new HttpError(400, "The root cannot be moved");
            for (var n = parent; n != null; n = Parent(n))
                if (n == node) throw new HttpError(409, $"'{node.Name}' cannot be moved into itself");
            name = string.IsNullOrEmpty(name) ? node.Name : name;
            CheckName(parent, name, node);
            if (!node.IsFile) node.Type = parent.Id == RootId ? Workspace : Folder;
            Touch(Parent(node));
            node.ParentId = parent.Id;
            node.Name = name;
            Touch(node);
            Touch(parent);
        }

        public void Delete(Node node)
        {
            if (node.Id == RootId) throw new HttpError(409, "The root cannot be deleted");
            var children = Children(node).Count();
            if (children > 0)
                throw new HttpError(409, $"'{node.Name}' is not empty ({children} documents inside)");
            node.Deleted = true;
            Touch(node);
            Touch(Parent(node));
        }

        /// <summary>Restores a deleted node and its deleted ancestors; 409 when one of their names is taken again.</summary>
        public void Restore(Node node)
        {
            if (!node.Deleted) throw new HttpError(409, $"'{node.Name}' is not deleted");
            var chain = new List<Node>();
            for (var n = node; n.Deleted; n = Parent(n)) chain.Insert(0, n);
            foreach (var n in chain)
            {
                CheckName(Parent(n), n.Name, n);
                n.Deleted = false;
                Touch(n);
                Touch(Parent(n));
            }
        }

        /// <summary>True when the node, or anything in it, changed after <paramref name="since"/>.</summary>
        public bool ModifiedSince(Node node, DateTime since) =>
            node.Modified > since || _nodes.Values.Any(n => n.ParentId == node.Id && ModifiedSince(n, since));

        public static string Md5Hex(byte[] data)
        {
            using (var md5 = MD5.Create())
                return BitConverter.ToString(md5.ComputeHash(data)).Replace("-", "").ToLowerInvariant();
        }
    }
}
