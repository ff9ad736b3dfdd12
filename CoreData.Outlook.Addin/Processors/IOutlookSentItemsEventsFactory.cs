/*
 * AttachFolders asks it for one OutlookSentItemsEvents handler per gathered sent folder.
 */
using CoreData.Common;

namespace CoreData.Outlook.Addin.Processors
{
    public interface IOutlookSentItemsEventsFactory : IFactory<OutlookSentItemsEvents>
    {
    }
}
