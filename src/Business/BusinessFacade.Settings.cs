using System;

namespace DALRITRO.Server.Business
{
    /// <summary>
    /// Server settings kept in the database.
    /// </summary>
    public partial class BusinessFacade
    {
        /// <summary>
        /// The directory sync interval in minutes.
        /// </summary>
        public int GetCheckOUInterval()
        {
            throw new NotImplementedException("#14");
        }

        /// <summary>
        /// Stores the directory sync interval in minutes.
        /// </summary>
        public void SetCheckOUInterval(int interval)
        {
            throw new NotImplementedException("#14");
        }
    }
}
