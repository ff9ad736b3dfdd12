/*
 * SMTP server settings; SmtpSenderBase uses port 25 when Port is null.
 */
namespace CoreData.Common.Logging
{
    public class SmtpClientConfig
    {
        public string Address { get; set; }
        public int? Port { get; set; }
        public bool EnableSsl { get; set; }
        public string User { get; set; }
        public string Password { get; set; }
    }
}
