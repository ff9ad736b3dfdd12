using System;
using System.Collections.Generic;

namespace CoreData.Outlook.Addin.Processors
{
    /// <summary>
    /// Finds the sent folders to watch and connects one item-events handler to each.
    /// </summary>
    public interface ISentItemsEnumerationStrategy : IDisposable
    {
        /// <summary>
        /// Collects the sent folders; true when some folder could not be read.
        /// </summary>
        bool GatherSentFolders();

        /// <summary>
        /// Connects a handler to each gathered folder and returns the handlers.
        /// </summary>
        IList<OutlookSentItemsEvents> AttachFolders();
    }
}
