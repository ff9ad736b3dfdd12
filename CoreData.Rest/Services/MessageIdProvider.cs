using System.Globalization;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using CoreData.Rest.Contracts.Outlook;

namespace CoreData.Rest.Services
{
    /// <summary>
    /// The id is the SHA-256 (lower-case hex) of the subject, body, creation time and each
    /// attachment's name and size, so equal properties always give the same id.
    /// </summary>
    public class MessageIdProvider : IMessageIdProvider
    {
        public string GenerateId(IdProperties emailProperties)
        {
            var text = new StringBuilder()
                .Append(emailProperties.Subject).Append('\n')
                .Append(emailProperties.BodyBase64).Append('\n')
                .Append(emailProperties.Created.ToString("yyyy-MM-ddTHH:mm:ss", CultureInfo.InvariantCulture));
            foreach (var attachment in emailProperties.Attachments ?? new AttachmentInfo[0])
            {
                text.Append('\n').Append(attachment.Filename).Append('|').Append(attachment.Size);
            }

            using (var sha = SHA256.Create())
            {
                return string.Concat(sha.ComputeHash(Encoding.UTF8.GetBytes(text.ToString())).Select(b => b.ToString("x2")));
            }
        }
    }
}
