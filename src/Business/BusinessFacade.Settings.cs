using System;
using Dapper;
using DALRITRO.Server.DataAccess;

namespace DALRITRO.Server.Business
{
    /// <summary>
    /// Server settings kept in the database.
    /// </summary>
    public partial class BusinessFacade
    {
        private const string CheckOUIntervalSetting = "CheckOUInterval";
        private const int DefaultCheckOUInterval = 60;

        /// <summary>
        /// The directory sync interval in minutes (60 until one is stored).
        /// </summary>
        public int GetCheckOUInterval()
        {
            using (var connection = DataAccessHelper.OpenConnection())
            {
                string value = connection.QueryFirstOrDefault<string>(
                    "SELECT \"Value\" FROM \"SystemSetting\" WHERE \"Name\" = @name", new { name = CheckOUIntervalSetting });
                return value == null ? DefaultCheckOUInterval : int.Parse(value);
            }
        }

        /// <summary>
        /// Stores the directory sync interval in minutes.
        /// </summary>
        public void SetCheckOUInterval(int interval)
        {
            using (var connection = DataAccessHelper.OpenConnection())
            {
                SetSystemSetting(connection, CheckOUIntervalSetting, interval.ToString());
            }
        }

        /// <summary>
        /// Writes a name/value pair of the SystemSetting table (adds or replaces it).
        /// </summary>
        private static void SetSystemSetting(System.Data.IDbConnection connection, string name, string value)
        {
            connection.Execute(
                "INSERT INTO \"SystemSetting\" (\"Name\", \"Value\") VALUES (@name, @value) " +
                "ON CONFLICT (\"Name\") DO UPDATE SET \"Value\" = EXCLUDED.\"Value\"", new { name, value });
        }
    }
}
