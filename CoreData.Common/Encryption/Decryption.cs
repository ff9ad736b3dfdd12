/*
 * Reads the salt and IV that Encryption.Encrypt writes ahead of the cipher text, derives the same
 * AES key from the passphrase and salt, and decrypts the rest of the stream into memory; Decrypt
 * then copies that memory into a new file.
 */
using System.IO;
using System.Security.Cryptography;

namespace CoreData.Common.Encryption
{
    /// <summary>
    /// Reverses Encryption.Encrypt; a wrong key or damaged data throws CryptographicException.
    /// </summary>
    public static class Decryption
    {
        public static void Decrypt(Stream source, string targetFile, string key)
        {
            using (var plain = DecryptToStream(source, key))
            using (var target = File.Create(targetFile))
            {
                plain.CopyTo(target);
            }
        }

        /// <summary>
        /// Returns the plain data in memory, positioned at its start.
        /// </summary>
        public static Stream DecryptToStream(Stream source, string key)
        {
            // The header is read in the order Encrypt wrote it: the salt first, then the 16-byte
            // IV.
            var salt = ReadExactly(source, Encryption.SaltSize);
            var iv = ReadExactly(source, 16);
            var result = new MemoryStream();
            using (var aes = Encryption.CreateAes(key, salt))
            {
                aes.IV = iv;
                // The wrapper keeps source open after the crypto stream is disposed, so the caller
                // still owns it.
                using (var crypto = new CryptoStream(new Encryption.NonClosingStream(source), aes.CreateDecryptor(), CryptoStreamMode.Read))
                {
                    crypto.CopyTo(result);
                }
            }
            result.Position = 0;
            return result;
        }

        private static byte[] ReadExactly(Stream source, int count)
        {
            var buffer = new byte[count];
            var read = 0;
            int n;
            // Read may return fewer bytes than asked for, so this loops until count bytes arrive
            // or Read returns 0 at the end of the stream.
            while (read < count && (n = source.Read(buffer, read, count - read)) > 0)
            {
                read += n;
            }
            if (read < count)
            {
                throw new CryptographicException("The encrypted data is too short");
            }
            return buffer;
        }
    }
}
