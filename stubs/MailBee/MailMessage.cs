// Stand-in for the MailBee library's MIME message: what the add-in reads and rewrites, saved as .eml through MimeKit.
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Net;
using System.Text.RegularExpressions;
using MimeKit;

namespace MailBee.Mime
{
    public class EmailAddress
    {
        /// <summary>Throws for an empty or malformed address.</summary>
        public EmailAddress(string email, string displayName)
        {
            if (string.IsNullOrEmpty(email) || !MailboxAddress.TryParse(email, out var mailbox))
                throw new MailBeeException("Invalid e-mail address: '" + email + "'");
            Email = mailbox.Address;
            DisplayName = displayName;
        }

        public string Email { get; }
        public string DisplayName { get; }

        internal MailboxAddress ToMailbox() => new MailboxAddress(DisplayName ?? string.Empty, Email);
    }

    public class EmailAddressCollection : Collection<EmailAddress> { }

    public class MessageBuilderConfig
    {
        /// <summary>True: a new Message-ID replaces the message's own when it is saved or sent.</summary>
        public bool SetMessageIDOnSend { get; set; } = true;
    }

    public class MailMessage : IDisposable
    {
        public string MessageID { get; set; }
        public DateTime Date { get; set; } = DateTime.Now;
        public string Subject { get; set; }
        public string BodyHtmlText { get; set; }
        public string BodyPlainText { get; set; }
        public EmailAddress From { get; set; }
        public EmailAddressCollection To { get; } = new EmailAddressCollection();
        public EmailAddressCollection Cc { get; } = new EmailAddressCollection();
        public EmailAddressCollection Bcc { get; } = new EmailAddressCollection();
        public MessageBuilderConfig Builder { get; } = new MessageBuilderConfig();
        /// <summary>File name and content of each attachment.</summary>
        public List<KeyValuePair<string, byte[]>> Attachments { get; } = new List<KeyValuePair<string, byte[]>>();

        /// <summary>The plain body becomes the text of the HTML body: line breaks kept, tags dropped, entities decoded.</summary>
        public void MakePlainBodyFromHtmlBody()
        {
            var text = Regex.Replace(BodyHtmlText ?? string.Empty, @"<br\s*/?>|</p>|</div>", Environment.NewLine, RegexOptions.IgnoreCase);
            BodyPlainText = WebUtility.HtmlDecode(Regex.Replace(text, "<[^>]*>", string.Empty)).Trim();
        }

        /// <summary>Writes the message as an RFC 822 (.eml) file.</summary>
        public void SaveMessage(string filename)
        {
            var message = new MimeMessage { Subject = Subject ?? string.Empty, Date = Date };
            if (From != null) message.From.Add(From.ToMailbox());
            foreach (var a in To) message.To.Add(a.ToMailbox());
            foreach (var a in Cc) message.Cc.Add(a.ToMailbox());
            foreach (var a in Bcc) message.Bcc.Add(a.ToMailbox());
            message.MessageId = Builder.SetMessageIDOnSend || string.IsNullOrEmpty(MessageID)
                ? MimeKit.Utils.MimeUtils.GenerateMessageId()
                : MessageID.Trim('<', '>');
            var body = new BodyBuilder { TextBody = BodyPlainText, HtmlBody = BodyHtmlText };
            foreach (var a in Attachments) body.Attachments.Add(a.Key, a.Value);
            message.Body = body.ToMessageBody();
            message.WriteTo(filename);
        }

        public void Dispose() { }
    }
}
