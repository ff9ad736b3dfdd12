/*
 * Handles items added to a watched sent-items folder and hands outgoing mails to the add-in for
 * filing when their Mileage matches the value MailHelpers builds for this user and machine. A
 * static set of recently processed entry ids is shared by all instances and guarded by a lock on
 * the set; it drops repeated add events for the same item. A static timer, created on the first
 * processed mail, empties that set every minute, so the same entry id can be processed again after
 * a cleanup.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Threading;
using AddinExpress.MSO;
using CoreData.Common;
using CoreData.Common.SystemInformation;
using log4net;
using Microsoft.Office.Interop.Outlook;

namespace CoreData.Outlook.Addin.Processors
{
    public class OutlookSentItemsEvents : ADXOutlookItemsEvents
    {
        private readonly ISystemInformation _systemInformation;
        private readonly IMailHelpers _mailHelpers;
        private readonly IMarshal _marshal;
        private readonly IAddinModuleAdapter _moduleAdapter;

        /// <summary>
        /// Static, so a repeated entry id is caught across all instances of this class, not only
        /// within one folder's handler.
        /// </summary>
        private static HashSet<string> _processedEntryIds;
        /// <summary>
        /// Keeping the timer in a static field keeps it referenced, so it is not collected and goes
        /// on firing.
        /// </summary>
        private static Timer _cleanupTimer;

        static OutlookSentItemsEvents()
        {
            _processedEntryIds = new HashSet<string>();
        }

        private readonly ILog Log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        public OutlookSentItemsEvents(ISystemInformation systemInformation, IMailHelpers mailHelpers, IMarshal marshal,
                                        IAddinModuleAdapter moduleAdapter)
            : base(moduleAdapter.Module)
        {
            _systemInformation = systemInformation;
            _mailHelpers = mailHelpers;
            _marshal = marshal;
            _moduleAdapter = moduleAdapter;
        }

        /// <summary>
        /// Items that are not mails are ignored. For a mail, the entry id is checked and added
        /// under the lock, but the filing work runs outside the lock, so other add events are not
        /// held up while a mail is being filed.
        /// </summary>
        public override void ProcessItemAdd(object item)
        {
            Log.Info("ProcessItemAdd() starts");

            MailItem mailItem = item as MailItem;
            if (mailItem == null)
            {
                Log.Warn($"ProcessItemAdd(): added item has type {item?.GetType()?.Name ?? "null" }, which is not a mail item");
                return;
            }

            string subject = "Item without subject";

            try
            {
                subject = mailItem.Subject ?? "Item with unknown subject";
                // Deduplication is keyed by entry id, so other messages of the same conversation
                // are still filed.
                string entryId = mailItem.EntryID;

                bool processItem = true;
                lock (_processedEntryIds)
                {
                    if (_processedEntryIds.Contains(entryId))
                    {
                        Log.Warn($"ProcessItemAdd(): skipped processing item with entryId={entryId}, since it's already in recently processed items.");
                        processItem = false;
                    }
                    else
                    {
                        Log.Info($"ProcessItemAdd(): processing item with entryId={entryId}");
                        _processedEntryIds.Add(entryId);
                    }
                }

                if (processItem)
                {
                    string mileage = string.Empty;
                    // A failed Mileage read leaves an empty string. That never equals the expected
                    // value, which starts with a fixed prefix, so the mail is skipped rather than
                    // the whole handler failing.
                    try
                    {
                        mileage = mailItem.Mileage;
                    }
                    catch (Exception ex)
                    {
                        Log.Error("ProcessItemAdd(): Failed to get \"Mileage\" property from mailItem", ex);
                    }

                    string expectedMileage = _mailHelpers.GetMileageValue(_systemInformation);
                    Log.Info($"ProcessItemAdd(): Check Sent mail \"{mailItem.Subject}\" mileage: \"{mileage}\" vs. \"{expectedMileage}\"");
                    // Case is ignored, e.g. "filetocoredata-domain-user-hwid" still matches
                    // "FileToCoreData-DOMAIN-user-HWID".
                    if (string.Equals(mileage, expectedMileage, StringComparison.InvariantCultureIgnoreCase))
                    {
                        _moduleAdapter.FileMailItem(new[] { mailItem }, null, CoreMailExtractor.MailItemTypeOutgoing);
                    }
                }
            }
            catch (Exception ex)
            {
                Log.Error($"ProcessItemAdd(): Failed to process mailItem '{subject}'", ex);
            }
            finally
            {
                // Runs for every mail item, whether or not it was filed, and the cleanup check
                // after each event ensures the first mail starts the timer.
                _marshal.ReleaseComObject(mailItem);
                Log.Info("ProcessItemAdd() ends");

                ScheduleCleanup(Log);
            }
        }

        public override void ProcessItemChange(object item) { }

        public override void ProcessItemRemove() { }

        /// <summary>
        /// Starts a timer, once, that clears _processedEntryIds every minute
        /// </summary>
        private static void ScheduleCleanup(ILog log)
        {
            // Only the first call creates the timer. It first fires one minute after creation and
            // then every minute, and it clears the whole set whatever the age of each entry, so an
            // id stays in the set for anywhere from almost no time up to about one minute.
            if (_cleanupTimer == null)
            {
                log.Info("OutlookSentItemsEvents: scheduled cleanup in 2 minutes");
                _cleanupTimer = new Timer(_ =>
                {
                    log.Info("OutlookSentItemsEvents: performing cleanup");
                    lock (_processedEntryIds) // Ensure thread safety during cleanup
                    {
                        _processedEntryIds.Clear();
                    }
                }, null, TimeSpan.FromMinutes(1), TimeSpan.FromMinutes(1));
            }
        }
    }
}
