// Stand-in for the Outlook object model's mail item and its parts; SaveAs writes a real .msg file through MsgKit.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;

namespace Microsoft.Office.Interop.Outlook
{
    public class MailItem
    {
        public const string PR_SMTP_ADDRESS = "http://schemas.microsoft.com/mapi/proptag/0x39FE001E";
        public const string PR_INTERNET_MESSAGE_ID = "http://schemas.microsoft.com/mapi/proptag/0x1035001E";
        public const string PR_TRANSPORT_MESSAGE_HEADERS = "http://schemas.microsoft.com/mapi/proptag/0x007D001E";

        public MailItem()
        {
            Recipients = new Recipients(this);
        }

        /// <summary>The Outlook the item belongs to (set by CreateItem); Send files it in that Outlook's Sent folder.</summary>
        public ApplicationClass Application { get; set; }
        public string Subject { get; set; }
        public string Body { get; set; }
        public string HTMLBody { get; set; }
        public string EntryID { get; set; }
        public string ConversationID { get; set; } = Guid.NewGuid().ToString("N").ToUpperInvariant();
        public string Mileage { get; set; } = string.Empty;
        public string MessageClass { get; set; } = "IPM.Note";
        public object Parent { get; set; }
        public string ReceivedByEntryID { get; set; }
        public DateTime CreationTime { get; set; } = DateTime.Now;
        /// <summary>Outlook's "none" date until the mail is sent.</summary>
        public DateTime SentOn { get; set; } = new DateTime(4501, 1, 1);
        public string SenderName { get; set; }
        public string SenderEmailAddress { get; set; }
        public string SenderEmailType { get; set; } = "SMTP";
        public AddressEntry Sender { get; set; }
        public Recipients Recipients { get; }
        public Attachments Attachments { get; } = new Attachments();
        public UserProperties UserProperties { get; } = new UserProperties();
        public PropertyAccessor PropertyAccessor { get; } = new PropertyAccessor();
        public int SaveCount { get; private set; }
        public bool Sent { get; private set; }

        public string To { get => Recipients.Names(OlMailRecipientType.olTo); set => Recipients.Replace(OlMailRecipientType.olTo, value); }
        public string CC { get => Recipients.Names(OlMailRecipientType.olCC); set => Recipients.Replace(OlMailRecipientType.olCC, value); }
        public string BCC { get => Recipients.Names(OlMailRecipientType.olBCC); set => Recipients.Replace(OlMailRecipientType.olBCC, value); }

        public void Save()
        {
            if (string.IsNullOrEmpty(EntryID))
                EntryID = Guid.NewGuid().ToString("N").ToUpperInvariant();
            SaveCount++;
        }

        /// <summary>Marks the mail sent and moves it into the Sent folder of its Outlook, which raises that folder's ItemAdd.</summary>
        public void Send()
        {
            if (Recipients.Count == 0)
                throw new COMException("Outlook does not recognize one or more names.");
            Sent = true;
            SentOn = DateTime.Now;
            Application?.Session.GetDefaultFolder(OlDefaultFolders.olFolderSentMail).Items.Add(this);
        }

        /// <summary>Shows nothing: adds the item to the application's displayed items (modal or not).</summary>
        public void Display(object Modal = null)
        {
            Application?.DisplayedItems.Add(this);
        }

        /// <summary>Writes the mail as an Outlook .msg file (olMSG / olMSGUnicode).</summary>
        public void SaveAs(string Path, object Type = null)
        {
            if (!(Type is OlSaveAsType t) || (t != OlSaveAsType.olMSG && t != OlSaveAsType.olMSGUnicode))
                throw new NotSupportedException("Only .msg is supported: " + Type);

            var sender = new MsgKit.Sender(SenderEmailAddress ?? string.Empty, SenderName ?? string.Empty);
            var streams = new List<Stream>();
            using (var email = new MsgKit.Email(sender, Subject ?? string.Empty, !Sent))
            {
                foreach (Recipient r in Recipients)
                {
                    var address = r.Address ?? r.Name;
                    if (r.Type == (int)OlMailRecipientType.olCC) email.Recipients.AddCc(address, r.Name);
                    else if (r.Type == (int)OlMailRecipientType.olBCC) email.Recipients.AddBcc(address, r.Name);
                    else email.Recipients.AddTo(address, r.Name);
                }
                email.BodyText = Body;
                email.BodyHtml = HTMLBody;
                if (Sent) email.SentOn = SentOn.ToUniversalTime();
                if (PropertyAccessor.TryGet(PR_INTERNET_MESSAGE_ID, out var id)) email.InternetMessageId = id as string;
                if (PropertyAccessor.TryGet(PR_TRANSPORT_MESSAGE_HEADERS, out var headers)) email.TransportMessageHeadersText = headers as string;
                foreach (Attachment a in Attachments)
                {
                    var stream = new MemoryStream(a.Data);
                    streams.Add(stream);
                    email.Attachments.Add(stream, a.FileName);
                }
                email.Save(Path);
            }
            streams.ForEach(s => s.Dispose());
        }
    }

    /// <summary>MAPI properties read by schema name; a property never set throws, as in Outlook.</summary>
    public class PropertyAccessor
    {
        private readonly Dictionary<string, object> _values = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);

        public object GetProperty(string SchemaName) =>
            TryGet(SchemaName, out var value) ? value : throw new COMException($"The property \"{SchemaName}\" is unknown or cannot be found.");

        public void SetProperty(string SchemaName, object Value) => _values[SchemaName] = Value;

        internal bool TryGet(string name, out object value) => _values.TryGetValue(name, out value);
    }

    public class Recipients : OutlookCollection<Recipient>
    {
        private readonly MailItem _mail;
        public Recipients(MailItem mail) { _mail = mail; }

        /// <summary>Adds a To recipient from "address" or "Name &lt;address&gt;"; an SMTP address also becomes its PR_SMTP_ADDRESS.</summary>
        public Recipient Add(string Name)
        {
            var m = System.Text.RegularExpressions.Regex.Match(Name ?? string.Empty, @"^\s*""?(.*?)""?\s*<(.+)>\s*$");
            var recipient = m.Success
                ? new Recipient { Name = m.Groups[1].Value, Address = m.Groups[2].Value, Type = (int)OlMailRecipientType.olTo }
                : new Recipient { Name = Name, Address = Name, Type = (int)OlMailRecipientType.olTo };
            if (recipient.Address != null && recipient.Address.Contains("@"))
                recipient.PropertyAccessor.SetProperty(MailItem.PR_SMTP_ADDRESS, recipient.Address);
            List.Add(recipient);
            return recipient;
        }

        public void Remove(int Index) => List.RemoveAt(Index - 1);

        internal string Names(OlMailRecipientType type) =>
            string.Join("; ", List.Where(r => r.Type == (int)type).Select(r => r.Name));

        internal void Replace(OlMailRecipientType type, string value)
        {
            List.RemoveAll(r => r.Type == (int)type);
            foreach (var name in (value ?? string.Empty).Split(';').Select(n => n.Trim()).Where(n => n.Length > 0))
                Add(name).Type = (int)type;
        }
    }

    public class Recipient
    {
        public string Name { get; set; }
        public string Address { get; set; }
        public int Type { get; set; }
        public AddressEntry AddressEntry { get; set; }
        public PropertyAccessor PropertyAccessor { get; } = new PropertyAccessor();
        public bool Resolved { get; private set; }

        /// <summary>Resolves against the address entry the host gave the recipient.</summary>
        public bool Resolve() => Resolved = AddressEntry != null;
    }

    public class AddressEntry
    {
        public string Name { get; set; }
        public string Address { get; set; }
        public OlAddressEntryUserType AddressEntryUserType { get; set; } = OlAddressEntryUserType.olSmtpAddressEntry;
        public ExchangeUser ExchangeUser { get; set; }
        public PropertyAccessor PropertyAccessor { get; } = new PropertyAccessor();

        public ExchangeUser GetExchangeUser() => ExchangeUser;
    }

    public class ExchangeUser
    {
        public string PrimarySmtpAddress { get; set; }
    }

    public class Attachments : OutlookCollection<Attachment>
    {
        /// <summary>Attaches a copy of the file (olByValue) at the 1-based position, shown under DisplayName.</summary>
        public Attachment Add(object Source, object Type = null, object Position = null, object DisplayName = null)
        {
            var path = (string)Source;
            var data = File.ReadAllBytes(path);
            var attachment = new Attachment
            {
                FileName = System.IO.Path.GetFileName(path),
                DisplayName = DisplayName as string ?? System.IO.Path.GetFileName(path),
                Type = Type is OlAttachmentType t ? t : OlAttachmentType.olByValue,
                Data = data
            };
            attachment.PropertyAccessor.SetProperty("http://schemas.microsoft.com/mapi/proptag/0x37010102", data);
            var index = Position is int p && p >= 1 && p <= List.Count ? p - 1 : List.Count;
            List.Insert(index, attachment);
            return attachment;
        }
    }

    public class Attachment
    {
        public string FileName { get; set; }
        public string DisplayName { get; set; }
        public OlAttachmentType Type { get; set; }
        public byte[] Data { get; set; } = new byte[0];
        public int Size => Data.Length;
        public PropertyAccessor PropertyAccessor { get; } = new PropertyAccessor();
    }

    public class UserProperties : OutlookCollection<UserProperty>
    {
        /// <summary>By 1-based position or by name; an unknown name gives null.</summary>
        public override UserProperty this[object index] => index is string name ? Find(name) : base[index];

        public UserProperty Find(string Name, object Custom = null) =>
            List.FirstOrDefault(p => string.Equals(p.Name, Name, StringComparison.OrdinalIgnoreCase));

        public UserProperty Add(string Name, OlUserPropertyType Type, object AddToFolderFields = null, object DisplayFormat = null)
        {
            var property = new UserProperty { Name = Name, Type = Type, Value = Type == OlUserPropertyType.olText ? string.Empty : null };
            List.Add(property);
            return property;
        }

        public void Remove(int Index) => List.RemoveAt(Index - 1);
    }

    public class UserProperty
    {
        public string Name { get; set; }
        public OlUserPropertyType Type { get; set; }
        public object Value { get; set; }
    }
}
