/*
 * The file, folder, download and process work that CDDSStrategy does on the mounted drive.
 * CDDSStrategy reads a null from PrefetchNode as a missing file and passes its download step to
 * ProcessStart as preAction.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Threading.Tasks;
using CoreData.Common.Reporters;
using CoreData.Rest.Contracts.Nodes;

namespace CoreData.Engine.CDDS
{
	public interface ICDDSExecutor
	{
		IBubbleProvider BubbleProvider { get; }

		VirtualNode PrefetchNode(string fullFilename);

		void PrefetchParentNode(VirtualNode node);

		bool IsFileExists(string fullFilename);

		bool IsFolderExists(string fullFilename);

		Task ProcessStart(string actionName, string fullFilename, Action preAction = null, string arguments = null, ProcessWindowStyle style = ProcessWindowStyle.Normal);

		void InvalidateCache(string fullFilename);

		string PrepareUrl(string url);

		bool DownloadFile(string url, FileStream file);
	}
}
