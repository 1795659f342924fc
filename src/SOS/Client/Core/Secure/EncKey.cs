using System;
using System.Security.Cryptography;
using System.Threading;
using SOS.Client.Core.Exceptions;

namespace SOS.Client.Core.Secure
{
    /// <summary>
    /// The key that an account's data is encrypted with before it leaves the machine.
    /// </summary>
    public interface IEncKey
    {
        /// <summary>
        /// The key itself; fails when there is no valid key.
        /// </summary>
        byte[] GetSecret(CancellationToken token);

        ICryptoTransform GetEncryptor();

        ICryptoTransform GetDecryptor();
    }

    /// <summary>
    /// AES-256 in CBC mode with PKCS7 padding; the IV is the first half of the key's SHA-256, so
    /// the same key always decrypts what it encrypted.
    /// </summary>
    public class EncKey : IEncKey
    {
        private readonly byte[] key;

        public EncKey(string base64Key)
        {
            key = string.IsNullOrEmpty(base64Key) ? null : Convert.FromBase64String(base64Key);
        }

        public byte[] GetSecret(CancellationToken token)
        {
            if (key == null || key.Length != 32)
                throw new InvalidEncryptionKeyHashException("The account has no valid data encryption key.");
            return key;
        }

        public ICryptoTransform GetEncryptor()
        {
            using (var aes = NewAes())
                return aes.CreateEncryptor();
        }

        public ICryptoTransform GetDecryptor()
        {
            using (var aes = NewAes())
                return aes.CreateDecryptor();
        }

        private Aes NewAes()
        {
            var aes = Aes.Create();
            aes.Key = GetSecret(CancellationToken.None);
            using (var sha = SHA256.Create())
            {
                var iv = new byte[16];
                Array.Copy(sha.ComputeHash(aes.Key), iv, 16);
                aes.IV = iv;
            }
            aes.Mode = CipherMode.CBC;
            aes.Padding = PaddingMode.PKCS7;
            return aes;
        }
    }
}
