/*
 * Turns an Outlook MailItem into a MailDocument for upload. ExtractMailDocument generates a
 * content-based message ID, resolves the sender and the To/Cc recipients to SMTP addresses and
 * lists the attachments. It then writes the mail to disk as an .eml file: the item is saved as a
 * Unicode .msg into a fresh random folder under UploadFilesTempFolder, converted with MailBee, and
 * given the extracted addresses, message ID and date so that the file matches the document. The
 * Outlook collections and items it touches are released through the injected IMarshal, mostly in
 * finally blocks. DetectMessageType and ExtractLegacyMessageId are separate public entry points
 * that the extraction path does not call.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Windows.Forms;
using log4net;
using MailBee.Mime;
using MailBee.Outlook;
using Microsoft.Office.Interop.Outlook;
using CoreData.Common;
using CoreData.Outlook.Addin.Contracts;
using CoreData.Outlook.Addin.Utils;
using Attachment = Microsoft.Office.Interop.Outlook.Attachment;
using Recipients = Microsoft.Office.Interop.Outlook.Recipients;
using Exception = System.Exception;
using CoreData.Rest.Contracts.Outlook;
using CoreData.Rest.Services;

namespace CoreData.Outlook.Addin
{
    /// <summary>
    /// The only instance state is the three readonly injected services, so one instance can process
    /// any number of mail items.
    /// </summary>
    public class CoreMailExtractor : ICoreMailExtractor
    {
        private readonly IMarshal _marshal;
        private readonly IMessageIdProvider _messageIdProvider;
        private readonly ISmtpAddressResolver _smtpAddressResolver;

        /// <summary>
        /// MAPI property paths read through PropertyAccessor, one for the raw transport headers and
        /// one for the Internet message ID, both as strings.
        /// </summary>
        private const string PR_TRANSPORT_MESSAGE_HEADERS = "http://schemas.microsoft.com/mapi/proptag/0x007D001E";
        private const string PR_INTERNET_MESSAGE_ID = "http://schemas.microsoft.com/mapi/proptag/0x1035001E";

        public const string MailItemTypeIncoming = "incoming";
        public const string MailItemTypeOutgoing = "outgoing";
        /// <summary>
        /// Recomputed on each access from the current user's temp path; each extracted message gets
        /// its own random subfolder beneath it.
        /// </summary>
        public static string UploadFilesTempFolder
        {
            get { return Path.Combine(Path.GetTempPath(), "CDOutlookAddinUploads");  }
        }

        private const string MailFileExtension = ".eml";
        protected static readonly ILog Log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        public CoreMailExtractor(IMarshal marshal, IMessageIdProvider messageIdProvider, ISmtpAddressResolver smtpAddressResolver)
        {
            _marshal = marshal;
            _messageIdProvider = messageIdProvider;
            _smtpAddressResolver = smtpAddressResolver;
        }

        /// <summary>
        /// Returns outgoing when the mail sits in its store's default Sent Items folder, comparing
        /// the full paths case-insensitively, and incoming otherwise. If the parent is not a Folder
        /// or the store lookup throws, a mail with no ReceivedByEntryID is treated as outgoing
        /// instead. If that check throws too, the default of incoming is kept.
        /// </summary>
        public string DetectMessageType(MailItem mail)
        {
            string result = MailItemTypeIncoming;
            try
            {
                var parentFolder = (Folder) mail.Parent;
                var sentMailFolder = (Folder) parentFolder.Store.GetDefaultFolder(OlDefaultFolders.olFolderSentMail);
                if (parentFolder.FullFolderPath.Equals(sentMailFolder.FullFolderPath, StringComparison.CurrentCultureIgnoreCase))
                    result = MailItemTypeOutgoing;
            }
            catch (Exception e)
            {
                try
                {
                    // fallback logic: if message came from inbox, default answer would be enough.
                    if (mail.ReceivedByEntryID == null)
                        result = MailItemTypeOutgoing;
                }
                catch (Exception)
                {}
                Log.Info("Error during default folder detection. Detect message type by ReceivedByEntryID: " + result, e);
            }
            Log.Info(@"Mail message type is " + result + " - Subject: " + mail.Subject);
            return result;
        }

        
        /// <summary>
        /// Returns null for a null item. The ID is computed first because the .eml written at the
        /// end embeds it. Recipient resolution can throw an ApplicationException when the user
        /// declines to continue; it is not caught here, so the whole extraction stops.
        /// </summary>
        public MailDocument ExtractMailDocument(MailItem mi)
        {
            if (mi == null)
            {
                Log.Warn("ExtractMailDocument ms is null");
                return null;
            }

            var messageId = ExtractRegularMessageId(mi);
            var coreMailDocument = new MailDocument
            {
                message_id = messageId,
                subject = mi.Subject,
                title = string.IsNullOrEmpty(mi.Subject) ? "Message" : mi.Subject,
                sending_date = mi.SentOn,
                EntryID = mi.EntryID
            };
            Log.Info($"ExtractMailDocument(): - SenderEmailAddress: {mi.SenderEmailAddress} | SenderEmailType: {mi.SenderEmailType}");
            // The raw address and type are only logged; the document uses the address returned by
            // the resolver.
            var sender = new Core2Email(_smtpAddressResolver.GetSenderAddress(mi, true), mi.SenderName);
            var recipients = GetMailRecipients(mi);

            coreMailDocument.sender = sender;
            coreMailDocument.recipients = recipients.To;
            coreMailDocument.carbon_copies = recipients.Cc;
            
            coreMailDocument.attachments = GetMailAttachments(mi);

            // FileName is null when creating the folder or saving the .msg throws; see
            // PrepareMessageFilename.
            coreMailDocument.FileName = PrepareMessageFilename(mi, coreMailDocument, sender, recipients);
            
             
            return coreMailDocument;
        }

        /// <summary>
        /// Builds three paths: a random folder under UploadFilesTempFolder (the extension is
        /// stripped from GetRandomFileName), a random name inside it for the intermediate .msg, and
        /// the final .eml name based on the subject. The +4 leaves room for the .eml extension when
        /// the subject is trimmed, and an empty subject gives a file named just .eml. A failure
        /// inside InjectMessageId is logged there and not rethrown, so the .eml path is still
        /// returned in that case.
        /// </summary>
        private string PrepareMessageFilename(MailItem mi, MailDocument coreMailDocument, Core2Email sender, Recievers recipients)
        {
            var tempMessageDirName = Path.Combine(UploadFilesTempFolder, System.IO.Path.ChangeExtension(System.IO.Path.GetRandomFileName(), null));
            var tempMessageFileName = Path.Combine(tempMessageDirName, System.IO.Path.GetRandomFileName());
            var messageFileName = Path.Combine(tempMessageDirName, TransformToValidFilename(coreMailDocument.subject, tempMessageDirName.Length + 4) + MailFileExtension);

            try
            {
                if (!Directory.Exists(tempMessageDirName))
                    Directory.CreateDirectory(tempMessageDirName);

                mi.SaveAs(tempMessageFileName, OlSaveAsType.olMSGUnicode);
                InjectMessageId(tempMessageFileName, messageFileName, coreMailDocument, sender, recipients);

                return messageFileName;
            }
            catch (Exception e)
            {
                Log.Error("Failed to obtain object from mailitem and save it as .eml file", e);
            }
            return null;
        }

        /// <summary>
        /// Loads the saved .msg as a MailBee MailMessage and replaces its addresses with the
        /// resolved ones and its message ID and date with the document's values. It then saves the
        /// result as .eml at targetFilename. Any exception is logged and swallowed, so the caller
        /// receives no failure signal.
        /// </summary>
        private void InjectMessageId(string sourceFilename, string targetFilename, MailDocument document, Core2Email sender, Recievers recipients)
        {
            try
            {
                using (MailMessage message = new MsgConvert().MsgToMailMessage(sourceFilename))
                {
                    MatchEmails(message, sender, recipients);
                    message.MessageID = document.message_id;
                    message.Date = document.sending_date;
                    // Stops the builder from assigning its own Message-ID, so the ID set above
                    // reaches the saved file.
                    message.Builder.SetMessageIDOnSend = false;

                    // If message body is empty, assign '<br />' to HTML body of the message

                    if (string.IsNullOrEmpty(message.BodyHtmlText))
                    {
                        message.BodyHtmlText = "<br />";
                        // Rebuilds the plain-text part from the placeholder HTML so that both
                        // bodies are non-empty.
                        message.MakePlainBodyFromHtmlBody();
                        Log.Info(@"Message with empty body was found, replace empty body with <br />");
                    }

                    message.SaveMessage(targetFilename);
                }
            }
            catch (Exception ex)
            {
                Log.Error("Failed to inject messageId into MailMessage and save it as .eml file", ex);
            }
        }

        /// <summary>
        /// The sender becomes From, which is null if MailBee rejects the address. To and Cc are
        /// rebuilt from the resolved lists, and Bcc is emptied because Recievers carries only To
        /// and Cc.
        /// </summary>
        private static void MatchEmails(MailMessage message, Core2Email sender, Recievers recipients)
        {
            message.From = PrepareEmailAddress(sender);
            ReplaceEmails(message.To, recipients.To);
            ReplaceEmails(message.Cc, recipients.Cc);
            message.Bcc.Clear();
        }

        /// <summary>
        /// Clears the collection first so that only resolved addresses remain. Entries that
        /// PrepareEmailAddress cannot build are dropped, so the result may hold fewer entries than
        /// coreEmails.
        /// </summary>
        private static void ReplaceEmails(EmailAddressCollection emails, IList<Core2Email> coreEmails)
        {
            emails.Clear();
            foreach (var coreEmail in coreEmails)
            {
                var emailAddress = PrepareEmailAddress(coreEmail);
                if (emailAddress != null)
                {
                    emails.Add(emailAddress);
                }
            }
        }

        /// <summary>
        /// Returns null instead of throwing when the EmailAddress constructor rejects the address
        /// or the name; the error is logged.
        /// </summary>
        private static EmailAddress PrepareEmailAddress(Core2Email email)
        {
            try
            {
                return new EmailAddress(email.Email, email.RealName);
            }
            catch (Exception e)
            {
                Log.Error(e.Message, e);
                return null;
            }
        }

        /// <summary>
        /// Tries three sources in order: the stored Internet message ID, then a digest of headers,
        /// bodies and attachment names with a fixed domain suffix, then the item's EntryID. Errors
        /// while reading properties are logged and fall through to the EntryID. The
        /// PropertyAccessor is passed to the marshal in finally even if it was never obtained.
        /// </summary>
        public string ExtractLegacyMessageId(MailItem mi)
        {
            if (mi == null) return null;
            PropertyAccessor pa = null;
            string result = null;
            try
            {
                pa = mi.PropertyAccessor;
                result = pa.GetProperty(PR_INTERNET_MESSAGE_ID) as string;
                if (string.IsNullOrEmpty(result))
                {
                    string digest = GetMessageDigest(mi, pa);
                    if (!string.IsNullOrEmpty(digest))
                        result = digest + @"@mail.docfiling.example";
                }
            }
            catch (Exception e)
            {
                Log.Error("ExtractLegacyMessageId occurs error", e);
            }
            finally
            {
                _marshal.ReleaseComObject(pa);
            }
            if (string.IsNullOrEmpty(result))
                result = mi.EntryID;
            return result;
        }

        /// <summary>
        /// Unlike the other extract methods, this one throws on null. The ID is derived from the
        /// subject, the Body text, the creation time and each attachment's file name and size, so
        /// matching content gives matching input to _messageIdProvider. ToArray runs the Select
        /// eagerly, which copies the attachment details before the COM objects are released.
        /// </summary>
        public string ExtractRegularMessageId(MailItem mail)
        {
            if (mail == null) throw new ArgumentNullException("mail");
            Attachments mailAttachments = mail.Attachments;
            var items = mailAttachments.Cast<Attachment>().ToList();
            var attachments = items.Select(att => new AttachmentInfo
            {
                Filename = att.FileName, Size = att.Size.ToString()
            }).ToArray();
            _marshal.ReleaseComObjects(items);
            _marshal.ReleaseComObject(mailAttachments);

            var properties = new IdProperties
            {
                Subject = mail.Subject,
                BodyBase64 = mail.Body,
                Created = mail.CreationTime,
                Attachments = attachments
            };
            var result = _messageIdProvider.GenerateId(properties);
            Log.Debug("Generated Id: " + result);
            return result;
        }

        /// <summary>
        /// Replaces each invalid file-name character with '_' and trims the result to 250 - pathLen
        /// characters. Example: the subject "Re: Q/A" in a 60-character folder gives pathLen 64, so
        /// up to 186 characters of "Re_ Q_A" are kept. Null or empty input returns an empty string.
        /// </summary>
        private string TransformToValidFilename(string fileName, int pathLen)
        {
            if (string.IsNullOrEmpty(fileName))
                return "";
            var invalidChars = Path.GetInvalidFileNameChars();
            if (fileName.IndexOfAny(invalidChars) != -1)
            {
                var newFileName = fileName;
                foreach (var ch in invalidChars)
                    newFileName = newFileName.Replace(ch, '_');
                return newFileName.Substring(0, Math.Min(250 - pathLen, newFileName.Length));
            }
            return fileName.Substring(0, Math.Min(250 - pathLen, fileName.Length));
        }

        /// <summary>
        /// Used when an attachment's Size is not positive. It reads a binary MAPI property and
        /// returns its byte length, or 0 when the property is null.
        /// </summary>
        private int GetAttachmentSize(Attachment attachment)
        {
            PropertyAccessor pa = attachment.PropertyAccessor;
            var attach = (byte[])pa.GetProperty("http://schemas.microsoft.com/mapi/proptag/0x37010102");
            _marshal.ReleaseComObject(pa);
            if (attach == null)
                return 0;

            return attach.Length;
        }

        private string GetMessageHeaders(MailItem mi, PropertyAccessor propertyAccessor)
        {
            if (mi == null)
                return null;
            return propertyAccessor.GetProperty(PR_TRANSPORT_MESSAGE_HEADERS) as string;
        }

        /// <summary>
        /// Joins the transport headers, the plain and HTML bodies, and "name:size" for each
        /// attachment, then hashes the UTF-8 bytes with DigestHelper. Outlook collections are
        /// 1-based, so the loop runs from 1 to Count. Each attachment is released even if reading
        /// it throws.
        /// </summary>
        private string GetMessageDigest(MailItem mi, PropertyAccessor propertyAccessor)
        {
            string headers = GetMessageHeaders(mi, propertyAccessor);
            string content = mi.Body + mi.HTMLBody;
            string attachmentNames = "";
            Attachments attachments = mi.Attachments;
            try
            {
                for (int i = 1; i <= attachments.Count; i++)
                {
                    Attachment attachment = attachments[i];
                    try
                    {
                        attachmentNames += string.Format("{0}:{1}", attachment.FileName, attachment.Size);
                    }
                    finally
                    {
                        _marshal.ReleaseComObject(attachment);
                    }
                }
            }
            finally
            {
                _marshal.ReleaseComObject(attachments);
            }
            return DigestHelper.CalculateDigest(Encoding.UTF8.GetBytes(headers + content + attachmentNames));
        }

        /// <summary>
        /// Collects the file name and size of each attachment. When Outlook reports a size of 0 or
        /// less, GetAttachmentSize supplies the value instead.
        /// </summary>
        private List<CoreMailAttachment> GetMailAttachments(MailItem mailItem)
        {
            var coreAttachments = new List<CoreMailAttachment>();

            Microsoft.Office.Interop.Outlook.Attachments attachments = mailItem.Attachments;
            try
            {
                for (int i = 1; i <= attachments.Count; i++)
                {
                    var coreAttachment = new CoreMailAttachment();
                    Attachment attachment = attachments[i];
                    try
                    {
                        coreAttachment.filename = attachment.FileName;
                        coreAttachment.size = attachment.Size > 0 ? attachment.Size : GetAttachmentSize(attachment);
                        coreAttachments.Add(coreAttachment);
                    }
                    finally
                    {
                        _marshal.ReleaseComObject(attachment);
                    }
                }
            }
            finally
            {
                _marshal.ReleaseComObject(attachments);
            }
            return coreAttachments;
        }

        /// <summary>
        /// Resolves each recipient to an SMTP address and sorts it into To or Cc; other recipient
        /// types, such as Bcc, are ignored. When resolution returns nothing, the user is asked
        /// whether to continue. Yes skips that recipient. No throws an ApplicationException out of
        /// the method, after the finally blocks have released the recipient and the collection.
        /// </summary>
        private Recievers GetMailRecipients(MailItem mailItem)
        {
            var recipients = new Recievers();
            Recipients outlookRecipients = mailItem.Recipients;
            try
            {
                for (int i = 1; i <= outlookRecipients.Count; i++)
                {
                    Recipient outlookRecipient = outlookRecipients[i];
                    try
                    {
                        var address = _smtpAddressResolver.GetRecipientAddress(outlookRecipient);
                        if (string.IsNullOrEmpty(address))
                        {
                            var message = "Recipient resolution failed. Name: " + outlookRecipient.Name;
                            Log.Warn(message);
                            if (DialogResult.Yes != MessageBox.Show(message + Environment.NewLine + "Do you want to proceed anyway?",
                                "CoreData Outlook Addin", MessageBoxButtons.YesNo, MessageBoxIcon.Warning))
                            {
                                var ae = new ApplicationException("Process was interrupted by user");
                                Log.Error(message, ae);
                                throw ae;
                            }
                            continue;
                        }
                        var email = new Core2Email(address, outlookRecipient.Name);
                        switch (outlookRecipient.Type)
                        {
                            case (int)OlMailRecipientType.olTo:
                                recipients.To.Add(email);
                                break;
                            case (int)OlMailRecipientType.olCC:
                                recipients.Cc.Add(email);
                                break;
                        }
                    }
                    finally
                    {
                        _marshal.ReleaseComObject(outlookRecipient);
                    }
                }
            }
            finally
            {
                _marshal.ReleaseComObject(outlookRecipients);
            }
            return recipients;
        }

        /// <summary>
        /// Holds the resolved To and Cc lists; both start empty and are never null.
        /// </summary>
        private class Recievers
        {
            public Recievers()
            {
                To = new List<Core2Email>();
                Cc = new List<Core2Email>();
            }

            public List<Core2Email> To { get; }

            public List<Core2Email> Cc { get; }
        }

    }
}
