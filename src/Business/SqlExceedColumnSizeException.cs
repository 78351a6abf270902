using System;

namespace DALRITRO.Server.Business
{
    /// <summary>
    /// Thrown by the data layer when a value is longer than its column allows.
    /// </summary>
    public class SqlExceedColumnSizeException : Exception
    {
        /// <summary>
        /// Exception with the given message.
        /// </summary>
        public SqlExceedColumnSizeException(string message)
            : base(message)
        {
        }

        /// <summary>
        /// Exception with the given message and cause.
        /// </summary>
        public SqlExceedColumnSizeException(string message, Exception innerException)
            : base(message, innerException)
        {
        }
    }
}
