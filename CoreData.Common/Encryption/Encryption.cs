using System.IO;
using System.Security.Cryptography;

namespace CoreData.Common.Encryption
{
    /// <summary>
    /// AES-256 (CBC, PKCS7) with a key derived from a passphrase; the output starts with the 16-byte
    /// salt and the 16-byte IV, followed by the cipher text.
    /// </summary>
    public static class Encryption
    {
        internal const int SaltSize = 16;
        internal const int Iterations = 10000;

        /// <summary>
        /// Encrypts the source from its current position to the end into target.
        /// </summary>
        public static void Encrypt(Stream source, Stream target, string key)
        {
            var salt = Random.GenerateRandomBytes(SaltSize);
            using (var aes = CreateAes(key, salt))
            {
                aes.GenerateIV();
                target.Write(salt, 0, salt.Length);
                target.Write(aes.IV, 0, aes.IV.Length);
                using (var crypto = new CryptoStream(new NonClosingStream(target), aes.CreateEncryptor(), CryptoStreamMode.Write))
                {
                    source.CopyTo(crypto);
                }
            }
        }

        internal static Aes CreateAes(string key, byte[] salt)
        {
            var aes = Aes.Create();
            using (var derive = new Rfc2898DeriveBytes(key ?? string.Empty, salt, Iterations))
            {
                aes.Key = derive.GetBytes(32);
            }
            aes.Mode = CipherMode.CBC;
            aes.Padding = PaddingMode.PKCS7;
            return aes;
        }

        /// <summary>
        /// Keeps the caller's stream open when the crypto stream is disposed.
        /// </summary>
        internal sealed class NonClosingStream : Stream
        {
            private readonly Stream _inner;

            public NonClosingStream(Stream inner)
            {
                _inner = inner;
            }

            public override bool CanRead => _inner.CanRead;
            public override bool CanSeek => false;
            public override bool CanWrite => _inner.CanWrite;
            public override long Length => throw new System.NotSupportedException();
            public override long Position { get => throw new System.NotSupportedException(); set => throw new System.NotSupportedException(); }
            public override void Flush() => _inner.Flush();
            public override int Read(byte[] buffer, int offset, int count) => _inner.Read(buffer, offset, count);
            public override long Seek(long offset, SeekOrigin origin) => throw new System.NotSupportedException();
            public override void SetLength(long value) => throw new System.NotSupportedException();
            public override void Write(byte[] buffer, int offset, int count) => _inner.Write(buffer, offset, count);
        }
    }
}
