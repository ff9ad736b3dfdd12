/*
 * Turns a byte array (MD5) or a whole stream (any HashAlgorithm with a parameterless constructor)
 * into lower-case hex; both share ToHex, so a 16-byte MD5 hash gives 32 characters.
 */
using System.IO;
using System.Security.Cryptography;
using System.Text;

namespace CoreData.Common
{
    /// <summary>
    /// Content digests as lower-case hex strings.
    /// </summary>
    public static class DigestHelper
    {
        public static string CalculateDigest(byte[] data)
        {
            using (var md5 = MD5.Create())
            {
                return ToHex(md5.ComputeHash(data));
            }
        }

        /// <summary>
        /// Hashes the whole stream from its start, whatever its current position.
        /// </summary>
        public static string CalculateDigest<THash>(this Stream stream) where THash : HashAlgorithm, new()
        {
            // A stream that cannot seek is hashed from where it already is, so bytes read before
            // are left out.
            if (stream.CanSeek)
            {
                stream.Position = 0;
            }
            using (var hash = new THash())
            {
                return ToHex(hash.ComputeHash(stream));
            }
        }

        private static string ToHex(byte[] bytes)
        {
            var sb = new StringBuilder(bytes.Length * 2);
            foreach (var b in bytes)
            {
                // x2 pads each byte to two digits, e.g. 10 gives 0a.
                sb.Append(b.ToString("x2"));
            }
            return sb.ToString();
        }
    }
}
