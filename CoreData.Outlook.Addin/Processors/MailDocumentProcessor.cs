/*
 * Links Outlook mail items to documents on the CoreData backend and records that link on the item
 * itself. GetRemoteFiledDocument looks a mail up on the backend by a message id stored in the
 * item's user properties, or else by ids computed from the mail. SetMailDocument then either
 * clears the item or passes the found document to MarkFiled. MarkFiled writes the message id,
 * document id, project id and project name as user properties, sets Mileage to the filed marker
 * and sets the message class before saving. GetMailDocInfo reads those properties back, but only
 * when Mileage carries that marker.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using CoreData.Common;
using CoreData.Common.Config;
using static CoreData.Common.Constants.Outlook;
using CoreData.Common.Extensions;
using CoreData.Outlook.Addin.Models;
using CoreData.Outlook.Addin.Rest;
using CoreData.Rest;
using CoreData.Rest.Contracts.Outlook;
using log4net;
using Microsoft.Office.Interop.Outlook;

namespace CoreData.Outlook.Addin.Processors
{
    public class MailDocumentProcessor : IMailDocumentProcessor
    {
        private readonly IMarshal _marshal;
        private readonly IConfiguration _configuration;
        private readonly ICoreMailExtractor _coreMailExtractor;
        private readonly IMailItemProcessor _mailItemProcessor;
        private static readonly ILog Log = LogManager.GetLogger(System.Reflection.MethodBase.GetCurrentMethod().DeclaringType);

        public MailDocumentProcessor(IMarshal marshal, IConfiguration configuration, ICoreMailExtractor coreMailExtractor, IMailItemProcessor mailItemProcessor)
        {
            _marshal = marshal;
            _configuration = configuration;
            _coreMailExtractor = coreMailExtractor;
            _mailItemProcessor = mailItemProcessor;
        }

        /// <summary>
        /// Returns the first matching backend document, or null when the lookup yields null or an
        /// empty list. The out messageId is the stored id when one exists, otherwise the computed
        /// regular id, even if the match came through the legacy id; a caller can hand that value
        /// on to SetMailDocument so MarkFiled stores it.
        /// </summary>
        public CoredataDocument GetRemoteFiledDocument(ICoreDataBackend coredataProxy, MailItem mailItem, out string messageId)
        {
            List<CoredataDocument> mailDocs;

            // Checked before any property is read, so a missing proxy fails with a logged
            // InvalidOperationException and messageId is never assigned.
            if (coredataProxy == null)
            {
                InvalidOperationException ex = new InvalidOperationException("Can't request mail document - core data proxy is NULL");
                Log.Error(ex);
                throw ex;
            }

            messageId = _mailItemProcessor.GetProperty(mailItem, MailProperties.MessageId);
            // MarkFiled stores this id, so a mail that has already been marked is looked up by
            // that one id alone.
            if (!string.IsNullOrEmpty(messageId))
            {
                Log.Debug($"Reuse stored messageId: {messageId} from MailProperties for mail: '{mailItem.Subject}'");

                mailDocs = coredataProxy.FindMailById(messageId);
                Log.Debug($"Method FindMailById(messageId: {messageId}) returns {mailDocs?.Count} document(s).");
            }
            else
            {
                Log.Debug($"Can't find stored messageId in MailProperties for mail: '{mailItem.Subject}', calculate messageId.");

                // Without a stored id, both the legacy and the regular form are computed and sent
                // in one query, so a mail filed under either form is found.
                string legacyMessageId = _coreMailExtractor.ExtractLegacyMessageId(mailItem);
                messageId = _coreMailExtractor.ExtractRegularMessageId(mailItem);
                mailDocs = coredataProxy.FindMailByIds(legacyMessageId, messageId);
                Log.Debug($"Method FindMailByIds(legacyMessageId: {legacyMessageId}, regularMessageId: {messageId}) returns {mailDocs?.Count} document(s).");
            }

            if (mailDocs == null || !mailDocs.Any())
                return null;

            return mailDocs[0];
        }

        /// <summary>
        /// A null document clears the item's marks and all of its user properties. A document
        /// without a project leaves the item untouched. Otherwise the project name is the
        /// identifier and title joined by a space, e.g. Identifier "P-12" and Title "Bridge" give
        /// "P-12 Bridge".
        /// </summary>
        public void SetMailDocument(MailItem mailItem, string messageId, CoredataDocument doc)
        {
            if (doc == null)
            {
                ClearMailItem(mailItem);
                return;
            }

            Log.Debug($"Document project: {doc.Project}");
            if (doc.Project != null)
            {
                string projectName = $"{doc.Project.Identifier} {doc.Project.Title}";
                CoreDocumentInfo coreDocumentInfo = new CoreDocumentInfo(doc.id, doc.Project.Id, projectName);
                MarkFiled(mailItem, messageId, coreDocumentInfo);
            }
        }

        /// <summary>
        /// SetProperty does not save, so the single Save at the end persists the four properties,
        /// Mileage and the message class together. An OutlookSetIcon of 0 keeps the usual message
        /// class, and any other value selects the alternative one.
        /// </summary>
        public void MarkFiled(MailItem mailItem, string messageId, CoreDocumentInfo coreDocumentInfo)
        {
            _mailItemProcessor.SetProperty(mailItem, MailProperties.MessageId, messageId);
            _mailItemProcessor.SetProperty(mailItem, MailProperties.DocumentId, coreDocumentInfo.DocId);
            _mailItemProcessor.SetProperty(mailItem, MailProperties.ProjectId, coreDocumentInfo.ProjectId);
            _mailItemProcessor.SetProperty(mailItem, MailProperties.ProjectName, coreDocumentInfo.ProjectName);
            mailItem.Mileage = Processor.FiledMailMileage;

            mailItem.MessageClass = _configuration.OutlookSetIcon == 0
                                        ? Processor.UsualMessageClass
                                        : Processor.DorberioMessageClass;

            mailItem.Save();
        }

        /// <summary>
        /// Undoes MarkFiled: it resets the message class, empties Mileage and removes every user
        /// property on the item, not only the four that MarkFiled writes, then saves. A null item
        /// throws ArgumentNullException.
        /// </summary>
        public void ClearMailItem(MailItem mailItem)
        {
            if (mailItem == null) throw new ArgumentNullException(nameof(mailItem));

            mailItem.MessageClass = Processor.UsualMessageClass;
            mailItem.Mileage = string.Empty;

            UserProperties props = mailItem.UserProperties;
            try
            {
                // Outlook collections are 1-based, and later items move down after each removal,
                // so removing item 1 until Count reaches 0 deletes them all without skipping any.
                while (props.Count != 0)
                {
                    props.Remove(1);
                }
            }
            finally
            {
                // props is released even when a removal throws; in that case Save is not reached.
                _marshal.ReleaseComObject(props);
            }
            mailItem.Save();
        }

        /// <summary>
        /// Returns doc info only when Mileage equals the filed marker and all three properties are
        /// non-empty. When all three are empty, or when some are set and others are empty, the
        /// result is null. The mixed case logs the actual values, so a partly written link can be
        /// told apart.
        /// </summary>
        public CoreDocumentInfo? GetMailDocInfo(MailItem mail)
        {
            if (!Equals(Processor.FiledMailMileage, mail.Mileage))
            {
                Log.Debug("Mail is not linked to CoreData");
                return null;
            }

            string docId = _mailItemProcessor.GetProperty(mail, MailProperties.DocumentId);
            string projId = _mailItemProcessor.GetProperty(mail, MailProperties.ProjectId);
            string projName = _mailItemProcessor.GetProperty(mail, MailProperties.ProjectName);
            string[] parts = { docId, projId, projName };
            // GetProperty yields an empty string, not null, for a missing property, so an empty
            // part counts as not set.
            if (parts.All(string.IsNullOrEmpty))
            {
                Log.Warn("Mail is linked to CoreData, but properties are not set!");
                return null;
            }

            if (!parts.Any(string.IsNullOrEmpty))
            {
                CoreDocumentInfo result = new CoreDocumentInfo(docId, projId, projName);
                Log.DebugFormat("Mail is linked to CoreData and has doc info: {0}", result);
                return result;
            }

            Log.WarnFormat("Mail is linked to CoreData, but some of properties are not set! Id: {0}, Proj: {1}; ProjName: {2}", docId, projId, projName);
            return null;
        }
    }
}
