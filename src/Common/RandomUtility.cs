using System;
using System.Security.Cryptography;

namespace SC.Common
{
    /// <summary>
    /// Random values for identifiers.
    /// </summary>
    public static class RandomUtility
    {
        /// <summary>
        /// 128 random bits from the cryptographic generator as 32 hexadecimal characters (session IDs).
        /// </summary>
        public static string GetRandom128BitsString()
        {
            var bytes = new byte[16];
            using (var generator = new RNGCryptoServiceProvider())
            {
                generator.GetBytes(bytes);
            }
            return BitConverter.ToString(bytes).Replace("-", string.Empty);
        }
    }
}
