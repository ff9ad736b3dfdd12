/*
 * Implements the write-side callbacks of a CallbackFS virtual drive over a tree of VirtualNode
 * objects: creating files and folders, resizing, writing, setting attributes, deleting, and
 * renaming or moving. CreateFile stores a FileStreamContext, holding the node and its content
 * stream, in fileInfo.UserContext. SetEndOfFile, WriteFile and SetFileAttributes read that context
 * back and fill in a missing stream or node when they need one. Writes and resizes are kept
 * locally first: the node is marked uncommitted and saved to the local store. Deletes of
 * non-local, non-temp files go through a delayed task, and several rename paths go through the
 * delayed rename manager. Failures reach the callback layer as ECBFSError with a Windows error
 * code, and CreateFile also shows a balloon tip for them.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using CallbackFS;
using CoreData.Common.Config;
using CoreData.Common.Diagnostics;
using CoreData.Common.Extensions;
using CoreData.Common.Reporters;
using CoreData.Common.Utils;
using CoreData.Desktop.Engine.Async;
using CoreData.Desktop.Engine.Async.Tasks;
using CoreData.Desktop.Engine.Client;
using CoreData.Desktop.Engine.Filesystem;
using CoreData.Desktop.Engine.Node.Cache;
using CoreData.Rest.Contracts.Nodes;
using log4net;
using Newtonsoft.Json;

namespace CoreData.Desktop.Engine.FileSystem
{
    /// <summary>
    /// Every public method runs inside an ExecutionScope named after itself. Many of them unwrap
    /// the AggregateException from a blocking .Result or .Wait() and rethrow its InnerException, so
    /// callers see the backend's own exception type, for example an ECBFSError.
    /// </summary>
    public class FileSystemWriter : IFileSystemWriter
    {
        private static readonly ILog Log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        private readonly IConfiguration _configuration;
        private readonly IBubbleProvider _bubbleProvider;
        private readonly ICoreFS _coreFS;
        private readonly IFileSystemStorages _fileSystemStorages;
        private readonly IOpenFileManager _openFileManager;
        private readonly ITaskManager _taskManager;
        /// <summary>
        /// Holds renames that are applied later. RenameOrMoveFile creates entries here, and before
        /// a same-folder file rename it aborts any pending entry whose destination is the source
        /// path.
        /// </summary>
        private readonly IDelayedRenameManager _delayedRenameManager;
        private readonly CoreData.Rest.Contracts.Nodes.IVirtualNodeFactory _virtualNodeFactory;
        private readonly ICoreDataClient _coreDataClient;

        public FileSystemWriter(IConfiguration configuration, IBubbleProvider bubbleProvider, ICoreFS coreFS, IFileSystemStorages fileSystemStorages, IOpenFileManager openFileManager, ITaskManager taskManager, IDelayedRenameManager delayedRenameManager, CoreData.Rest.Contracts.Nodes.IVirtualNodeFactory virtualNodeFactory, ICoreDataClient coreDataClient)
        {
            _configuration = configuration;
            _bubbleProvider = bubbleProvider;
            _coreFS = coreFS;
            _fileSystemStorages = fileSystemStorages;
            _openFileManager = openFileManager;
            _taskManager = taskManager;
            _delayedRenameManager = delayedRenameManager;
            _virtualNodeFactory = virtualNodeFactory;
            _coreDataClient = coreDataClient;
        }

        public void CreateFile(string fileName, uint desiredAccess, uint fileAttributes, uint shareMode, CbFsFileInfo fileInfo, CbFsHandleInfo handleInfo, Action<string, CbFsNotifyFileAction> notifyDirectoryChange)
        {
            using (ExecutionScope.Begin(typeof(FileSystemWriter), nameof(CreateFile)))
            {
                // opTime is used only to log how long the callback took.
                var opTime = DateTime.Now;
                try
                {
                    // The Directory bit of the requested attributes decides whether a folder or a
                    // file is created. For example, fileAttributes 0x10 gives "Folder" and 0x80
                    // gives "File".
                    var nodeType = ((fileAttributes & (uint) FileAttributes.Directory) != 0) ? "Folder" : "File";
                    var vNode = _coreFS.GetNode(fileName, false, nodeType == "Folder");
                    // An existing node at the path is opened with truncation: its size is reset to
                    // 0 and its cached content is cleared, with no remote call.
                    if (vNode != null)
                    {
                        vNode.Size = 0;
                        vNode.content?.Clear();
                        Log.Debug($"Created file, existing file truncated: {vNode.Path}");
                    }
                    else
                    {
                        var trimmedFilename = fileName.TrimFilename();
                        // isTrimmed is true when trimming changed the name, meaning the caller's
                        // name differs from the one actually created.
                        var isTrimmed = !fileName.Equals(trimmedFilename);
                        if (isTrimmed)
                        {
                            Log.Info($"Trim CreatedFile (Folder) name: \"{fileName}\" to \"{trimmedFilename}\"");
                            fileName = trimmedFilename;
                        }
                        try
                        {
                            // Blocks until the backend creation finishes. Unwrapping the
                            // AggregateException lets an ECBFSError from the backend reach the
                            // ECBFSError handler below, not the generic one.
                            vNode = _coreFS.CreateFileAsync(fileName, nodeType).Result;
                        }
                        catch (AggregateException ae)
                        {
                            throw ae.InnerException;
                        }
                        // A null node is turned into an IOException. The generic catch below
                        // reports it as ERROR_NOT_READY with a balloon.
                        if (vNode == null)
                        {
                            var message = $"Failed to create file: {fileName} ({nodeType})";
                            Log.Error(message);
                            throw new IOException(message);
                        }
                        // The entry was created under the trimmed name, not the one the caller
                        // asked for, so the listing is refreshed by hand. A folder is announced as
                        // added at its own path, and a file as a modification of its parent
                        // directory.
                        if (isTrimmed)
                        {
                            var trimmedAction = nodeType == "Folder" ? CbFsNotifyFileAction.fanAdded : CbFsNotifyFileAction.fanModified;
                            var trimmedPath = nodeType == "Folder" ? fileName : Path.GetDirectoryName(fileName);
                            notifyDirectoryChange.Invoke(trimmedPath, trimmedAction);
                        }
                    }
                    // Clears the Normal bit and always adds Archive. For example, 0x80 (Normal)
                    // becomes 0x20, and 0x10 (Directory) becomes 0x30.
                    vNode.Attributes = (fileAttributes & ~Convert.ToUInt32(FileAttributes.Normal)) | Convert.ToUInt32(FileAttributes.Archive);
                    // Folders get no stream context, so UserContext is left as it is for them.
                    // SetFileAttributes handles a zero context by looking the node up by path.
                    if (nodeType == "Folder")
                    {
                        Log.Info($"CreateFile (Folder) {fileName}, Access: {desiredAccess}, Attrs: {fileAttributes}, ShareMode: {shareMode}, OpTime: {DateTime.Now-opTime}");
                        return;
                    }
                    if (vNode.LocalStorage)
                    {
                        Log.Debug($"Created local storage file!{fileName}");
                    }
                    var content = vNode.content;
                    // The context carries the content stream and the node to later calls for this
                    // handle. The counter is incremented before Allocate, and the handle that
                    // Allocate returns is what SetEndOfFile, WriteFile and SetFileAttributes turn
                    // back into this context.
                    var streamContext = new FileStreamContext
                    {
                        hStream = content.Stream,
                        Node = vNode
                    };
                    streamContext.IncrementCounter();
                    fileInfo.UserContext = streamContext.Allocate();
                    Log.Info($"CreateFile {fileName}, Access: {desiredAccess}, Attrs: {fileAttributes}, ShareMode: {shareMode}, OpTime: {DateTime.Now-opTime}");
                }
                catch (ECBFSError ex)
                {
                    // ECBFSError errors keep their own error code and are rethrown unchanged. Only
                    // the balloon is decided by the helper.
                    WorkaroundSuppressNotificationOnAccessDeniedForTempFiles(fileName, ex);
                    throw;
                }
                catch (Exception ex)
                {
                    // Any other failure, including a null node or a failed backend call, is shown
                    // to the user and reported as ERROR_NOT_READY.
                    _bubbleProvider.ShowBalloonTip(new Balloon("Could not create File/Directory.", ex.Message, ToolTipIcon.Error, null, 10000));
                    Log.Error($"CreateFile: {fileName} - unhandled exception", ex);
                    throw new ECBFSError("Could not create File/Directory.", WinErrors.ERROR_NOT_READY);
                }
            }
        }

        /*
            Svrha je da se u Windows-u sakrije notifikacija o nemogucnosti kreiranja temp datoteke.
            Ako je temp datoteka zauzeta drugim procesom i zakljucana, sistem ce vratiti ACCESS_DENIED, pa se za taj slucaj notifikacija ne prikazuje.
        */
        private void WorkaroundSuppressNotificationOnAccessDeniedForTempFiles(string fileName, ECBFSError ex)
        {
            // The balloon is skipped only when both conditions hold: the name is a temp file and
            // the code is ERROR_ACCESS_DENIED. Any other error on a temp file, and every error on
            // a non-temp file, still shows it.
            if (!TempFileHelper.IsTempFile(fileName) || ex.ErrorCode != WinErrors.ERROR_ACCESS_DENIED)
            {
                _bubbleProvider.ShowBalloonTip(new Balloon("Could not create File/Directory.", ex.Message, ToolTipIcon.Error, null, 10000));
            }
        }

        public void SetEndOfFile(CbFsFileInfo fileInfo, long endOfFile)
        {
            using (ExecutionScope.Begin(typeof(FileSystemWriter), nameof(SetEndOfFile)))
            {
                // The trimmed name is used only for logging. The node comes from the handle
                // context.
                var filename = fileInfo.FileName.TrimFilename();
                try
                {
                    var ctx = fileInfo.UserContext.To<FileStreamContext>();
                    var stream = ctx.hStream;
                    // A context without a stream adopts the stream of the node's content when that
                    // content is valid. The same stream is then used for this call and for later
                    // ones.
                    if (stream == null && ctx.Node != null && ctx.Node.hasValidContent())
                    {
                        ctx.hStream = stream = ctx.Node.content.Stream;
                    }
                    if (stream == null)
                    {
                        // Without a node there is nothing to resize, so the call returns without
                        // an error.
                        if (ctx.Node == null)
                        {
                            Log.Info($"SetEndOfFile {filename}, No Stream, No Node {endOfFile}");
                            return;
                        }
                        if (!ctx.Node.hasValidContent())
                        {
                            // Fresh local content is created already sized to endOfFile and
                            // locked, and its stream becomes the handle's stream.
                            ctx.Node.content = _coreFS.CreateLocalContent(ctx.Node, endOfFile);
                            ctx.Node.content.Locked = true;
                            stream = ctx.hStream = ctx.Node.content.Stream;
                        }
                    }
                    Log.Debug($"SetEndOfFile EOF: {endOfFile},\t{filename}");
                    // The node size, the stream length, the uncommitted flag and the pending-save
                    // flag are all set, and the node is saved to the local store, before free
                    // space is checked.
                    ctx.Node.Size = endOfFile;
                    stream.SetLength(endOfFile);
                    ctx.Node.Uncommitted = true;
                    ctx.PendingSave = true;
                    _fileSystemStorages.LocalStore.AddUpdateNode(ctx.Node);
                    var driveInfo = new DriveInfo(_fileSystemStorages.LocalRecoveryStore.RecoveryDrive);
                    // Free space is measured on the recovery drive. Low-disk mode turns on when
                    // less than 20971520 bytes beyond endOfFile are free. For example, endOfFile
                    // 1,000,000 with 21,000,000 bytes free is below the 21,971,520 limit, so
                    // low-disk mode turns on, but the length is still applied below because
                    // 21,000,000 is more than 1,000,000.
                    if (driveInfo.AvailableFreeSpace < 20971520L + endOfFile)
                    {
                        _coreFS.SetLowDiskspaceMode(true);
                    }
                    // When the new length fits, the content object is resized and its lifetime is
                    // extended by LOCAL_CONTENT_TIMEOUT seconds. The context is pointed at the
                    // content's current stream, since SetLength may change it.
                    if (driveInfo.AvailableFreeSpace > endOfFile)
                    {
                        if (ctx.Node.content != null)
                        {
                            ctx.Node.content.SetLength(endOfFile);
                            ctx.Node.content.Update(DateTime.Now.AddSeconds(NodeCache.LOCAL_CONTENT_TIMEOUT));
                            ctx.hStream = ctx.Node.content.Stream;
                        }
                        else
                        {
                            Log.Error("SetEndOfFile: Unable to setEndOfFile for node " + ctx.Node.Path + " (" + ctx.Node.Id + ")");
                            throw new ECBFSError("Unable to set cont", WinErrors.ERROR_WRITE_FAULT);
                        }
                        return;
                    }
                    // The length does not fit the free space. Running background tasks are
                    // awaited, because finishing them may free space on the recovery drive.
                    _coreFS.SetLowDiskspaceMode(true);
                    var runningTasks = _taskManager.GetTasksInfo(t => t.Progress.Status == Async.Tasks.TaskStatus.Running).ToList();
                    Log.Info("Running jobs " + runningTasks.Count + " queue size: " + _taskManager.GetTasksInfo().Count());
                    if (runningTasks.Count > 0)
                    {
                        Log.Info("SetEndOfFile - too low disk space, waiting for queue");
                        try
                        {
                            // Task.WaitAll with a millisecond timeout returns false on timeout
                            // instead of throwing. Either way, free space is measured again
                            // afterwards.
                            Task.WaitAll(runningTasks.Select(i => i.Task).ToArray(), _configuration.CallbackEventTimeout - 1000); //not to win over callbacks
                        }
                        catch (AggregateException aex)
                        {
                            throw aex.InnerException;
                        }
                        driveInfo = new DriveInfo(_fileSystemStorages.LocalRecoveryStore.RecoveryDrive);
                        // Without content the length cannot be applied; that is reported as
                        // no disk space below.
                        if (driveInfo.AvailableFreeSpace > endOfFile && ctx.Node.content != null)
                        {
                            Log.Info("SetEndOfFile - space available after queue wait");
                            ctx.Node.content.SetLength(endOfFile);
                            ctx.Node.content.Update(DateTime.Now.AddSeconds(NodeCache.LOCAL_CONTENT_TIMEOUT));
                            ctx.hStream = ctx.Node.content.Stream;
                            return;
                        }
                    }
                    // This is reached when no task was running, or when space is still short after
                    // the wait. Windows then sees a full disk.
                    Log.Error($"SetEndOfFile Error, report as (No disk space left)");
                    throw new ECBFSError("Could not set length on file stream.", WinErrors.ERROR_DISK_FULL);
                }
                catch (ECBFSError)
                {
                    // ECBFSError errors pass through without being logged as unhandled. Other
                    // exceptions are logged and rethrown unchanged, not converted to an error
                    // code.
                    throw;
                }
                catch (Exception ex)
                {
                    Log.Error($"CbFsSetEndOfFile: {filename} EOF={endOfFile}, Unhandled error", ex);
                    throw;
                }
            }
        }

        public void SetFileAttributes(CbFsFileInfo fileInfo, CbFsHandleInfo handleInfo, DateTime creationTime, DateTime lastAccessTime, DateTime lastWriteTime, DateTime changeTime, uint attributes)
        {
            using (ExecutionScope.Begin(typeof(FileSystemWriter), nameof(SetFileAttributes)))
            {
                var filename = fileInfo.FileName.TrimFilename();
                try
                {
                    // The node type is taken from the new attributes and is used only to guide the
                    // lookup by path.
                    var nodeType = ((attributes & (uint) FileAttributes.Directory) != 0) ? "Folder" : "File";
                    VirtualNode vNode;
                    // A zero UserContext is a handle without a FileStreamContext, such as a folder
                    // opened by CreateFile. The node is then found by path.
                    if (fileInfo.UserContext == IntPtr.Zero)
                    {
                        Log.Warn($"SetFileAttributes {filename}, att: {attributes}, Context = NULL");
                        vNode = _coreFS.GetNode(filename, false, nodeType == "Folder");
                    }
                    else
                    {
                        Log.Debug($"SetFileAttributes {filename}, att: {attributes}, created: {creationTime}, modified: {lastWriteTime}, accessed:{lastAccessTime}");
                        vNode = (fileInfo.UserContext.To<FileStreamContext>().Node ?? _coreFS.GetNode(filename, false, nodeType == "Folder"));
                    }
                    if (vNode != null)
                    {
                        // A default DateTime means the caller supplied no value, so that timestamp
                        // is left as it is. Zero attributes likewise leave the node's attributes
                        // unchanged.
                        if (lastWriteTime != default(DateTime))
                        {
                            vNode.LastModified = lastWriteTime;
                        }
                        if (creationTime != default(DateTime))
                        {
                            vNode.Created = creationTime;
                        }
                        if (attributes > 0)
                        {
                            vNode.Attributes = attributes;
                        }
                    }
                }
                catch (Exception ex)
                {
                    Log.Error($"SetFileAttributes: {filename} - unhandled exception", ex);
                }
            }
        }

        public void CanFileBeDeleted(CbFsFileInfo fileInfo, CbFsHandleInfo handleInfo, ref bool canBeDeleted)
        {
            using (ExecutionScope.Begin(typeof(FileSystemWriter), nameof(CanFileBeDeleted)))
            {
                try
                {
                    var vNode = _coreFS.GetNode(fileInfo.FileName);
                    // A path with no node cannot be deleted. When deletion is refused, any delete
                    // already marked for the path is rolled back.
                    canBeDeleted = vNode != null && _coreFS.CanBeDeleted(vNode);
                    if (!canBeDeleted)
                    {
                        _coreFS.RollbackDelete(fileInfo.FileName);
                    }
                    Log.Info($"CanFileBeDeleted {fileInfo.FileName}, {canBeDeleted}");
                }
                catch (Exception ex)
                {
                    Log.Error($"CanFileBeDeleted {fileInfo.FileName} - unhandled exception", ex);
                    throw;
                }
            }
        }

        public void DeleteFile(CbFsFileInfo fileInfo)
        {
            using (ExecutionScope.Begin(typeof(FileSystemWriter), nameof(DeleteFile)))
            {
                var vNode = _coreFS.GetNode(fileInfo.FileName);
                // The same check runs again at delete time. A refused delete is rolled back and
                // reported as ERROR_ACCESS_DENIED.
                if (vNode != null && !_coreFS.CanBeDeleted(vNode))
                {
                    _coreFS.RollbackDelete(fileInfo.FileName);
                    Log.Info($"DeleteFile {fileInfo.FileName} - access denied");
                    throw new ECBFSError("Access Denied", WinErrors.ERROR_ACCESS_DENIED);
                }
                try
                {
                    // Nodes held only in local storage are removed at once from the local cache
                    // and the node cache, with no backend call.
                    if (vNode?.LocalStorage == true)
                    {
                        Log.DebugFormat("Delete " + vNode.Path + " from local cache and node cache");
                        _fileSystemStorages.DeleteTempNode(vNode);
                    }
                    else if (vNode?.IsFile != false && TempFileHelper.IsTempFile(PathInfoHelper.GetFileName(fileInfo.FileName)))
                    {
                        if (vNode == null)
                        {
                            Log.Info("Temp " + fileInfo.FileName + " was already deleted from local cache and node cache");
                        }
                        else
                        {
                            Log.Debug("Delete temp " + fileInfo.FileName + " from local cache and node cache");
                            _fileSystemStorages.DeleteTempNode(vNode);
                        }
                    }
                    else
                    {
                        Log.InfoFormat("DeleteFile {0}", fileInfo.FileName);
                        // Every other case, including a missing node with a non-temp name, queues
                        // a DeleteFileTask for the node. The task runs after
                        // DelayedOperationInterval.
                        _taskManager.QueueDelayed<DeleteFileTask>(new DeleteFileTask(vNode), _configuration.DelayedOperationInterval);
                    }
                }
                catch (Exception ex)
                {
                    Log.Error($"DeleteFile {fileInfo.FileName} - unhandled exception", ex);
                    throw;
                }
            }
        }

        public void RenameOrMoveFile(CbFsFileInfo fileInfo, string newFileName)
        {
            using (ExecutionScope.Begin(typeof(FileSystemWriter), nameof(RenameOrMoveFile)))
            {
                var srcFileName = fileInfo.FileName;
                Log.InfoFormat("RenameOrMoveFile {0} -> {1}", srcFileName, newFileName);
                var opTime = DateTime.Now;
                // Only the destination name is trimmed. The source path is used exactly as the
                // driver passed it.
                newFileName = newFileName.TrimFilename();
                var oldFileName = PathInfoHelper.GetFileName(srcFileName);
                try
                {
                    var srcNode = _coreFS.GetNode(srcFileName);
                    var dstParent = _coreFS.GetNode(PathInfoHelper.GetFolderName(newFileName));
                    // Validation throws when the nodes are missing or the rename is not allowed.
                    // It returns the new leaf name for a rename, or null when only the folder
                    // changes.
                    var suggestedName = ValidateRenameOrMoveFile(srcFileName, newFileName, oldFileName, srcNode, dstParent);
                    // A rename counts as a temp rename only when the new name is a temp file name
                    // and the source is a file.
                    var isTempRename = TempFileHelper.IsTempFile(suggestedName) && srcNode.IsFile;
                    var isTheSameFolder = PathInfoHelper.GetFolderName(newFileName) == PathInfoHelper.GetFolderName(srcFileName);
                    if (!string.IsNullOrEmpty(suggestedName))
                    {
                        // A same-folder rename of a non-temp file may be handled entirely by
                        // HistoryWorkaround. If it is not, any delayed rename pending towards the
                        // source path is aborted before a new one is created.
                        if (!isTempRename & isTheSameFolder && srcNode.IsFile)
                        {
                            if (_coreFS.HistoryWorkaround(srcNode, dstParent, suggestedName, oldFileName))
                            {
                                Log.InfoFormat("RenameOrMoveFile (VersionHistory) {0} -> {1} OpTime: {2}", srcFileName, newFileName, DateTime.Now - opTime);
                                return;
                            }
                            _delayedRenameManager.AbortByDst(srcNode.Path);
                        }
                        if (srcNode.LocalStorage || isTempRename)
                        {
                            // A local-only file renamed to a non-temp name is re-keyed through a
                            // delayed rename. It is removed from the local store under its old
                            // path and then added again.
                            if (!isTempRename)
                            {
                                Log.Debug($"Local to remote rename of {srcNode.Path} -> {suggestedName}");
                                _fileSystemStorages.LocalStore.RemoveNode(srcNode.Path);
                                _delayedRenameManager.Create(srcNode, newFileName);
                                _fileSystemStorages.LocalStore.AddUpdateNode(srcNode); //Need data to support delayed rename
                            }
                            else
                            {
                                Log.Debug($"Local to local rename of {srcNode.Path} -> {suggestedName}");
                                // Renaming to a temp name builds a separate local-only copy of the
                                // node at the new path. The source node is kept for version
                                // history.
                                var renamedTempNode = _virtualNodeFactory.Copy(srcNode);
                                renamedTempNode.Id = null; // new id should be generated
                                renamedTempNode.Name = PathInfoHelper.GetFileName(newFileName);
                                renamedTempNode.Path = PathInfoHelper.TransformPath(newFileName);
                                renamedTempNode.LocalStorage = true;
                                Log.DebugFormat("srcNode state: {0}\n content: {1}", JsonConvert.SerializeObject(srcNode, Formatting.Indented), srcNode.content?.Id.ToString() ?? "null");

                                // For a source that is itself non-temp and already exists
                                // remotely, content that is empty and unlocked, or missing, is
                                // fetched when the node has a non-zero size.
                                if (!TempFileHelper.IsTempFile(srcNode.Name) &&
                                    !string.IsNullOrEmpty(srcNode.Id))
                                {
                                    if (IsContentShouldBeRedownloaded(srcNode) ||
                                        srcNode.content == null)
                                    {
                                        if (srcNode.Size > 0)
                                        {
                                            bool exclusive;
                                            var newContent = _coreFS.EnsureNodeContent(srcNode, 0, out exclusive);
                                            if (srcNode.content == null)
                                            {
                                                srcNode.content = new LocalContent();
                                            }
                                            Log.Debug($"Ensure for {srcNode.Id}: Exclusive={exclusive}; Locked={srcNode.content.Locked}");
                                            if (!TempFileHelper.IsTempFile(suggestedName))
                                            {
                                                srcNode.content.Set(newContent, NodeCache.LOCAL_CONTENT_TIMEOUT, newContent.Length);
                                            }
                                        }
                                    }
                                }

                                // Content is moved to the copy only when a valid stream exists.
                                // The copy is registered in the recovery store. The source's
                                // content is unlocked and released gracefully, because other
                                // operations may still read it.
                                if (srcNode.hasContent() && srcNode.hasValidStream())
                                {
                                    renamedTempNode.content = srcNode.content.Copy();
                                    srcNode.content.Locked = false;
                                    srcNode.ClearContentGraceful(); //Do not delete temp file content stream if Ensure or DelayedOperation still uses it!
                                    _fileSystemStorages.LocalRecoveryStore.AddFile(renamedTempNode);
                                }
                                // The copy replaces the source in the local store and the node
                                // cache, and the source is recorded in the version history cache.
                                // The method returns here, without the cache cleanup or move
                                // below.
                                _fileSystemStorages.LocalStore.AddUpdateNode(renamedTempNode);
                                _fileSystemStorages.LocalStore.RemoveNode(srcNode.Path);
                                _fileSystemStorages.Cache.RemoveNode(srcNode.Path);
                                _fileSystemStorages.LocalStore.AddUpdateNode(renamedTempNode);
                                _fileSystemStorages.VersionHistoryCache.Add(srcNode);
                                Log.DebugFormat("Rename to temp file: \"{0}\" -> \"{1}\"", oldFileName, renamedTempNode.Name);
                                return;
                            }
                        }
                        else
                        {
                            if (srcNode.Uncommitted)
                            {
                                // isNew is worked out before CommitSave runs, so it reflects the
                                // node's state before the commit.
                                var isNew = string.IsNullOrEmpty(srcNode.Id) || srcNode.LocalStorage; //Second test in case a new document (already committed) is being renamed
                                bool committed;
                                // A true result means the pending save committed. False with
                                // committed set is logged as a timeout of a pending save. False
                                // with committed unset means no save was pending.
                                if (_coreFS.CommitSave(srcNode, out committed))
                                {
                                    Log.Info($"Save committed successfully {srcNode.Id}");
                                }
                                else if (committed)
                                {
                                    Log.Warn($"Timeout while waiting for pending save operation: {srcNode.Path}");
                                }
                                if (isNew)
                                {
                                    Log.Info($"Rename of uncommited node (committing new): {srcNode.Path} -> {suggestedName}");
                                    // A new node with a committed save gets its rename through the
                                    // delayed rename manager. The node stays in the local store so
                                    // that the rename can be carried out.
                                    if (committed)
                                    {
                                        _delayedRenameManager.Create(srcNode, suggestedName);
                                        _fileSystemStorages.LocalStore.AddUpdateNode(srcNode);//Need data to support delayed rename
                                        if (isTheSameFolder)
                                        {
                                            _fileSystemStorages.VersionHistoryCache.Add(srcNode);
                                        }
                                    }
                                    else
                                    {
                                        Log.Info($"No pending save operation!, saving document meta only");
                                        // With no pending save, the id is first taken from version
                                        // history for the path. Only if that gives null is a new
                                        // remote document uploaded under the suggested name from
                                        // the node's current stream.
                                        var existingId = _coreFS.HistoryRestore(srcNode.Path);
                                        Log.Trace($"RenameOrMoveFile HistoryRestore ({existingId})");
                                        if (existingId == null)
                                        {
                                            Log.Debug($"Creating remote document {PathInfoHelper.GetParentPath(srcNode.Path)}/{suggestedName}");
                                            try
                                            {
                                                existingId = _coreDataClient.Backend.UploadFileAsync(srcNode.ParentId, srcNode.Type, Path.GetFileNameWithoutExtension(suggestedName), suggestedName, srcNode.content.Stream, CancellationToken.None, null).Result;
                                                Log.Trace($"RenameOrMoveFile UploadFileAsync refreshed ({existingId})");
                                            }
                                            catch (AggregateException ae)
                                            {
                                                throw ae.InnerException;
                                            }
                                        }
                                        // With a remote id, the node becomes a committed,
                                        // non-local node with the new name. It keeps its original
                                        // parent path and is dropped from the local store.
                                        if (!string.IsNullOrEmpty(existingId))
                                        {
                                            srcNode.Id = existingId;
                                            srcNode.Uncommitted = false;
                                            srcNode.LocalStorage = false;
                                            srcNode.Name = PathInfoHelper.GetFileName(newFileName);
                                            srcNode.Path = PathInfoHelper.GetParentPath(srcNode.Path) + "/" + PathInfoHelper.GetFileName(newFileName);
                                            _fileSystemStorages.VersionHistoryCache.Delete(dstParent.Path + "/" + oldFileName, existingId);
                                            _fileSystemStorages.LocalStore.RemoveNode(srcNode.Path);
                                            Log.Trace(() => $"RenameOrMoveFile Update Cache item: {JsonConvert.SerializeObject(srcNode, Formatting.Indented)}");
                                        }
                                        else
                                        {
                                            Log.Error($"Failed to create remote document {srcNode.Path}");
                                        }
                                    }
                                    // Content stays locked while the file is open in the open file
                                    // manager, and is unlocked otherwise.
                                    if (!_openFileManager.IsFileOpen(srcNode.Path))
                                    {
                                        srcNode.content.Locked = false;
                                    }
                                }
                                else
                                {
                                    // An uncommitted node that already exists remotely is renamed
                                    // through the delayed rename manager. It is stored again in
                                    // the local store under its new path.
                                    Log.Info($"Rename of uncommited node (committing existing): {srcNode.Path} -> {suggestedName}");
                                    _delayedRenameManager.Create(srcNode, suggestedName);
                                    _fileSystemStorages.LocalStore.RemoveNode(srcNode.Path);
                                    srcNode.Name = PathInfoHelper.GetFileName(newFileName);
                                    srcNode.Path = PathInfoHelper.TransformPath(newFileName);
                                    _fileSystemStorages.LocalStore.AddUpdateNode(srcNode);//Need data to support delayed rename
                                }
                            }
                            else
                            {
                                Log.Debug($"Rename of commited node: {srcNode.Path} -> {suggestedName}");
                                // A committed node is renamed in place only within the same
                                // folder. For a move, the name is left unchanged here and MoveNode
                                // applies the change below.
                                if (isTheSameFolder)
                                {
                                    _delayedRenameManager.Create(srcNode, suggestedName);
                                    // The node takes its new name, so the cache update below
                                    // lists it under that name.
                                    srcNode.Name = PathInfoHelper.GetFileName(newFileName);
                                    srcNode.Path = PathInfoHelper.TransformPath(newFileName);
                                }
                                _fileSystemStorages.Cache.UpdateDocumentCache(srcNode); // Here we need Id!
                            }
                            if (srcNode.hasContent())
                            {
                                // Content of a renamed non-local node stays locked.
                                srcNode.content.Locked = true;
                            }
                        }
                        // The old path is dropped from the cache. The destination lookup that
                        // follows only feeds the logs.
                        _fileSystemStorages.Cache.RemoveNode(PathInfoHelper.TransformPath(srcFileName));
                        var dstNode = _coreFS.GetNode(PathInfoHelper.TransformPath(newFileName));
                        if (dstNode != null)
                        {
                            Log.Debug("Destination: " + dstNode.GetExtendedDisplayInfo());
                        }
                        else
                        {
                            Log.Error("Destination node doesn't exist! " + newFileName);
                        }
                        // A same-folder rename ends here, and so does a local file's rename, whose
                        // delayed rename creates it at the new path in any folder; only other moves
                        // to another folder continue to MoveNode.
                        if (isTheSameFolder || srcNode.LocalStorage)
                        {
                            Log.Info($"Rename {srcFileName} -> {newFileName} OpTime: {DateTime.Now - opTime}");
                            return;
                        }
                    }
                    // A pure move (suggestedName null), and a rename into another folder of a node
                    // that is not local, arrive here. A destination folder without an id cannot
                    // receive a move.
                    if (dstParent.Id == null)
                    {
                        Log.Info($"Not allowing move document{srcNode.Id}({(srcNode.Path)}) -> ({dstParent.Path})");
                        throw new ECBFSError("Not allowed", WinErrors.ERROR_ACCESS_DENIED);
                    }
                    // A deleted node still recorded at the destination path is deleted on the
                    // backend, and the call waits for that to finish, so the move does not collide
                    // with it.
                    var dstNodeToDelete = _coreFS.GetDeletedNode(newFileName);
                    if (dstNodeToDelete != null)
                    {
                        Log.Info($"Deleting existing document before move: {newFileName}");
                        try
                        {
                            _coreDataClient.Backend.DeleteDocumentAsync(dstNodeToDelete.Id, false).Wait();
                        }
                        catch (AggregateException ae)
                        {
                            throw ae.InnerException;
                        }
                    }
                    // suggestedName is null for a pure move and carries the new leaf name when the
                    // move also renames.
                    _coreFS.MoveNode(srcNode, dstParent, suggestedName);
                    Log.Info($"Move {srcFileName} -> {suggestedName} OpTime: {DateTime.Now - opTime}");
                }
                catch (ECBFSError)
                {
                    throw;
                }
                catch (Exception ex)
                {
                    Log.Error($"RenameOrMoveFile {srcFileName} -> {newFileName} - unhandled exception", ex);
                    throw;
                }
            }
        }

        public void WriteFile(CbFsFileInfo fileInfo, long position, byte[] buffer, int bytesToWrite, ref int bytesWritten)
        {
            using (ExecutionScope.Begin(typeof(FileSystemWriter), nameof(WriteFile)))
            {
                // bytesWritten starts at 0, so on failure the driver sees that nothing was
                // written.
                bytesWritten = 0;
                var filename = fileInfo.FileName.TrimFilename();
                var ctx = fileInfo.UserContext.To<FileStreamContext>();
                var stream = ctx.hStream;
                try
                {
                    // A handle without a stream takes the node from its context, or else looks it
                    // up by path. It creates empty locked content if the node has none and caches
                    // that content's stream in the context.
                    if (stream == null)
                    {
                        VirtualNode node;
                        if (ctx.Node != null)
                        {
                            node = ctx.Node;
                        }
                        else
                        {
                            Log.Warn("Getting node from server instead of context");
                            node = _coreFS.GetNode(filename);
                        }
                        ctx.Node = node;
                        if (node.content == null)
                        {
                            node.content = _coreFS.CreateLocalContent(node, 0);
                            node.content.Locked = true;
                        }
                        ctx.hStream = node.content.Stream;
                        stream = node.content.Stream;
                    }
                    // The write position is absolute, and bytesWritten is the distance the stream
                    // position moved. For example, writing 512 bytes at position 4096 moves it
                    // from 4096 to 4608, so bytesWritten is 512.
                    var prePosition = stream.Seek(position, SeekOrigin.Begin);
                    stream.Write(buffer, 0, bytesToWrite);
                    bytesWritten = (int)(stream.Position - prePosition);
                    var hasWritten = bytesWritten > 0;
                    // PendingSave is reassigned on every call. It is true only when bytes were
                    // written to a node that is not held in local storage, and a zero-byte write
                    // leaves it false.
                    ctx.PendingSave = hasWritten && !ctx.Node.LocalStorage;
                    if (hasWritten)
                    {
                        ctx.Node.Uncommitted = true;
                        // The size follows the stream length, not the end of this write. Writing
                        // 100 bytes at position 0 of a 10,000-byte stream leaves the size at
                        // 10,000.
                        ctx.Node.Size = stream.Length;
                        ctx.Node.LastModified = DateTime.Now;
                        ctx.Node.content.Update(DateTime.Now.AddSeconds(NodeCache.LOCAL_CONTENT_TIMEOUT));
                        ctx.Node.content.Locked = true;
                        _fileSystemStorages.LocalStore.AddUpdateNode(ctx.Node);
                    }
                    if (ctx.PendingSave)
                    {
                        // Only non-local nodes with new data are handed to AutoSave. Local-only
                        // nodes stay in the local store.
                        _coreFS.AutoSave(ctx.Node);
                    }
                    Log.Trace($"WriteFile Pos: {position},\t ToWrite: {bytesToWrite},\t Written: {bytesWritten},\t{filename}");
                }
                catch (Exception ex)
                {
                    // Every failure, including a node that cannot be found, reaches the driver as
                    // ERROR_WRITE_FAULT.
                    Log.Error($"WriteFile: {filename} - unhandled exception", ex);
                    throw new ECBFSError("Write Error", WinErrors.ERROR_WRITE_FAULT);
                }
            }
        }

        private string ValidateRenameOrMoveFile(string srcFileName, string newFileName, string oldFileName, VirtualNode srcNode, VirtualNode dstParent)
        {
            //1. prequisities 
            if (srcNode == null || dstParent == null)
            {
                Log.Error("Could not resolve source/destination nodes. " + srcFileName);
                throw new ECBFSError("Could not resolve source/destination nodes. " + srcFileName, WinErrors.ERROR_FILE_NOT_FOUND);
            }

            // An uncommitted or write-pending destination parent is only logged. The rename is not
            // refused for it.
            if (dstParent.Uncommitted || dstParent.WritePending)
            {
                if (dstParent.Uncommitted) Log.Error("Parent is not committed!!! " + dstParent.Path + " (" + dstParent.Id + ")");
                if (dstParent.WritePending) Log.Error("Parent is write pending!!! " + dstParent.Path + " (" + dstParent.Id + ")");
            }

            //2. filter
            Log.Debug("Source:  " + srcNode.GetExtendedDisplayInfo());

            // Only files and folders can be renamed or moved. Other node types get
            // ERROR_ACCESS_DENIED.
            if (!srcNode.IsFolder && !srcNode.IsFile)
            {
                Log.Error("Not allowing to rename other document types than File/Folder: " + srcFileName);
                throw new ECBFSError("Not allowing to rename other document types than File/Folder: " + srcFileName, WinErrors.ERROR_ACCESS_DENIED);
            }

            // A destination whose parent path is "/" would place the item directly under the root,
            // which is refused.
            if (dstParent.Path == "/")
            {
                Log.Error("Not allowing to rename first level root: " + srcFileName);
                throw new ECBFSError("Not allowing to rename first level root: " + srcFileName, WinErrors.ERROR_ACCESS_DENIED);
            }

            // 3. if there is delete on the target commit it before processing the rename 
            try
            {
                // Any pending delete at the target path is committed first, so the target name is
                // free before the rename goes ahead.
                _coreFS.CommitDeleteAsync(newFileName).Wait();
            }
            catch (AggregateException ae)
            {
                throw ae.InnerException;
            }

            // 4. figure out the real rename or move logic 
            string suggestedName = null; // effective if rename is used, not applicable move
            // For example, "/A/b.txt" to "/A/c.txt" gives "c.txt", while "/A/b.txt" to "/B/b.txt"
            // gives null because only the folder changes.
            if (PathInfoHelper.GetFileName(newFileName) != oldFileName) // Check if rename in the same folder
            {
                suggestedName = PathInfoHelper.GetFileName(newFileName);
            }

            // The same parent with the same leaf name means the item would be moved onto itself.
            // The source's pending delete is rolled back by id and ERROR_ALREADY_EXISTS is
            // returned.
            if (dstParent.Id == srcNode.ParentId && string.IsNullOrEmpty(suggestedName))
            {
                _coreFS.RollbackDeleteById(srcNode.Id);
                Log.Info("Not allowing to move document to itself (" + srcNode.Id + ")");
                throw new ECBFSError("Impossible to move file to itself", WinErrors.ERROR_ALREADY_EXISTS);
            }
            return suggestedName;
        }

        private static bool IsContentShouldBeRedownloaded(VirtualNode srcNode)
        {
            // True only when the content and the stream are valid, unlocked, and zero bytes long.
            // RenameOrMoveFile treats such an empty local copy like missing content and fetches it
            // again.
            return srcNode.hasValidContent() &&
                   srcNode.hasValidStream() &&
                   !srcNode.content.Locked &&
                   srcNode.content.GetSize() == 0;
        }
    }
}
