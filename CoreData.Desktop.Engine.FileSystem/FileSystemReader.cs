/*
 * Maps the callbacks of a virtual file system onto virtual nodes from the core file system and its
 * node cache. These callbacks are open, close, file information, directory listing, reads and
 * empty-directory checks. OpenFile puts a reference-counted FileStreamContext in the handle's
 * UserContext. ReadFile fills that context lazily with a content stream, and CloseFile saves,
 * unlocks or schedules clearing of content only at the last close. Directory listing keeps a
 * DirectoryEnumerationContext in the enumeration's UserContext across calls. A set of paths whose
 * read failed makes later reads fail fast until the path is opened or closed again.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Reflection;
using System.Threading.Tasks;
using CallbackFS;
using CoreData.Common.Config;
using CoreData.Common.Diagnostics;
using CoreData.Common.Extensions;
using CoreData.Common.Reporters;
using CoreData.Common.Utils;
using CoreData.Desktop.Engine.Async;
using CoreData.Desktop.Engine.Async.Tasks;
using CoreData.Desktop.Engine.Filesystem;
using CoreData.Rest.Contracts.Nodes;
using log4net;
using WindowsFileAttributes = System.IO.FileAttributes;

namespace CoreData.Desktop.Engine.FileSystem
{
    /// <summary>
    /// Each callback runs inside an ExecutionScope named after the method, and logs and rethrows
    /// unexpected exceptions. ReadFile is the exception: it turns every failure into one generic
    /// read fault.
    /// </summary>
    public class FileSystemReader : IFileSystemReader
    {
        /// <summary>
        /// Marker paths that can be probed to query or control the engine. They are compared with
        /// the trimmed callback name, which is why they keep the leading backslash. Probing the
        /// busy path reports whether any task is queued; probing the flush path clears the node
        /// caches.
        /// </summary>
        private static class IntegrationTestsConstants
        {
            internal const string TaskQueueBusyFileName = @"\taskqueue.busy";
            internal const string ClearCacheFileName = @"\cache.flush";
        }
        
        private static readonly ILog Log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);
        /// <summary>
        /// Close operations that take longer than this are logged at Info level with their
        /// duration.
        /// </summary>
        private readonly TimeSpan LongOperationTreshold = TimeSpan.FromSeconds(1);
        /// <summary>
        /// Paths whose last ReadFile failed. ReadFile refuses them at once with ERROR_READ_FAULT,
        /// so a failing download is not retried on every read. OpenFile and CloseFile remove the
        /// path, which allows one more attempt after a fresh open or close.
        /// </summary>
        private readonly HashSet<string> _errorReadPaths = new HashSet<string>();
        /// <summary>
        /// Per-path marker written when a file closes. While an entry lives (five seconds), later
        /// closes of the same path skip RefreshIfStale. The path is used as both key and value.
        /// </summary>
        private readonly System.Runtime.Caching.MemoryCache _closingFileChattyMemoryCache = new System.Runtime.Caching.MemoryCache("ClosingFileChattyMemoryCache");
        
        private readonly IConfiguration _configuration;
        private readonly ICoreFS _coreFS;
        private readonly IFileSystemStorages _fileSystemStorages;
        private readonly CoreData.Desktop.Engine.Filesystem.IFileSystem _fileSystem;
        private readonly IOpenFileManager _openFileManager;
        /// <summary>
        /// Resolved only on first access, which happens only when CanSupportFile has to show an
        /// error balloon.
        /// </summary>
        private readonly Lazy<IBubbleProvider> _bubbleProvider;
        private readonly ITaskManager _taskManager;

        private IBubbleProvider BubbleProvider => _bubbleProvider.Value;

        /// <summary>
        /// Only stores the dependencies; the bubble provider stays unresolved here.
        /// </summary>
        public FileSystemReader(IConfiguration configuration, ICoreFS coreFS, IFileSystemStorages fileSystemStorages, CoreData.Desktop.Engine.Filesystem.IFileSystem fileSystem, IOpenFileManager openFileManager, Lazy<IBubbleProvider> bubbleProvider, ITaskManager taskManager)
        {
            _configuration = configuration;
            _coreFS = coreFS;
            _fileSystemStorages = fileSystemStorages;
            _fileSystem = fileSystem;
            _openFileManager = openFileManager;
            _bubbleProvider = bubbleProvider;
            _taskManager = taskManager;
        }
        
        /// <summary>
        /// Windows access-right bits read from the desiredAccess argument. Any one write bit counts
        /// as a write request and the delete bit as a delete request; for example 0x10002 asks for
        /// both write data and delete.
        /// </summary>
        private const uint FileWriteData = 0x002;
        private const uint FileAppendData = 0x004;
        private const uint FileWriteEa = 0x010;
        private const uint FileWriteAttributes = 0x100;
        private const uint WriteAccessMask = FileWriteData | FileAppendData | FileWriteEa | FileWriteAttributes;
        private const uint DeleteAccessMask = 0x10000;

        /// <summary>
        /// Opens a path for a callback handle. A handle that already carries a context only bumps
        /// its open count, so opens and closes must pair up with CloseFile, which acts only at the
        /// last close. Otherwise it waits for pending renames of the path and loads the node. It
        /// then checks write and delete rights against that node and stores a new context for any
        /// path but the root.
        /// </summary>
        public void OpenFile(string fileName, uint desiredAccess, uint fileAttributes, uint shareMode, CbFsFileInfo fileInfo,
                CbFsHandleInfo handleInfo)
        {

            using (ExecutionScope.Begin(typeof(FileSystemReader), "OpenFile"))
            {
                // Every comparison below uses the trimmed name, including those against the marker
                // names and the failed-read set.
                fileName = fileName.TrimFilename();
                // The busy marker opens only while the task manager reports at least one task.
                // With an empty queue it behaves as a missing file, so polling it tells whether
                // work is pending.
                if (fileName == IntegrationTestsConstants.TaskQueueBusyFileName)
                {
                    if (_taskManager.GetTasksInfo().Any())
                    {
                        return;
                    }

                    throw new ECBFSError("File not found", WinErrors.ERROR_FILE_NOT_FOUND);
                }
                
                // A new open clears any earlier read failure for this path so ReadFile may try the
                // download again.
                if (_errorReadPaths.Remove(fileName))
                {
                    Log.Info("Path \"" + fileName + "\" was removed from prevention list by OpenFile");
                }
    
                try
                {
                    // A non-zero UserContext means this file object already has a context. The one
                    // context serves every handle, and its counter tracks how many CloseFile calls
                    // must come before the real close.
                    if (!fileInfo.UserContext.IsZero())
                    {
                        Log.Debug(string.Format("OpenFile {0} Context exists, Access: {1}, Mode:{2}", fileName, desiredAccess, shareMode));
                        FileStreamContext existingContext = fileInfo.UserContext.To<FileStreamContext>();
                        existingContext.IncrementCounter();
                        return;
                    }

                    // Rename tasks hold transformed paths, so the callback name is transformed
                    // before it is matched as either source or destination.
                    string transformed = PathInfoHelper.TransformPath(fileName);
                    var renameTasks = _taskManager.GetTasksInfo<RenameFileTask>(p => p.SrcFileName == transformed || p.DstFileName == transformed);
                    try
                    {
                        // The open waits for those renames; a failed one is only logged.
                        Task.WhenAll(renameTasks.Select(info => info.Task).ToArray()).Wait();
                    }
                    catch (Exception exception)
                    {
                        Log.Error(exception);
                    }

                    FileStreamContext fileStreamContext = new FileStreamContext();
                    // GetNode returns null for an unknown path. The root alone is let through,
                    // because it is handled with a zero context below.
                    VirtualNode node = _coreFS.GetNode(fileName);
                    if (node == null)
                    {
                        Log.Warn("OpenFile document doesn't exist " + fileName);
                    }

                    if (node == null && fileName != @"\")
                    {
                        Log.Warn("Could not open file " + fileName + " Not found!");
                        throw new ECBFSError("Could not open file.", WinErrors.ERROR_FILE_NOT_FOUND);
                    }

                    // Only the root reaches this line without a node; it is not write blocked.
                    var writeBlocked = node?.canWrite() == false;

                    // Write rights are refused only for files; a folder that cannot be written
                    // still opens with write bits set. Example: desiredAccess 0x2 on a
                    // non-writable file fails with ERROR_ACCESS_DENIED, while 0x1 shares no bit
                    // with the mask and passes.
                    if (node != null && writeBlocked && node.IsFile && (desiredAccess & WriteAccessMask) > 0)
                    {
                        Log.Info("OpenFile " + fileName + " Write Access denied");
                        throw new ECBFSError("Open for write access denied", WinErrors.ERROR_ACCESS_DENIED);
                    }

                    // Delete rights are checked the same way, through canDelete and again only for
                    // files.
                    if (node != null && node.IsFile && !node.canDelete() && (desiredAccess & DeleteAccessMask) > 0)
                    {
                        Log.Info("OpenFile " + fileName + " Delete Access denied");
                        throw new ECBFSError("Open for delete access denied", WinErrors.ERROR_ACCESS_DENIED);
                    }

                    fileStreamContext.Node = node;

                    // The root gets no context, so CloseFile returns early for it and nothing is
                    // registered with the open-file manager.
                    if (fileName.Equals(@"\"))
                    {
                        fileInfo.UserContext = IntPtr.Zero;
                    }
                    else
                    {
                        // The context goes into the handle's UserContext and starts with one open.
                        // Folders get a context too, but only files are registered with the
                        // open-file manager, matching the file-only CloseFile call on it.
                        fileInfo.UserContext = fileStreamContext.Allocate();
                        fileStreamContext.IncrementCounter();

                        if (node.IsFile)
                        {
                            _openFileManager.OpenFile(fileName);
                        }
                    }

                    if (node?.IsFile == true)
                    {
                        Log.Debug($"OpenFile {fileName} Access: {desiredAccess}, Mode:{shareMode}, Version: {node.Version}, Content: {node.content?.GetSize().ToString() ?? "none"}");
                    }
                    
                    return;
                }
                catch (ECBFSError)
                {
                    throw;
                }
                catch (Exception ex)
                {
                    Log.Error("OpenFile: " + fileName + " - unhandled exception", ex);
                    throw;
                }
            }
        }

        /// <summary>
        /// Releases a handle and returns whether RefreshIfStale reported the node as updated. Only
        /// the close that finds the open count at one does the real work: saving pending changes,
        /// unlocking or scheduling the clearing of cached content, freeing the context and
        /// notifying the open-file manager. Example: two OpenFile calls leave the count at 2; the
        /// first close only decrements it and returns false, and the second closes for real.
        /// </summary>
        public bool CloseFile(CbFsFileInfo fileInfo, CbFsHandleInfo handleInfo)
        {
            using (ExecutionScope.Begin(typeof(FileSystemReader), "CloseFile"))
            {
                bool updated = false;
                // Handles without a context, such as the root, have nothing to release and report
                // no update.
                if (fileInfo.UserContext.IsZero())
                {
                    return false;
                }

                // Start time for the slow-close log below.
                DateTime time = DateTime.Now;

                FileStreamContext context = fileInfo.UserContext.To<FileStreamContext>();
                string fileName = fileInfo.FileName.TrimFilename();
                // A close also clears a read failure, so the next open starts fresh.
                if (_errorReadPaths.Remove(fileName))
                {
                    Log.Info("Path \"" + fileName + "\" was removed from prevention list by CloseFile");
                }
                if (context.OpenCount > 1)
                {
                    Log.Debug("CloseFile decrement counter " + fileName);
                    context.DecrementCounter();
                    return false;
                }

                try
                {
                    System.IO.Stream stream = context.hStream;

                    // Save and content handling run only when the context holds a stream; without
                    // one, the close just frees the context and notifies.
                    if (stream != null)
                    {
                        Log.Debug("CloseFile pending " + context.PendingSave + ", " + fileName);
                        // Content kept only in local storage is never uploaded. DisableAutoSave
                        // decides whether this close must save. When it returns false, the
                        // autocommit has already saved and the upload is skipped.
                        if (context.PendingSave && !context.Node.LocalStorage)
                        {
                            if (_coreFS.DisableAutoSave(context.Node.Path))
                            {
                                Log.Info("CloseFile coredata save: " + context.Node.Path);
                                TaskInfo<UploadFileTask> uploadFileTaskInfo = _coreFS.SaveDocument(context.Node);
                                // The upload normally runs in the background. In low disk space
                                // mode the close blocks on it for up to CallbackEventTimeout minus
                                // 5000 ms (25000 ms for a 30000 ms timeout), and an upload failure
                                // surfaces as its inner exception. If the wait times out, the
                                // close goes on without the save having finished.
                                if (_coreFS.InLowDiskspaceMode())
                                {
                                    Log.Info("Low diskspace mode: Waiting for document save");
                                    try
                                    {
                                        uploadFileTaskInfo.Task.Wait(_configuration.CallbackEventTimeout - 5000);
                                    }
                                    catch (AggregateException aggregateException)
                                    {
                                        throw aggregateException.InnerException;
                                    }
                                }
                            }
                            else
                            {
                                Log.Info("Skip coredata save! - already done in autocommit " + fileName);
                            }
                        }
                        // Once no save is pending, the content lock is released so the clearing
                        // check below and the cache may drop it.
                        if (!context.PendingSave && !context.Node.LocalStorage && context.Node.hasContent())
                        {
                            context.Node.content.Locked = false;
                        }
                        // Content is considered for clearing only when the node has no pending
                        // save, pending write or uncommitted state. It is then cleared if it is no
                        // longer valid, or if low disk space mode is on and the content is not
                        // locked.
                        if (!context.Node.LocalStorage && !context.PendingSave && !context.Node.WritePending && !context.Node.Uncommitted && context.Node.hasContent())
                        {
                            if (!context.Node.content.IsValid || (_coreFS.InLowDiskspaceMode() && !context.Node.content.Locked))
                            {
                                Log.Info("OnFileClose: Clearing local content for " + context.Node.Path + " expired or storage limit reached");
                                VirtualNode node = context.Node;
                                // The clearing is delayed by NodeCacheTimeout rather than done at
                                // once, and the timer is kept on the node as clearTimeout. Whole
                                // seconds are used: 30.5 s becomes 30000 ms.
                                node.clearTimeout = EasyTimer.SetTimeout(() =>
                                {
                                    node.ClearContentGraceful();
                                },                                                                                     
                                    (int)_configuration.NodeCacheTimeout.TotalSeconds * 1000 // cache filesize for the time neccesary to avoid thumbnail generators to stall explorer
                                );
                            }
                        }
                    }

                    // The native context is freed before the notifications below, which keep using
                    // the managed context object already held.
                    fileInfo.UserContext.Deallocate();
                    fileInfo.UserContext = IntPtr.Zero;

                    // for files, call the Notification Queue
                    if (context.Node.IsFile)
                    {
                        _openFileManager.CloseFile(fileName);
                        // A temp file closed with delete-on-close set is removed from the local
                        // and node caches. A temp file closed without it gets no refresh, and only
                        // non-temp files go on to the stale check.
                        if (fileInfo.DeleteFile && TempFileHelper.IsTempFile(PathInfoHelper.GetFileName(context.Node.Path)))
                        {
                            Log.DebugFormat("Delete on Close: {0} from local cache and node cache", context.Node.Path);
                            _fileSystemStorages.DeleteTempNode(context.Node);
                        }
                        else if (!TempFileHelper.IsTempFile(PathInfoHelper.GetFileName(context.Node.Path)))
                        {
                            // do not notify when the noitification is for timed out notifications
                            string val = (string)_closingFileChattyMemoryCache.Get(context.Node.Path);
                            // RefreshIfStale runs at most once per path per five seconds. The
                            // entry is written before the call, so rapid repeated closes of the
                            // same path find it and skip. It is written again afterwards with the
                            // same expiry, even if the refresh throws.
                            if (val == null)
                            {
                                var expiryDate = DateTime.Now.AddSeconds(5);
                                try
                                {
                                    _closingFileChattyMemoryCache.Set(context.Node.Path, context.Node.Path, expiryDate);
                                    updated = _coreFS.RefreshIfStale(context.Node, context.Node.SnapshotId);
                                }
                                finally
                                {
                                    _closingFileChattyMemoryCache.Set(context.Node.Path, context.Node.Path, expiryDate);
                                }
                            }
                        }
                    }

                    // The timing covers the whole close, including any blocking save wait.
                    var optime = (DateTime.Now - time);
                    if (optime > LongOperationTreshold)
                    {
                        Log.InfoFormat("CloseFile {0} OpTime: {1}", fileName, optime);
                    }

                    return updated;

                }
                catch (Exception ex)
                {
                    Log.Error("CloseFile " + fileName + " - Unhandled exception", ex);
                    throw;
                }

            }
        }
        
        /// <summary>
        /// Answers existence and metadata queries. fileExists starts false, so every early return
        /// reports a missing file and only a found node sets it true. Missing timestamps (default
        /// DateTime) are reported as the current time. Size and allocation size are both the node
        /// size for files and zero for folders.
        /// </summary>
        public void GetFileInfo(string fileName, ref bool fileExists, ref DateTime creationTime, ref DateTime lastAccessTime,
            ref DateTime lastWriteTime, ref DateTime changeTime, ref long endOfFile, ref long allocationSize, ref long fileId,
            ref uint fileAttributes, ref uint numberOfLinks, ref string shortFileName, ref string realFileName)
        {
            using (ExecutionScope.Begin(typeof(FileSystemReader), "GetFileInfo"))
            {
                fileExists = false;
                fileName = fileName.TrimFilename();
                try
                {
                    // Cache Clear! For trouble shooting, sorry ^^
                    if (fileName == IntegrationTestsConstants.ClearCacheFileName)
                    {
                        // Probing the flush marker empties the node list and the directory cache
                        // and reloads the root listing. The marker itself is then reported as
                        // missing.
                        _fileSystemStorages.Cache.ClearList();
                        _fileSystemStorages.Cache.CleanDirectoryCache();
                        _fileSystemStorages.Cache.GetNodeChildrenEx("/"); // invalidates cache
                        Log.Info("Flushed node cache");
                        return;
                    }

                    // The busy marker exists while any task is queued, with a one-byte size and
                    // current timestamps, in line with OpenFile.
                    if (fileName == IntegrationTestsConstants.TaskQueueBusyFileName)
                    {
                        fileExists = _taskManager.GetTasksInfo().Any();
                        lastWriteTime = changeTime = lastAccessTime = creationTime = DateTime.Now;
                        endOfFile = 1;
                        return;
                    }
                    
                    
                    // Paths the file system cannot support are reported as missing; a failure of
                    // that check also shows a balloon.
                    if (!CanSupportFile(fileName))
                        return;
                    
                    VirtualNode node = _coreFS.GetNode(fileName);
                    if (node == null)
                    {
                        Log.Debug("GetFileInfo: " + fileName + " NotFound");
                        return;
                    }

                    fileExists = true;
                    creationTime = node.Created == default(DateTime) ? DateTime.Now : node.Created;
                    lastWriteTime = node.LastModified == default(DateTime) ? DateTime.Now : node.LastModified;
                    changeTime = lastWriteTime; // not sure, what HCFS sets here in KDE
                    lastAccessTime = DateTime.Now; // not sure, what HCFS sets here in KDE

                    if (node.IsFile)
                    {
                        endOfFile = node.Size;
                        fileAttributes = node.Attributes;
                    }
                    else
                    {
                        endOfFile = 0;
                        // Folders always get the Directory bit, merged with whatever attributes
                        // the node carries.
                        fileAttributes = Convert.ToUInt32(WindowsFileAttributes.Directory) | node.Attributes;
                    }
                    allocationSize = endOfFile;
                    fileId = 0L;

                    // ReadOnly follows canWrite for files and is cleared for folders. A ReadOnly
                    // bit stored in node.Attributes therefore never shows on a writable file or on
                    // any folder.
                    if (node.IsFile && !node.canWrite())
                    {
                        fileAttributes = fileAttributes | Convert.ToUInt32(WindowsFileAttributes.ReadOnly);
                    }
                    else
                    {
                        fileAttributes = fileAttributes & ~Convert.ToUInt32(WindowsFileAttributes.ReadOnly);
                    }

                    if (node.IsFile)
                    {
                        Log.Debug($"GetFileInfo Size: {endOfFile},\t Att: {fileAttributes},\t Cre: {creationTime.ToString("yyyy-MM-dd HH:mm:ss.fff")},\t Mod: = {lastWriteTime.ToString("yyyy-MM-dd HH:mm:ss.fff")} \tVersion: = {node.Version} \t Content: = {node.content?.GetSize().ToString() ?? "none"} \t {fileName}");
                    }
                    
                    return;
                }
                catch (Exception ex)
                {
                    Log.Error("GetFileInfo: " + fileName + " - unhandled exception", ex);
                    throw;
                }
            }
        }

        /// <summary>
        /// Returns one directory entry per call. The first call, or a restart, loads the folder's
        /// children from the node cache into a DirectoryEnumerationContext stored in UserContext.
        /// Later calls take the next entry from that context, filtered by mask. When no entry is
        /// left, the context is freed and UserContext zeroed, so a further call starts a new
        /// listing.
        /// </summary>
        public void EnumerateDirectory(CbFsFileInfo directoryInfo, CbFsHandleInfo handleInfo, CbFsDirectoryEnumerationInfo directoryEnumerationInfo,
            string mask, int index, bool restart, ref bool fileFound, ref string fileName, ref string shortFileName,
            ref DateTime creationTime, ref DateTime lastAccessTime, ref DateTime lastWriteTime, ref DateTime changeTime,
            ref long endOfFile, ref long allocationSize, ref long fileId, ref uint fileAttributes)
        {
            using (ExecutionScope.Begin(typeof(FileSystemReader), "EnumerateDirectory"))
            {
                DirectoryEnumerationContext enumerationContext = null;
                VirtualNode fsInfo = null;
                try
                {
                    // A restart throws away the saved position so the listing is rebuilt from the
                    // cache below.
                    if (restart)
                    {
                        directoryEnumerationInfo.UserContext.Deallocate();
                        directoryEnumerationInfo.UserContext = IntPtr.Zero;
                    }
    
                    if (directoryEnumerationInfo.UserContext.IsZero())
                    {
                        DateTime dirListTime = DateTime.Now;
                        
                        try
                        {
                            // There shouldnt be any files in cache that doesnt exist remotely
                            List<VirtualNode> folderContent = _fileSystemStorages.Cache.GetNodeChildrenEx(directoryInfo.FileName);
                            enumerationContext = new DirectoryEnumerationContext(directoryInfo.FileName, folderContent);
                        }
                        catch (Exception exception)
                        {
                            // A 404 from the server is treated as an empty or gone folder and is
                            // swallowed: the folder is listed with no entries.
                            bool throwFilesystemExceptionOnSwallow = true;
                            // Any failure other than an HTTP 404 protocol error clears both the
                            // directory cache and the node cache, then reports
                            // ERROR_PATH_NOT_FOUND to the caller.
                            if (exception is System.Net.WebException)
                            {
                                System.Net.WebException webException = exception as System.Net.WebException;
                                if (webException.Status == WebExceptionStatus.ProtocolError)
                                {
                                    HttpWebResponse webresp = webException.Response as HttpWebResponse;
                                    if (webresp.StatusCode == System.Net.HttpStatusCode.NotFound)
                                    {
                                        throwFilesystemExceptionOnSwallow = false;
                                    }
                                }
                            }
                            if (throwFilesystemExceptionOnSwallow)
                            {
                                _fileSystemStorages.Cache.CleanDirectoryCache();
                                _fileSystemStorages.Cache.Clear();
                                
                                throw new ECBFSError("Directory listing failed (no connection)", WinErrors.ERROR_PATH_NOT_FOUND);
                            }
                            // The 404 case still gets a context, built with a null child list, so
                            // the entry lookup below runs as for any folder.
                            enumerationContext = new DirectoryEnumerationContext(directoryInfo.FileName, null);
                        }
                        Log.Debug($"List directory: {directoryInfo.FileName} in {DateTime.Now - dirListTime}");
                        directoryEnumerationInfo.UserContext = enumerationContext.Allocate();
                    }
                    else // context already saved ... get it
                    {
                        enumerationContext = directoryEnumerationInfo.UserContext.To<DirectoryEnumerationContext>();
                    }

                    fileFound = false;
                    // Both "*" and a null mask mean every entry; any other mask goes to the
                    // filtering overload.
                    if ((mask == "*") || (mask == null))
                    {
                        fileFound = enumerationContext.GetNextFileInfo(out fsInfo);
                    }
                    else
                    {
                        fileFound = enumerationContext.GetNextFileInfo(out fsInfo, mask);
                    }

                    if (fileFound)
                    {
                        if (fsInfo.Created == default(DateTime))
                            creationTime = DateTime.Now;
                        else
                            creationTime = fsInfo.Created;

                        if (fsInfo.LastModified == default(DateTime))
                            lastWriteTime = DateTime.Now;
                        else
                            lastWriteTime = fsInfo.LastModified;

                        lastAccessTime = DateTime.Now; // not sure, what HCFS sets here in KDE
                        changeTime = lastWriteTime;  // not sure, what HCFS sets here in KDE

                        fileName = fsInfo.Name;

                        if (fsInfo.IsFile)
                        {
                            endOfFile = fsInfo.Size;
                            fileAttributes = fsInfo.Attributes;
                        }
                        else
                        {
                            endOfFile = 0L;
                            // As in GetFileInfo, folders always carry the Directory bit on top of
                            // their own attributes.
                            fileAttributes = Convert.ToUInt32(WindowsFileAttributes.Directory) | fsInfo.Attributes;
                        }

                        // ReadOnly is added for files that cannot be written; any bit already in
                        // fsInfo.Attributes is kept as it is.
                        if (fsInfo.IsFile && !fsInfo.canWrite())
                        {
                            fileAttributes = fileAttributes | Convert.ToUInt32(WindowsFileAttributes.ReadOnly);
                        }

                        allocationSize = endOfFile;
                        fileId = 0L;
                    }
                    else
                    {
                        // An exhausted listing frees its context and zeroes UserContext, so a
                        // further call starts over from the cache.
                        directoryEnumerationInfo.UserContext.Deallocate();
                        directoryEnumerationInfo.UserContext = IntPtr.Zero;
                    }

                    Log.Trace($"Enum Size: {endOfFile},\t Att: {fileAttributes},\t Cre: {creationTime.ToString("yyyy-MM-dd HH:mm:ss.fff")},\t Mod: {lastWriteTime.ToString("yyyy-MM-dd HH:mm:ss.fff")},\t{directoryInfo.FileName} - {fileName}\t [{mask}] ({(fileFound ? "Found" : "NotFound")} {(restart ? "Restart" : "")})");
                    return;
                }
                catch (Exception ex)
                {
                    Log.Error("EnumerateDirectory: " + directoryInfo.FileName + " - unhandled exception", ex);
                    throw;
                }
            }
        }
        
        /// <summary>
        /// Frees the enumeration context kept in UserContext when the caller stops listing.
        /// UserContext itself is not reset here.
        /// </summary>
        public void CloseDirectoryEnumeration(CbFsFileInfo directoryInfo, CbFsDirectoryEnumerationInfo directoryEnumerationInfo)
        {
            using (ExecutionScope.Begin(typeof(FileSystemReader), "CloseDirectoryEnumeration"))
            {
                try
                {
                    // just close the context
                    directoryEnumerationInfo.UserContext.Deallocate();
                    return;
                }
                catch (Exception ex)
                {
                    Log.Error("CloseEnumeration: " + directoryInfo.FileName + " - unhandled exception", ex);
                    throw;
                }
            }
        }
        
        /// <summary>
        /// Copies up to bytesToRead bytes from position into buffer. It reuses the stream cached on
        /// the handle's context, or asks EnsureNodeContent for content that covers the requested
        /// range. While the node is still downloading, it waits for that range and reads through a
        /// private exclusive stream. Any failure puts the path on the failed-read list and is
        /// reported as ERROR_READ_FAULT.
        /// </summary>
        public void ReadFile(CbFsFileInfo fileInfo, Int64 position, byte[] buffer, int bytesToRead, ref int bytesRead)
        {
            using (ExecutionScope.Begin(typeof(FileSystemReader), "ReadFile"))
            {
                VirtualNode node;
                bool toBeDisposed = false;

                string fileName = fileInfo.FileName.TrimFilename();
                Log.Info($"RF: {position}; {fileName}");

                // This check runs before the try, so a path already on the list fails at once,
                // with no new download activity and no further log entry.
                if (_errorReadPaths.Contains(fileName))
                {
                    throw new ECBFSError("Path \"" + fileName + "\" was found in prevention list and wouldn't initiate download activity", WinErrors.ERROR_READ_FAULT);
                }

                try
                {
                    // The read relies on the context that OpenFile stored for this handle.
                    FileStreamContext ctx = fileInfo.UserContext.To<FileStreamContext>();
                    Stream stream = ctx.hStream;
                    if (stream != null)
                    {
                        try
                        {
                            // A cached stream that can no longer be read, or that throws because
                            // it is disposed, is dropped from the context so fresh content is
                            // requested below. A readable one is flushed first, pushing any
                            // buffered data through before the seek.
                            if (!stream.CanRead)
                            {
                                Log.Warn($"ReadFile {fileName} - stream disposed");
                                ctx.hStream = null;
                                stream = null;
                            }
                            else
                            {
                                stream.Flush();
                            }
                        }
                        catch (ObjectDisposedException)
                        {
                            Log.Warn($"ReadFile {fileName} - stream disposed");
                            ctx.hStream = null;
                            stream = null;
                        }
                    }
                    
                    if (stream == null)
                    {
                        // The node is normally set by OpenFile. Otherwise it is looked up here and
                        // kept on the context for later reads.
                        if (ctx.Node != null)
                        {
                            node = ctx.Node;
                        }
                        else
                        {
                            Log.Warn("Querying for document in ReadFile: " + fileName);
                            node = _coreFS.GetNode(fileName);
                            ctx.Node = node;
                        }
                        Log.Debug("ReadFile " + fileName + " (before EnsureNodeContent), Version=" + node.Version +
                                  ", Content=" + (node.content?.GetSize().ToString() ?? "none"));
                        // The content must cover at least position + bytesToRead. For example,
                        // position 4096 and 512 bytes give 4608. A stream marked toBeDisposed is
                        // not cached and is closed after this read.
                        stream = _coreFS.EnsureNodeContent(node, position + bytesToRead, out toBeDisposed);
                        Log.Debug("ReadFile " + fileName + " (after EnsureNodeContent), Version=" + node.Version +
                                  ", Content=" + (node.content?.GetSize().ToString() ?? "none"));
                        // Only reusable streams are cached on the context. CloseFile later checks
                        // this cached stream to decide on saving and clearing content.
                        if (!toBeDisposed)
                        {
                            ctx.hStream = stream;
                        }
                    }

                    if (stream != null)
                    {
                        // While a download is in progress, the read must not run ahead of the
                        // downloaded data. The task is matched by node id and awaited until
                        // position + bytesToRead bytes are present, for at most
                        // CallbackEventTimeout minus 1000 ms (29000 ms for 30000).
                        if (ctx.Node.Downloading)
                        {
                            Log.Debug("ReadFile: Node is downloading, searching download task");
                            var task = _taskManager.GetTasksInfo<DownloadFileTask>(t => t.Node.Id == ctx.Node.Id).FirstOrDefault();
                            if (task == null)
                            {
                                Log.Error("ReadFile: Node is downloading, Download task not found");
                                throw new ECBFSError("Download stream not found", WinErrors.ERROR_READ_FAULT);
                            }
                            try
                            {
                                if (!task.WaitUntil(position + bytesToRead).Wait(_configuration.CallbackEventTimeout - 1000))
                                {
                                    Log.Error("ReadFile: Node is downloading, WaitUntilCompletedPart timed out");
                                    throw new ECBFSError("WaitUntilCompletedPart timed out", WinErrors.ERROR_READ_FAULT);
                                }
                            }
                            catch (AggregateException exception)
                            {
                                throw exception.InnerException;
                            }
                            
                            Log.Debug("ReadFile: Node is downloading, WaitUntilCompletedPart completed, pos: " + position + ", ToRead: " + bytesToRead);
                            // After the wait, the read goes through a newly opened exclusive
                            // stream, which is closed after this call. The stream cached on the
                            // context is left untouched.
                            stream = ctx.Node.content.GetExclusiveStream();
                            toBeDisposed = true;
                        }
                        
                        // bytesRead can be smaller than bytesToRead when the range passes the end
                        // of the content. For example, reading 512 bytes at position 1000 of
                        // 1200-byte content yields at most 200.
                        stream.Seek(position, SeekOrigin.Begin);
                        bytesRead = stream.Read(buffer, 0, bytesToRead);
                        Log.Trace($"ReadFile \tVersion:{ctx.Node.Version} \tContent:{ctx.Node.content?.GetSize().ToString() ?? "none"} Pos: {position},\t ToRead: {bytesToRead},\t Read: {bytesRead},\t{fileName}");
                    
                        if (toBeDisposed)
                        {
                            stream.Close();
                        }
                    }
                    else
                    {
                        Log.Error("ReadFile: Unable to read null stream");
                        throw new ECBFSError("Underlying stream is missing", WinErrors.ERROR_READ_FAULT);
                    }

                    return;
                }
                catch (Exception exception)
                {
                    // Every exception in the read lands here, including the ECBFSError timeouts
                    // above. The path joins the failed-read list and the caller sees one generic
                    // read fault, with the original error only in the log.
                    if (_errorReadPaths.Add(fileName))
                    {
                        Log.Warn("Path \"" + fileName + "\" was added to prevention list by ReadFile");
                    }
                    Log.Error($"Unhandled error in ReadFile {fileName}, pos: {position}, BytesToRead: {bytesToRead}", exception);
                    throw new ECBFSError("Unknown read error", WinErrors.ERROR_READ_FAULT);
                }
            }
        }
        
        /// <summary>
        /// Reports whether a folder has children in the node cache; a null or empty child list
        /// counts as empty.
        /// </summary>
        public void IsDirectoryEmpty(CbFsFileInfo directoryInfo, string fileName, ref bool isEmpty)
        {
            using (ExecutionScope.Begin(typeof(FileSystemReader), "IsDirectoryEmpty"))
            {
                try
                {
                    List<VirtualNode> folderContent = _fileSystemStorages.Cache.GetNodeChildrenEx(fileName);
                    isEmpty = folderContent == null || !folderContent.Any();

                    //special hacks for 3rd party apps - roll back filesystem-only delete operation to avoid empty directories
                    VirtualNode node = _coreFS.GetNode(fileName);
                    // When children were found but the node is not a folder, the delete of that
                    // path is rolled back through the core file system.
                    if (!isEmpty && !node.IsFolder)
                        _coreFS.RollbackDelete(fileName);

                    Log.Debug("IsDirectoryEmpty " + fileName + ", " + isEmpty);
                    return;
                }
                catch (Exception ex)
                {
                    Log.Error($"IsDirectoryEmpty: {fileName} - unhandled exception", ex);
                    throw;
                }
            }
        }

        /// <summary>
        /// Decides whether GetFileInfo reports a path at all. An unsupported path is only logged.
        /// If the check itself throws, the exception message is shown as an error balloon, and in
        /// both cases the path is treated as unsupported.
        /// </summary>
        private bool CanSupportFile(string fileName)
        {
            try
            {
                if (_fileSystem.CanSupport(fileName) == false)
                {
                    Log.Info($"File \"{fileName}\" is not supported");
                    return false;
                }
            }
            catch (Exception exception)
            {
                Balloon balloon = new Balloon("File system", exception.Message, System.Windows.Forms.ToolTipIcon.Error);
                BubbleProvider.ShowBalloonTip(balloon);

                Log.Error($"File \"{fileName}\" failed to be supported", exception);
                return false;
            }
            return true;
        }
    }
}
