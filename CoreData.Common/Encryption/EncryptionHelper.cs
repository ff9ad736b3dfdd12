/*
 * Encrypts and decrypts strings as UTF-8 through Encryption and Decryption with a passphrase built
 * from the user's domain, user name and machine name; null text encrypts as an empty string.
 */
using System;
using System.IO;
using System.Text;

namespace CoreData.Common.Encryption
{
    /// <summary>
    /// Encrypts small secrets kept on this computer for the current user (key bound to user and machine).
    /// </summary>
    public static class EncryptionHelper
    {
        /// <summary>
        /// If any of these names changes, the key changes too, and data encrypted earlier then
        /// fails to decrypt.
        /// </summary>
        private static string LocalKey => $"CoreData|{Environment.UserDomainName}|{Environment.UserName}|{Environment.MachineName}";

        public static byte[] EncryptAES(string text)
        {
            using (var source = new MemoryStream(Encoding.UTF8.GetBytes(text ?? string.Empty)))
            using (var target = new MemoryStream())
            {
                Encryption.Encrypt(source, target, LocalKey);
                return target.ToArray();
            }
        }

        public static string DecryptAES(byte[] data)
        {
            using (var source = new MemoryStream(data))
            using (var plain = (MemoryStream)Decryption.DecryptToStream(source, LocalKey))
            {
                return Encoding.UTF8.GetString(plain.ToArray());
            }
        }
    }
}
