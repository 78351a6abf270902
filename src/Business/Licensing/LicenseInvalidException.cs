using System;

namespace DALRITRO.Server.Business.Licensing
{
    /// <summary>
    /// Thrown when the licence server refuses a key as invalid.
    /// </summary>
    public class LicenseInvalidException : Exception
    {
        /// <summary>
        /// Exception with the given message.
        /// </summary>
        public LicenseInvalidException(string message)
            : base(message)
        {
        }

        /// <summary>
        /// Exception with the given message and cause.
        /// </summary>
        public LicenseInvalidException(string message, Exception innerException)
            : base(message, innerException)
        {
        }
    }
}
