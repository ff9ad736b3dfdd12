using System;
using System.Collections.Generic;
using CoreData.Common;
using CoreData.Common.Config;
using log4net;
using Microsoft.Office.Interop.Outlook;

namespace CoreData.Outlook.Addin.Processors
{
    /// <summary>
    /// Watches the Sent Mail folder of every store in the Outlook session, one handler per folder.
    /// </summary>
    public class SentItemsEnumerationStrategy : ISentItemsEnumerationStrategy
    {
        private readonly IConfiguration _configuration;
        private readonly IMarshal _marshal;
        private readonly IAddinModuleAdapter _moduleAdapter;
        private readonly IOutlookSentItemsEventsFactory _outlookSentItemsEventsFactory;
        private readonly List<MAPIFolder> _sentFolders = new List<MAPIFolder>();
        private static readonly ILog Log = LogManager.GetLogger(System.Reflection.MethodBase.GetCurrentMethod().DeclaringType);

        public SentItemsEnumerationStrategy(IConfiguration configuration, IMarshal marshal,
                                            IAddinModuleAdapter moduleAdapter,
                                            IOutlookSentItemsEventsFactory outlookSentItemsEventsFactory)
        {
            _configuration = configuration;
            _marshal = marshal;
            _moduleAdapter = moduleAdapter;
            _outlookSentItemsEventsFactory = outlookSentItemsEventsFactory;
        }

        /// <summary>
        /// A store without a Sent Mail folder (an archive or public folders) is skipped and marks the
        /// result as an error; the other stores are still gathered.
        /// </summary>
        public bool GatherSentFolders()
        {
            bool error = false;
            NameSpace session = _moduleAdapter.GetSession();
            Stores stores = session.Stores;
            try
            {
                for (int i = 1; i <= stores.Count; i++)
                {
                    Store store = stores[i];
                    try
                    {
                        MAPIFolder sentFolder = store.GetDefaultFolder(OlDefaultFolders.olFolderSentMail);
                        Log.Info($"GatherSentFolders(): found sent folder \"{sentFolder.FolderPath}\" in store \"{store.DisplayName}\"");
                        _sentFolders.Add(sentFolder);
                    }
                    catch (System.Exception ex)
                    {
                        error = true;
                        Log.Warn($"GatherSentFolders(): no sent folder in store \"{store.DisplayName}\"", ex);
                    }
                    finally
                    {
                        _marshal.ReleaseComObject(store);
                    }
                }
            }
            finally
            {
                _marshal.ReleaseComObject(stores);
                _marshal.ReleaseComObject(session);
            }

            // The folder page is shown on the first store's sent folder, which is the default store's.
            if (_sentFolders.Count > 0)
                _moduleAdapter.SetFolderName(_sentFolders[0].FolderPath);

            return error;
        }

        /// <summary>
        /// Each handler takes over its folder and releases it on disconnect.
        /// </summary>
        public IList<OutlookSentItemsEvents> AttachFolders()
        {
            var result = new List<OutlookSentItemsEvents>();
            foreach (MAPIFolder folder in _sentFolders)
            {
                OutlookSentItemsEvents itemsEvents = _outlookSentItemsEventsFactory.GetObject();
                itemsEvents.ConnectTo(folder, true);
                result.Add(itemsEvents);
                Log.Info($"AttachFolders(): watching \"{folder.FolderPath}\"");
            }
            _sentFolders.Clear();
            return result;
        }

        /// <summary>
        /// Releases the folders that were gathered but never attached.
        /// </summary>
        public void Dispose()
        {
            _marshal.ReleaseComObjects(_sentFolders);
            _sentFolders.Clear();
        }
    }
}
