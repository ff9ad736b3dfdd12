/*
 * Fills a new array of the given length from the system's cryptographic random generator;
 * Encryption uses it for each salt.
 */
using System.Security.Cryptography;

namespace CoreData.Common.Encryption
{
    public static class Random
    {
        /// <summary>
        /// Cryptographically strong random bytes.
        /// </summary>
        public static byte[] GenerateRandomBytes(int length)
        {
            var bytes = new byte[length];
            using (var rng = RandomNumberGenerator.Create())
            {
                rng.GetBytes(bytes);
            }
            return bytes;
        }
    }
}
