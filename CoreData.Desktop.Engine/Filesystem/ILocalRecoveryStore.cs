/*
 * Declares a size-limited recovery store under a root directory and drive, set up from key text
 * through Initialize. Nodes are added with AddFile, which returns a string, and recovered either
 * to a target file name with a success flag or as a stream. Two events report failed adds.
 */
using CoreData.Rest.Contracts.Nodes;
using System;
using System.Collections.Generic;
using System.IO;

namespace CoreData.Desktop.Engine.Filesystem
{
	public interface ILocalRecoveryStore
	{
		string RootDirectory { get; }

		string RecoveryDrive { get; }

		string CryptoKey { get; }


		long MaxStoreSize { get; set; }

		long MaxFileSize { get; set; }

		void Initialize(string cryptoKeyText);


		string GetFileName(string localStoreFileName);


		void ListFiles(string path, List<string> files);


		string LatestRecoveryStoreFilepath(string path);


		void CreateDirectoryPath(string existingPath, string path);


		string AddFile(VirtualNode node);


		void DeleteFile(VirtualNode node);


		bool RecoverFile(string filename, string targetFileName);


		Stream RecoverFile(string filename);


        void GarbageCollectFiles(long allocSize);


        event Action<string> FailedToAddNoteToRecoveryStoreFileToBigEvent;


		event Action<string,string> FailedToAddNoteToRecoveryStoreFileErrorEvent;
	}
}
