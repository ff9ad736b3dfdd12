// Stand-in for the MailBee library's Outlook .msg converter, reading the file through MsgReader; a licensed feature.
using System;
using System.IO;
using System.Linq;
using MailBee.Mime;
using MsgReader.Outlook;

namespace MailBee.Outlook
{
    public class MsgConvert
    {
        /// <summary>Reads an Outlook .msg file into a MailMessage. Refused without a valid licence key.</summary>
        public MailMessage MsgToMailMessage(string msgFilename)
        {
            // This stub's Global.CheckLicense accepts no key, so this always throws
            // MailBeeLicenseException and no file is read; the real MailBee converter reads the
            // .msg once a valid licence key is set.
            Global.CheckLicense();
            using (var msg = new Storage.Message(msgFilename, FileAccess.Read))
            {
                var result = new MailMessage
                {
                    MessageID = msg.Id,
                    Subject = msg.Subject,
                    BodyPlainText = msg.BodyText,
                    BodyHtmlText = msg.BodyHtml,
                    From = TryAddress(msg.Sender?.Email, msg.Sender?.DisplayName),
                    Date = msg.SentOn?.LocalDateTime ?? DateTime.Now
                };
                foreach (var r in msg.Recipients)
                {
                    var address = TryAddress(r.Email, r.DisplayName);
                    if (address == null) continue;
                    (r.Type == RecipientType.Cc ? result.Cc : r.Type == RecipientType.Bcc ? result.Bcc : result.To).Add(address);
                }
                foreach (var a in msg.Attachments.OfType<Storage.Attachment>())
                    result.Attachments.Add(new System.Collections.Generic.KeyValuePair<string, byte[]>(a.FileName, a.Data));
                return result;
            }
        }

        private static EmailAddress TryAddress(string email, string name)
        {
            try { return new EmailAddress(email, name); }
            catch (MailBeeException) { return null; }
        }
    }
}
