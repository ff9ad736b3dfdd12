/*
 * Lists one virtual folder. It is never persisted, and on timeout it reports isConnectionLost as
 * false.
 */
using System.Collections.Generic;
using CoreData.Rest;
using CoreData.Rest.Contracts.Data;
using CoreData.Rest.Contracts.Nodes;

namespace CoreData.Desktop.Engine.Async.Tasks
{
	public class EnumDirTask : BaseTask
	{
		public readonly string VirtualPath;

		public EnumDirTask(string virtualFolderPath)
		{
			VirtualPath = virtualFolderPath;
		}

		public override bool ReconnectOnTimeout => false;
		public override bool Persistent => false;

		public override string ToString ()
		{
			return "List directory " + VirtualPath;
		}
	}
}
