// Stand-in for the kernel file-system driver's .NET types (a device driver, not to be had here): the information
// objects the callbacks receive, the change-notification kinds, the service status and the callback shapes.
// Written from the callers in CoreData.Desktop.Engine.FileSystem (FileSystemReader/Writer, DriverHelper, FileSystemExtensions).
using System;

namespace CallbackFS
{
    /// <summary>One per open path, shared by every handle opened on it; dropped after its last handle closes.</summary>
    public class CbFsFileInfo
    {
        public CbFsFileInfo(string fileName)
        {
            FileName = fileName;
        }

        /// <summary>Full name in the driver's form, rooted at "\" with "\" separators, e.g. "\Folder\a.txt".</summary>
        public string FileName { get; set; }
        public IntPtr UserContext { get; set; }
        /// <summary>Set when the file is to be deleted as its last handle closes.</summary>
        public bool DeleteFile { get; set; }
    }

    /// <summary>One per open handle.</summary>
    public class CbFsHandleInfo
    {
        public IntPtr UserContext { get; set; }
    }

    /// <summary>One per directory listing, from the first enumeration call to CloseDirectoryEnumeration.</summary>
    public class CbFsDirectoryEnumerationInfo
    {
        public IntPtr UserContext { get; set; }
    }

    public enum CbFsNotifyFileAction
    {
        fanAdded = 1,
        fanRemoved = 2,
        fanModified = 3
    }

    public struct SERVICE_STATUS
    {
        /// <summary>1 stopped ... 4 running (the service control manager's states).</summary>
        public uint currentState;
    }

    public delegate void CbFsMountEvent(CallbackFileSystem sender);
    public delegate void CbFsGetVolumeSizeEvent(CallbackFileSystem sender, ref long totalNumberOfSectors, ref long numberOfFreeSectors);
    public delegate void CbFsGetVolumeLabelEvent(CallbackFileSystem sender, ref string volumeLabel);
    public delegate void CbFsGetVolumeIdEvent(CallbackFileSystem sender, ref uint volumeId);
    public delegate void CbFsOpenFileEvent(CallbackFileSystem sender, string fileName, uint desiredAccess, uint fileAttributes, uint shareMode, CbFsFileInfo fileInfo, CbFsHandleInfo handleInfo);
    public delegate void CbFsFileHandleEvent(CallbackFileSystem sender, CbFsFileInfo fileInfo, CbFsHandleInfo handleInfo);
    public delegate void CbFsFileEvent(CallbackFileSystem sender, CbFsFileInfo fileInfo);
    public delegate void CbFsGetFileInfoEvent(CallbackFileSystem sender, string fileName, ref bool fileExists, ref DateTime creationTime, ref DateTime lastAccessTime, ref DateTime lastWriteTime, ref DateTime changeTime, ref long endOfFile, ref long allocationSize, ref long fileId, ref uint fileAttributes, ref uint numberOfLinks, ref string shortFileName, ref string realFileName);
    public delegate void CbFsEnumerateDirectoryEvent(CallbackFileSystem sender, CbFsFileInfo directoryInfo, CbFsHandleInfo handleInfo, CbFsDirectoryEnumerationInfo directoryEnumerationInfo, string mask, int index, bool restart, ref bool fileFound, ref string fileName, ref string shortFileName, ref DateTime creationTime, ref DateTime lastAccessTime, ref DateTime lastWriteTime, ref DateTime changeTime, ref long endOfFile, ref long allocationSize, ref long fileId, ref uint fileAttributes);
    public delegate void CbFsCloseDirectoryEnumerationEvent(CallbackFileSystem sender, CbFsFileInfo directoryInfo, CbFsDirectoryEnumerationInfo directoryEnumerationInfo);
    public delegate void CbFsReadFileEvent(CallbackFileSystem sender, CbFsFileInfo fileInfo, long position, byte[] buffer, int bytesToRead, ref int bytesRead);
    public delegate void CbFsWriteFileEvent(CallbackFileSystem sender, CbFsFileInfo fileInfo, long position, byte[] buffer, int bytesToWrite, ref int bytesWritten);
    public delegate void CbFsSetSizeEvent(CallbackFileSystem sender, CbFsFileInfo fileInfo, long size);
    public delegate void CbFsSetFileAttributesEvent(CallbackFileSystem sender, CbFsFileInfo fileInfo, CbFsHandleInfo handleInfo, DateTime creationTime, DateTime lastAccessTime, DateTime lastWriteTime, DateTime changeTime, uint fileAttributes);
    public delegate void CbFsIsDirectoryEmptyEvent(CallbackFileSystem sender, CbFsFileInfo directoryInfo, string fileName, ref bool isEmpty);
    public delegate void CbFsCanFileBeDeletedEvent(CallbackFileSystem sender, CbFsFileInfo fileInfo, CbFsHandleInfo handleInfo, ref bool canBeDeleted);
    public delegate void CbFsRenameOrMoveFileEvent(CallbackFileSystem sender, CbFsFileInfo fileInfo, string newFileName);
}
