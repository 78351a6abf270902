using System.Security.Cryptography;
using System.Text;

namespace SC.Common
{
    /// <summary>
    /// Hashes that derive keys, e.g. the per-session key that protects passwords between console and server.
    /// </summary>
    public class Hash
    {
        private const string Salt = "SC.Common.Hash.Salt";

        /// <summary>
        /// SHA-1 (20 bytes) of the UTF-8 text followed by the library's salt. Given a session ID it is the salt
        /// that <see cref="AESEncryption"/> derives that session's key from.
        /// </summary>
        public byte[] SHA1AlgorithmWithSalt(string input)
        {
            using (SHA1 sha1 = SHA1.Create())
            {
                return sha1.ComputeHash(Encoding.UTF8.GetBytes((input ?? string.Empty) + Salt));
            }
        }
    }
}
