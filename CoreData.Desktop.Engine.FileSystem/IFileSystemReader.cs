/*
 * Declares the read-side operations of a callback file system: opening and closing files, querying
 * file metadata, listing directory entries, reading bytes and testing whether a directory is
 * empty. Except for CloseFile's bool, results come back through ref parameters, so callers must
 * assign those variables before each call.
 */
using System;
using CallbackFS;

namespace CoreData.Desktop.Engine.FileSystem
{
	public interface IFileSystemReader
	{
		void OpenFile(string fileName, uint desiredAccess, uint fileAttributes, uint shareMode, CbFsFileInfo fileInfo, CbFsHandleInfo handleInfo);
		bool CloseFile(CbFsFileInfo fileInfo, CbFsHandleInfo handleInfo);
		void GetFileInfo(string fileName, ref bool fileExists, ref DateTime creationTime, ref DateTime lastAccessTime, ref DateTime lastWriteTime, ref DateTime changeDate, ref long endOfFile, ref long allocationSize, ref long fileId, ref uint fileAttributes, ref uint numberOfLinks, ref string shortFileName, ref string realFileName);
		/// <summary>
		/// The ref parameters can hold only one entry, so each call yields at most one; fileFound
		/// says whether one was produced.
		/// </summary>
		void EnumerateDirectory(CbFsFileInfo directoryInfo, CbFsHandleInfo handleInfo, CbFsDirectoryEnumerationInfo directoryEnumerationInfo, string mask, int index, bool restart, ref bool fileFound, ref string fileName, ref string shortFileName, ref DateTime creationTime, ref DateTime lastAccessTime, ref DateTime lastWriteTime, ref DateTime changeTime, ref long endOfFile, ref long allocationSize, ref long fileId, ref uint fileAttributes);
		/// <summary>
		/// Takes the same enumeration info object that EnumerateDirectory was given.
		/// </summary>
		void CloseDirectoryEnumeration(CbFsFileInfo directoryInfo, CbFsDirectoryEnumerationInfo directoryEnumerationInfo);
		void ReadFile(CbFsFileInfo fileInfo, long position, byte[] buffer, int bytesToRead, ref int bytesRead);
		void IsDirectoryEmpty(CbFsFileInfo directoryInfo, string fileName, ref bool isEmpty);
	}
}
