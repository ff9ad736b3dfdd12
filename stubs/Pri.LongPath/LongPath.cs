// Stand-in for the Pri.LongPath library (not on the package registry): only the members this program calls, handed on to System.IO.
using System;
using System.Collections.Generic;
using System.IO;

namespace Pri.LongPath
{
    public static class File
    {
        public static bool Exists(string path) => System.IO.File.Exists(path);
        public static FileStream Open(string path, FileMode mode) => System.IO.File.Open(path, mode);
    }

    public static class Directory
    {
        public static DirectoryInfo CreateDirectory(string path) => System.IO.Directory.CreateDirectory(path);
        public static bool Exists(string path) => System.IO.Directory.Exists(path);
        public static IEnumerable<string> EnumerateDirectories(string path) => System.IO.Directory.EnumerateDirectories(path);
        public static IEnumerable<string> EnumerateFiles(string path) => System.IO.Directory.EnumerateFiles(path);
    }

    public static class Path
    {
        public static string Combine(params string[] paths) => System.IO.Path.Combine(paths);
        public static string GetDirectoryName(string path) => System.IO.Path.GetDirectoryName(path);
        public static string GetExtension(string path) => System.IO.Path.GetExtension(path);
        public static string GetFileName(string path) => System.IO.Path.GetFileName(path);
        public static string GetFileNameWithoutExtension(string path) => System.IO.Path.GetFileNameWithoutExtension(path);
        public static string GetPathRoot(string path) => System.IO.Path.GetPathRoot(path);
    }

    public class FileInfo
    {
        private readonly System.IO.FileInfo _info;

        public FileInfo(string fileName) { _info = new System.IO.FileInfo(fileName); }

        public bool Exists => _info.Exists;
        public long Length => _info.Length;
        public DateTime CreationTime => _info.CreationTime;
        public void Delete() => _info.Delete();
    }
}
