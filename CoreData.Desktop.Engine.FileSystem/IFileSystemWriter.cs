/*
 * Declares the write-side counterpart to the reader, which creates, resizes, re-attributes,
 * deletes, renames and writes files against the same CbFsFileInfo and CbFsHandleInfo objects.
 */
using System;
using CallbackFS;

namespace CoreData.Desktop.Engine.FileSystem
{
	public interface IFileSystemWriter
	{
		/// <summary>
		/// The callback takes a path and a CbFsNotifyFileAction for reporting directory changes.
		/// </summary>
		void CreateFile(string fileName, uint desiredAccess, uint fileAttributes, uint shareMode, CbFsFileInfo fileInfo, CbFsHandleInfo handleInfo, Action<string, CbFsNotifyFileAction> notifyDirectoryChange);

		void SetEndOfFile(CbFsFileInfo fileInfo, long endOfFile);
		void SetFileAttributes(CbFsFileInfo fileInfo, CbFsHandleInfo handleInfo, DateTime creationTime, DateTime lastAccessTime, DateTime lastWriteTime, DateTime changeTime, uint attributes);

		/// <summary>
		/// The deletion check is separate from DeleteFile and answers through canBeDeleted.
		/// </summary>
		void CanFileBeDeleted(CbFsFileInfo fileInfo, CbFsHandleInfo handleInfo, ref bool canBeDeleted);
		void DeleteFile(CbFsFileInfo fileInfo);
		void RenameOrMoveFile(CbFsFileInfo fileInfo, string newFileName);
		void WriteFile(CbFsFileInfo fileInfo, long position, byte[] buffer, int bytesToWrite, ref int bytesWritten);
	}
}
