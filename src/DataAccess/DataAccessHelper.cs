using System;

namespace DALRITRO.Server.DataAccess
{
    /// <summary>
    /// Database work the service runs outside the business facade.
    /// </summary>
    public static class DataAccessHelper
    {
        /// <summary>
        /// Stores the client status counts of the hour that starts at hourStart.
        /// </summary>
        public static void UpdateClientStatusStatistics(DateTime hourStart)
        {
            throw new NotImplementedException("#12");
        }
    }
}
