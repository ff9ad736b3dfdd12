// Stand-in for the MailBee library's licensing: it knows no valid key, so every licensed call is refused.
using System;

namespace MailBee
{
    public static class Global
    {
        /// <summary>The key the application sets; checked when a licensed feature is used.</summary>
        public static string LicenseKey { get; set; }

        /// <summary>No key is valid for this stand-in (it holds no licence to check one against).</summary>
        private static bool IsValid(string key) => false;

        internal static void CheckLicense()
        {
            if (!IsValid(LicenseKey))
                throw new MailBeeLicenseException(string.IsNullOrEmpty(LicenseKey)
                    ? "MailBee license key is not set."
                    : "MailBee license key is invalid.");
        }
    }

    public class MailBeeException : Exception
    {
        public MailBeeException(string message) : base(message) { }
    }

    public class MailBeeLicenseException : MailBeeException
    {
        public MailBeeLicenseException(string message) : base(message) { }
    }
}
