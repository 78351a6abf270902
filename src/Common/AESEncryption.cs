using System;
using System.Security.Cryptography;
using System.Text;

namespace SC.Common
{
    /// <summary>
    /// AES-256 (CBC, PKCS7) of UTF-8 text to Base64. Key and IV come from the library's pass phrase and a salt
    /// (PBKDF2, 1000 rounds): the caller's salt (a session key from <see cref="Hash"/>) for values on the wire,
    /// the library's own salt for values stored in config files. Null or empty text stays as it is.
    /// </summary>
    public class AESEncryption
    {
        private const string PassPhrase = "SC.Common.AESEncryption";
        private static readonly byte[] BuiltInSalt = Encoding.UTF8.GetBytes("SC.Common.StoredValue");

        /// <summary>
        /// Encrypts with the library's own key (values stored in config files).
        /// </summary>
        public string Encrypt(string plainText)
        {
            return Encrypt(plainText, BuiltInSalt);
        }

        /// <summary>
        /// Decrypts what <see cref="Encrypt(string)"/> made.
        /// </summary>
        public string Decrypt(string cipherText)
        {
            return Decrypt(cipherText, BuiltInSalt);
        }

        /// <summary>
        /// Encrypts with the key derived from the salt (at least 8 bytes).
        /// </summary>
        public string Encrypt(string plainText, byte[] salt)
        {
            if (string.IsNullOrEmpty(plainText))
            {
                return plainText;
            }
            using (Aes aes = CreateAes(salt))
            using (ICryptoTransform encryptor = aes.CreateEncryptor())
            {
                byte[] data = Encoding.UTF8.GetBytes(plainText);
                return Convert.ToBase64String(encryptor.TransformFinalBlock(data, 0, data.Length));
            }
        }

        /// <summary>
        /// Decrypts with the key derived from the salt; a wrong key throws CryptographicException.
        /// </summary>
        public string Decrypt(string cipherText, byte[] salt)
        {
            if (string.IsNullOrEmpty(cipherText))
            {
                return cipherText;
            }
            using (Aes aes = CreateAes(salt))
            using (ICryptoTransform decryptor = aes.CreateDecryptor())
            {
                byte[] data = Convert.FromBase64String(cipherText);
                return Encoding.UTF8.GetString(decryptor.TransformFinalBlock(data, 0, data.Length));
            }
        }

        private static Aes CreateAes(byte[] salt)
        {
            using (var keyDerivation = new Rfc2898DeriveBytes(PassPhrase, salt, 1000))
            {
                Aes aes = Aes.Create();
                aes.Key = keyDerivation.GetBytes(32);
                aes.IV = keyDerivation.GetBytes(16);
                return aes;
            }
        }
    }
}
