using System;

namespace DALRITRO.Server.Business
{
    /// <summary>
    /// Thrown by the data layer when a date is outside the range the database stores.
    /// </summary>
    public class SqlDateTimeOverflowException : Exception
    {
        /// <summary>
        /// Exception with the given message.
        /// </summary>
        public SqlDateTimeOverflowException(string message)
            : base(message)
        {
        }

        /// <summary>
        /// Exception with the given message and cause.
        /// </summary>
        public SqlDateTimeOverflowException(string message, Exception innerException)
            : base(message, innerException)
        {
        }
    }
}
