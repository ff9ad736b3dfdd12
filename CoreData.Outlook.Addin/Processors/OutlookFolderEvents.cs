/*
 * Attaches and detaches item-added handlers for sent-items folders. AttachFolderEvents lets a
 * short-lived enumeration strategy gather the folders and attach one OutlookSentItemsEvents per
 * folder. It keeps the returned list so that DetachFolderEvents can later disconnect each handler
 * and drop the list.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;
using log4net;

namespace CoreData.Outlook.Addin.Processors
{
    public class OutlookFolderEvents : IOutlookFolderEvents
    {
        private IList<OutlookSentItemsEvents> _itemsEventsOut;
        private readonly ISentItemsEnumerationStrategyFactory _sentItemsEnumerationStrategyFactory;
        private readonly ILog Log = LogManager.GetLogger(System.Reflection.MethodBase.GetCurrentMethod().DeclaringType);

        public OutlookFolderEvents(ISentItemsEnumerationStrategyFactory sentItemsEnumerationStrategyFactory)
        {
            _sentItemsEnumerationStrategyFactory = sentItemsEnumerationStrategyFactory;
        }

        public void AttachFolderEvents()
        {
            Log.Info("AttachFolderEvents() starts");
            bool error = false;
            try
            {
                using (ISentItemsEnumerationStrategy strategy = _sentItemsEnumerationStrategyFactory.GetObject())
                {
                    // GatherSentFolders returns true when it met an error, but AttachFolders still
                    // runs, and the strategy is disposed once both calls are done.
                    error = strategy.GatherSentFolders();
                    _itemsEventsOut = strategy.AttachFolders();
                }
            }
            catch (System.Runtime.InteropServices.COMException ex)
            {
                error = true;
                Log.Error("Failed to enumerate folder structure in search for sent items folder", ex);
            }
            catch (Exception ex)
            {
                error = true;
                Log.Error("Unexpected error: Failed to enumerate folder structure in search for sent items folder", ex);
            }
            finally
            {
                // The user sees a message box only when an error occurred and no folder ended up
                // attached; an error with at least one attached folder produces no message box.
                if (error && (_itemsEventsOut == null || !_itemsEventsOut.Any()))
                {
                    string msg = $"Failed to enumerate folder structure in search for sent items folder. Found {_itemsEventsOut?.Count ?? 0} folders.";
                    Log.Warn(msg);
                    MessageBox.Show(msg, "Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
                }
            }

            Log.Info("AttachFolderEvents(): ends");
        }

        /// <summary>
        /// A null list is skipped, so calling this before any attach, or twice in a row, only logs.
        /// </summary>
        public void DetachFolderEvents()
        {
            Log.Info("DetachFolderEvents(): starts");
            if (_itemsEventsOut != null)
            {
                foreach (OutlookSentItemsEvents item in _itemsEventsOut)
                {
                    item?.RemoveConnection();
                }
            }
            _itemsEventsOut = null;
            Log.Info("DetachFolderEvents(): ends");
        }
    }
}
