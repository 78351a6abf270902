using System.Data.SqlClient;

namespace SC.Common
{
    /// <summary>
    /// Questions about the server's database connection string.
    /// </summary>
    public static class ConnectionStringHelper
    {
        /// <summary>
        /// Whether it is the embedded form: a database file attached by the local SQL Express (AttachDbFilename).
        /// </summary>
        public static bool IsEmbeddedDatabase(SqlConnectionStringBuilder builder)
        {
            return !string.IsNullOrEmpty(builder.AttachDBFilename);
        }
    }
}
