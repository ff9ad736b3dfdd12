/*
 * Declares a cache of node versions, looked up and deleted by path and id.
 */
using CoreData.Rest.Contracts.Nodes;

namespace CoreData.Desktop.Engine.Node.VersionCache
{
    public interface IVersionHistoryCache
    {
        void Add(VirtualNode node);


        void Delete(string path, string id);


        VirtualNode Lookup(string path, string id);
    }
}
