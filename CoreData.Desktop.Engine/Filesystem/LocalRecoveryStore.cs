/*
 * Keeps encrypted, timestamped copies of files in a folder under the user's local application
 * data, mirroring each node's folder, so their content can later be decrypted back. Initialize
 * must run first: it sets the root and key, loads the existing files into a set ordered by the
 * timestamp prefix of each name, and totals their sizes. AddFile validates the size and evicts the
 * oldest copies through GarbageCollectFiles until the new content fits under MaxStoreSize. It then
 * encrypts the stream into a new prefixed file. Eviction and DeleteFile both use DeleteStoreFile,
 * which drops the set entry and subtracts its size. Garbage collection also drops copies older
 * than 30 days.
 */
using CoreData.Common;
using CoreData.Common.Encryption;
using CoreData.Common.Extensions;
using CoreData.Rest.Contracts.Nodes;
using System;
using System.Collections.Generic;
using System.Linq;
using log4net;
using Pri.LongPath;
using Directory = Pri.LongPath.Directory;
using File = Pri.LongPath.File;
using Path = Pri.LongPath.Path;
using FileInfo = Pri.LongPath.FileInfo;
using System.IO;
using System.Reflection;
using System.Security.Cryptography;

namespace CoreData.Desktop.Engine.Filesystem
{
    public class LocalRecoveryStore : ILocalRecoveryStore
    {
        private static readonly ILog Log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);
        /// <summary>
        /// Ordered by file name, whose prefix is the sortable timestamp, so the oldest copy comes first.
        /// </summary>
        private readonly SortedSet<String> _store = new SortedSet<String>(Comparer<String>.Create((a, b) =>
        {
            // Names that tie, such as the same prefixed name in two folders, fall back to the full
            // path so both stay in the set.
            int order = string.CompareOrdinal(Path.GetFileName(a), Path.GetFileName(b));
            return order != 0 ? order : string.CompareOrdinal(a, b);
        }));
        /// <summary>
        /// Running byte total of the tracked files, compared against MaxStoreSize by
        /// GarbageCollectFiles.
        /// </summary>
        private long _storeSize = 0;
        private const long MAX_STORE_AGE_DAYS = 30;
        private const long MIN_STORE_SIZE =    104857600; // 100 MB
        private const long MAX_STORE_SIZE =    524288000; // 500 MB
        private const int MaxPathSize = 259; // Cannot write files that are longer than this. They will not be saved in the local recovery store.

        private const string FileNamePrefixFormat = "__{0:yyyyMMddTHHmmss-fff}__";
        /// <summary>
        /// Two underscores, eight date digits, T, six time digits, a hyphen, three millisecond
        /// digits and two underscores: 2+8+1+6+1+3+2 = 23.
        /// </summary>
        private const int FileNamePrefixLength = 23; // Remember to update this if you change the prefix format

        public LocalRecoveryStore()
        {
            // ValidateFileAllocationSize refuses content larger than this; MaxStoreSize stays 0
            // until Initialize fills it in.
            MaxFileSize = 51916800;
            // CalculateStoreSize measures free space on this drive.
            RecoveryDrive = Path.GetPathRoot(UserAppDataPath);
        }

        public string RecoveryDrive { get; }
        public string RootDirectory { get; private set; }
        public string CryptoKey { get; private set; }
        public long MaxStoreSize { get; set; }
        public long MaxFileSize { get; set; }

        public event Action<string> FailedToAddNoteToRecoveryStoreFileToBigEvent;
        public event Action<string, string> FailedToAddNoteToRecoveryStoreFileErrorEvent;

        public string GetFileName(string localStoreFileName)
        {
            // Assumes the name starts with the 23-character prefix; a shorter string makes
            // Substring throw.
            return localStoreFileName.Substring(FileNamePrefixLength); // Remove the prefix
        }

        /// <summary>
        /// Fills files with full paths, putting each folder's subfolders before its own files. A
        /// failure in one folder is logged and that folder's entries are left out, while the walk
        /// continues elsewhere.
        /// </summary>
        public void ListFiles(string path, List<string> files)
        {
            try
            {
                // Depth first search to get paths sorted correctly
                foreach (var d in Directory.EnumerateDirectories(path))
                {
                    ListFiles(d, files);
                }
                files.AddRange(Directory.EnumerateFiles(path));
            } catch (Exception e)
            {
                Log.Error("Failed to list files in " + path, e);
            }
        }

        /// <summary>
        /// Maps path to its folder under RootDirectory and returns the newest stored copy of its
        /// file name there. Returns null when the folder or a copy is missing. Copies of one name
        /// in one folder differ only in their prefix, so sorting and reversing puts the latest
        /// first.
        /// </summary>
        public string LatestRecoveryStoreFilepath(string path)
        {
            string localFileDir = Path.GetDirectoryName(path);
            string fileName = Path.GetFileName(path);
            // Dropping the leading separator makes Path.Combine treat the folder as relative to
            // RootDirectory.
            if (localFileDir.StartsWith("\\") || localFileDir.StartsWith("/")) localFileDir = localFileDir.Substring(1);
            string localDir = Path.Combine(RootDirectory, localFileDir);

            if (!Directory.Exists(localDir)) { return null; }

            List<string> files = new List<string>();
            ListFiles(localDir, files);
            files.Sort();
            files.Reverse();

            foreach (var localPath in files)
            {
                if (IsCopyOf(localPath, localDir, fileName))
                {
                    return Path.Combine(localDir, localPath);
                }
            }
            
            return null;
        }

        public void Initialize(string cryptoKeyText)
        {
            var localRecoveryStorePath = Path.Combine(UserAppDataPath, "CoreData Solutions ehf", "CoreData Desktop", "LocalRecoveryStore");
            if (!File.Exists(localRecoveryStorePath))
            {
                Directory.CreateDirectory(localRecoveryStorePath);
            }

            // Zero means no limit was set before Initialize, so it is derived from free space on
            // RecoveryDrive.
            if (MaxStoreSize == 0) MaxStoreSize = CalculateStoreSize();

            // AddFile, the recovery methods and the path helpers depend on these two values, so
            // they need Initialize to have run.
            RootDirectory = localRecoveryStorePath;
            CryptoKey = cryptoKeyText;

            List<string> files = new List<string>();
            Log.Debug("Initializing recovery store at " + RootDirectory);
            ListFiles(RootDirectory, files);

            // A set throws nothing on duplicates, so this catch is never reached; the size is
            // still added for every listed path.
            foreach (string filePath in files)
            {
                try
                {
                    _store.Add(filePath);
                }
                catch (ArgumentException ae)
                {
                    Log.Info("Failed to add entry to recovery store store manager", ae);
                }
                _storeSize += new FileInfo(filePath).Length;
            }

            // An allocation of zero just trims the loaded files to MaxStoreSize and drops expired
            // ones.
            GarbageCollectFiles(0);
        }

        public void GarbageCollectFiles(long allocSize)
        {
            // Evicts files, oldest first, until the new allocation fits.
            while (allocSize + _storeSize > MaxStoreSize && _store.Any())
            {
                // For example, with MaxStoreSize 100 MB, 95 MB stored and allocSize 10 MB, the
                // oldest files go until at most 90 MB remain.
                string filePath = _store.First();
                if (File.Exists(filePath))
                {
                    try
                    {
                        DeleteStoreFile(filePath);
                    }
                    catch (IOException e)
                    {
                        Log.Error("Failed to delete file " + filePath + " in GC", e);
                    }
                }
                // Removing the entry even when the file is missing or its delete failed lets the
                // loop move on instead of retrying the same entry.
                _store.Remove(filePath);
            }

            if (!_store.Any()) return;
            string firstPath = _store.First();
            FileInfo firstFile = new FileInfo(firstPath);
            // The age sweep stops at the first entry that is not expired; all later ones are newer.
            while (firstFile.CreationTime < DateTime.Now.AddDays(-MAX_STORE_AGE_DAYS))
            {
                if (File.Exists(firstPath))
                {
                    try
                    {
                        DeleteStoreFile(firstPath);
                    }
                    catch (IOException e)
                    {
                        Log.Error("Failed to delete outdated file " + firstPath + " in GC", e);
                    }
                }
                // As in the size loop, removal keeps the sweep moving when a delete fails.
                _store.Remove(firstPath);

                if (!_store.Any()) break;
                firstPath = _store.First();
                firstFile = new FileInfo(firstPath);
            }
        }

        /// <summary>
        /// Decrypts the store file into targetFileName with CryptoKey. A CryptographicException
        /// gives false, while other errors, such as a missing file, propagate.
        /// </summary>
        public bool RecoverFile(string filename, string targetFileName)
        {
            using (var fs = File.Open(filename, FileMode.Open))
            {
                try
                {

                    Decryption.Decrypt(fs, targetFileName, CryptoKey);
                    return true;
                }
                catch (CryptographicException e)
                {
                    Log.Error("Failed to recover file from encrypted local store", e);
                }
            }
            return false;
        }

        /// <summary>
        /// Returns the decrypted content as a stream, or null on a CryptographicException.
        /// </summary>
        public Stream RecoverFile(string filename)
        {
            using (var fs = File.Open(filename, FileMode.Open))
            {
                try
                {
                    return Decryption.DecryptToStream(fs, CryptoKey);
                }
                catch (CryptographicException e)
                {
                    Log.Error("Failed to recover file from encrypted local store", e);
                }
            }
            return null;
        }

        public void CreateDirectoryPath(string existingPath, string path)
        {
            // path must start with existingPath plus a separator; the rest is split and created
            // one level at a time.
            var dirs = path.Substring(existingPath.Length + 1).Split('\\', '/');
            // Example: existingPath C:\R and path C:\R\a\b leave a\b, so C:\R\a and then C:\R\a\b
            // are created.
            string checkPath = existingPath;
            foreach (var dir in dirs)
            {
                checkPath = Path.Combine(checkPath, dir);
                Log.Trace($"CreateDirectoryPath: creating \"{checkPath}\"");
                Directory.CreateDirectory(checkPath);
                Log.Trace($"CreateDirectoryPath: created \"{checkPath}\"");
            }
        }

        /// <summary>
        /// Returns the new store path, also written to node.LocalFilePath. Returns null for temp
        /// files, failed size checks or any thrown error, and only a thrown error raises the error
        /// event.
        /// </summary>
        public string AddFile(VirtualNode node)
        {
            string fileName = Path.GetFileName(node.Path);
            if (TempFileHelper.IsTempFile(fileName))
            {
                Log.Trace("AddFile: filename \"" + fileName + "\" is temp file");
                return null;
            }

            // Test file size
            if (!ValidateFileAllocationSize(node, out long allocSize))
            {
                return null;
            }

            // Get local file path. Create directories if nesseccary
            string fileDir = GetNodeDir(node);
            Log.Trace($"AddFile: Start filedir=\"{fileDir}\" | {node.DisplayInfo}");
            try
            {
                if (!Directory.Exists(fileDir))
                {
                    Log.Trace($"AddFile: filedir \"{fileDir}\" not exist");
                    CreateDirectoryPath(RootDirectory, fileDir);
                }

                // Room is made using the unencrypted content size; the encrypted file's actual
                // length is what gets added to the total afterwards.
                GarbageCollectFiles(allocSize);

                string filePath = GetNodeFilePath(node, fileDir);
                Log.Trace($"AddFile: filePath \"{filePath}\"");

                // Create the file
                CreateStoreFile(node.content.Stream, filePath);

                // Store the local file path. Used to determine if we need to download the file again
                return node.LocalFilePath = filePath;
            }
            catch (Exception e)
            {
                Log.Error("Failed to add file to recovery store " + node.Path, e);
                FailedToAddNoteToRecoveryStoreFileErrorEvent?.Invoke(node.Name, e.Message);
                return null;
            }
        }

        public void DeleteFile(VirtualNode node)
        {
            // Delete every file that corresponds to the node when file is renamed/deleted/moved
            string fileDir = GetNodeDir(node);
            string fileName = Path.GetFileName(node.Path);
            // The name is cut as GetNodeFilePath cuts it so it can match stored names. The matches
            // are copied to a list first because DeleteStoreFile removes entries from _store,
            // which cannot change while it is being enumerated.
            fileName = GetMaxAllowedFileName(fileName);
            // Matches by directory and name after the prefix, so every timestamped copy of the node goes.
            _store.Where(path => IsCopyOf(path, fileDir, fileName)).ToList().ForEach(DeleteStoreFile);
        }

        /// <summary>
        /// True for a timestamped copy of fileName, as cut to fit, directly in dir (not in a subfolder).
        /// </summary>
        private bool IsCopyOf(string storePath, string dir, string fileName)
        {
            // Both sides pass through GetDirectoryName, so dir is compared in the same form as the
            // folder of the stored path.
            return Path.GetDirectoryName(storePath) == Path.GetDirectoryName(Path.Combine(dir, fileName)) &&
                   GetFileName(Path.GetFileName(storePath)) == GetMaxAllowedFileName(fileName);
        }

        private string UserAppDataPath => Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);

        private string GetNodeDir(VirtualNode node)
        {
            // Example: C:\docs\a.txt gives C:\docs, whose text after the first character starts
            // with :\, so three characters go and the copy lands in RootDirectory\docs. A leading
            // separator, as in \docs\a.txt, is dropped the same way.
            string localFileDir = Path.GetDirectoryName(node.Path);
            if (localFileDir.StartsWith("\\") || localFileDir.StartsWith("/"))
            {
                localFileDir = localFileDir.Substring(1);
            }
            else if (localFileDir.Substring(1).StartsWith(":\\"))
            {
                localFileDir = localFileDir.Substring(3);
            }
            return Path.Combine(RootDirectory, localFileDir);
        }

        private string GetNodeFilePath(VirtualNode node, string fileDir)
        {
            string localFileName = Path.GetFileName(node.Path);
            localFileName = GetMaxAllowedFileName(localFileName);
            // Every store name starts with the same fixed-width local timestamp, so ordinal order
            // across the set is chronological and GarbageCollectFiles can treat the first entry as
            // the oldest.
            string timestamp = string.Format(FileNamePrefixFormat, DateTime.Now);
            return Path.Combine(fileDir, timestamp + localFileName);
        }

        private void CreateStoreFile(Stream s, string filePath)
        {
            Log.Trace($"CreateStoreFile: filePath \"{filePath}\"");
            // Rewinds so the whole content is encrypted even if the stream was read before; the
            // stream must support seeking.
            s.Position = 0;
            using (var dstStream = File.Open(filePath, FileMode.OpenOrCreate))
            {
                Log.Trace($"CreateStoreFile: filePath \"{filePath}\" was opened");
                Encryption.Encrypt(s, dstStream, CryptoKey);
            }
            _store.Add(filePath);
            // Counts the on-disk length, as Initialize adds and DeleteStoreFile subtracts.
            _storeSize += new FileInfo(filePath).Length;
        }

        private void DeleteStoreFile(string filePath)
        {
            FileInfo fi = new FileInfo(filePath);
            _store.Remove(filePath);
            // The length is read before Delete so the total drops by exactly the removed file's
            // size.
            long size = fi.Length;
            fi.Delete();
            _storeSize -= size;
        }

        private bool ValidateFileAllocationSize(VirtualNode node, out long allocSize)
        {
            // Null content fails with allocSize 0. Content larger than MaxFileSize fails and
            // raises the too-big event with the node name, while a size equal to the limit passes.
            if (node.content == null)
            {
                Log.ErrorFormat("File allocation validation failed. Node: {0}", node.GetInfoWithStackTrace());
                allocSize = 0;
                return false;
            }
            allocSize = node.content.GetSize();
            if (allocSize > MaxFileSize)
            {
                Log.Info("Skipping " + node.Path + " (" + node.Size + ") from recovery store due to filesize limit");
                FailedToAddNoteToRecoveryStoreFileToBigEvent?.Invoke(node.Name);
                return false;
            }
            Log.DebugFormat("File allocation validated. Size: {0} for {1}", allocSize, node.DisplayInfo);
            return true;
        }

        private string GetMaxAllowedFileName(string fileName)
        {
            // Ensures that the file name is shorter than the max path size
            if (fileName.Length + FileNamePrefixLength < MaxPathSize) return fileName;
            // Example: a 240-character name ending in .docx gives 240 + 23 = 263, which is not
            // below 259. So leftLength = 259 - (5 + 23) = 231, the stem is cut to 230 characters,
            // and the result is 235 characters, or 258 with the prefix.
            string ext = Path.GetExtension(fileName);
            var leftLength = MaxPathSize - (ext.Length + FileNamePrefixLength) ;
            return Path.GetFileNameWithoutExtension(fileName).Substring(0, leftLength-1) + ext;
        }

        private long CalculateStoreSize()
        {
            var driveInfo = new DriveInfo(RecoveryDrive);
            // Takes 30% of free space, clamped to 100–500 MB: 1 GB free gives about 307 MB, kept
            // as is, while 200 MB free gives 60 MB, raised to 100 MB.
            long availableFreeSpace = driveInfo.AvailableFreeSpace;
            // Using between 100 MB - 500 MB of available space.
            return Math.Max(MIN_STORE_SIZE, Math.Min((long)Math.Floor(availableFreeSpace * 0.3), MAX_STORE_SIZE));
        }
    }
}
