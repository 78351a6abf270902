using System;

namespace DALRITRO.Server.Business.Licensing
{
    /// <summary>
    /// Thrown when the licence server does not know a key.
    /// </summary>
    public class LicenseKeyNotFoundException : Exception
    {
        /// <summary>
        /// Exception with the given message.
        /// </summary>
        public LicenseKeyNotFoundException(string message)
            : base(message)
        {
        }

        /// <summary>
        /// Exception with the given message and cause.
        /// </summary>
        public LicenseKeyNotFoundException(string message, Exception innerException)
            : base(message, innerException)
        {
        }
    }
}
