/*
 * Declares a path-keyed local node store: lookup, child listing, removal with a success flag,
 * add-or-update, temp cleanup, plus display info.
 */
using CoreData.Common;
using CoreData.Rest.Contracts.Nodes;
using System.Collections.Generic;

namespace CoreData.Desktop.Engine.Local
{
    public interface ILocalStore : IDisplayInfo
    {
        void CleanupTempFiles();

        VirtualNode GetNode(string path);

        List<VirtualNode> GetNodeChildren(string path);

        bool RemoveNode(string path);

        void AddUpdateNode(VirtualNode node);
    }
}
