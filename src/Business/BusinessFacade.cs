using System;
using Dapper;
using DALRITRO.Server.DataAccess;
using DALRITRO.Server.Model;

namespace DALRITRO.Server.Business
{
    /// <summary>
    /// Facade over the server's database. One is created per call; the operator's name and
    /// address given to the constructor are written with the admin events it logs.
    /// The members are split by area into the BusinessFacade.*.cs files.
    /// </summary>
    public partial class BusinessFacade
    {
        private readonly string _userName;
        private readonly string _clientIP;

        /// <summary>
        /// Facade with no operator (the service itself).
        /// </summary>
        public BusinessFacade()
            : this(null, null)
        {
        }

        /// <summary>
        /// Facade acting as the given user (the callers pass "System" for the service).
        /// </summary>
        public BusinessFacade(string userName)
            : this(userName, null)
        {
        }

        /// <summary>
        /// Facade acting as the given console user from the given address.
        /// </summary>
        public BusinessFacade(string userName, string clientIP)
        {
            _userName = userName;
            _clientIP = clientIP;
        }

        /// <summary>
        /// Writes an admin event log row with this facade's operator and address.
        /// </summary>
        public void LogAdminEvent(AdminEventCategoryEnum category, AdminEventEnum adminEvent, string description)
        {
            using (var connection = DataAccessHelper.OpenConnection())
            {
                connection.Execute(
                    "INSERT INTO \"AdminLogInfo\" (\"UserName\", \"IPAddress\", \"LogTime\", \"Category\", \"Event\", \"Description\") " +
                    "VALUES (@UserName, @IPAddress, @LogTime, @Category, @Event, @Description)",
                    new
                    {
                        UserName = _userName,
                        IPAddress = _clientIP,
                        LogTime = DateTime.Now,
                        Category = (int)category,
                        Event = (int)adminEvent,
                        Description = description
                    });
            }
        }
    }
}
