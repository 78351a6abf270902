using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Text;
using Dapper;
using DALRITRO.Server.DataAccess;
using DALRITRO.Server.Model;

namespace DALRITRO.Server.Business
{
    /// <summary>
    /// Client system and security logs, and the admin log.
    /// </summary>
    public partial class BusinessFacade
    {
        /// <summary>
        /// Stores a system log sent by an agent.
        /// </summary>
        public void AddSystemLog(ClientSystemLogInfo log)
        {
            InsertSystemLogs(new List<ClientSystemLogInfo> { log });
        }

        /// <summary>
        /// Stores the system logs sent by an agent.
        /// </summary>
        public void BatchAddSystemLog(Guid clientID, List<ClientSystemLogInfo> logs)
        {
            foreach (ClientSystemLogInfo log in logs)
            {
                log.ClientID = clientID;
            }
            InsertSystemLogs(logs);
        }

        /// <summary>
        /// Stores a security log sent by the (cached) client.
        /// </summary>
        public void AddSecurityLog(ClientSecurityLogInfo log, ClientInfo client)
        {
            InsertSecurityLogs(client, new List<ClientSecurityLogInfo> { log });
        }

        /// <summary>
        /// Stores the security logs sent by the (cached) client.
        /// </summary>
        public void BatchAddSecurityLog(ClientInfo client, List<ClientSecurityLogInfo> logs)
        {
            InsertSecurityLogs(client, logs);
        }

        /// <summary>
        /// The client's system logs that match the filter.
        /// </summary>
        public List<ClientSystemLogInfo> GetSystemLogByClientID(Guid clientID, ClientSystemLogSearchFilter filter)
        {
            var parameters = new DynamicParameters(new { clientID });
            var sql = new StringBuilder("SELECT * FROM \"ClientSystemLogInfo\" WHERE \"ClientID\" = @clientID");
            if (filter != null)
            {
                AddTimeConditions(sql, parameters, "\"Time\"", filter.StartTime, filter.EndTime);
                if (!string.IsNullOrEmpty(filter.LogType))
                {
                    sql.Append(" AND \"LogType\" = @logType");
                    parameters.Add("logType", filter.LogType);
                }
            }
            sql.Append(" ORDER BY \"Time\" DESC, \"x_ID\" DESC");
            using (var connection = DataAccessHelper.OpenConnection())
            {
                return connection.Query<ClientSystemLogInfo>(sql.ToString(), parameters).ToList();
            }
        }

        /// <summary>
        /// One page of the security logs that match the filter and the product filter, sorted by sortBy.
        /// </summary>
        public List<ClientSecurityLogInfo> GetSecurityLogListByCondition(ClientSecurityLogSearchFilter filter, string sortBy, bool descend, int indexPage, int pageRows, string productFilter, bool isAllGroupsRole)
        {
            var parameters = new DynamicParameters();
            string sortColumn = "Time";
            if (!string.IsNullOrEmpty(sortBy))
            {
                // Only a property of ClientSecurityLogInfo names a column to sort by.
                PropertyInfo property = typeof(ClientSecurityLogInfo).GetProperty(sortBy.Trim(),
                    BindingFlags.Public | BindingFlags.Instance | BindingFlags.IgnoreCase);
                if (property != null)
                {
                    sortColumn = property.Name;
                }
            }
            string direction = descend ? " DESC" : " ASC";
            string sql = "SELECT l.* FROM \"ClientSecurityLogInfo\" l" +
                SecurityLogCondition(filter, productFilter, isAllGroupsRole, parameters) +
                " ORDER BY l.\"" + sortColumn + "\"" + direction + ", l.\"x_ID\"" + direction;
            if (pageRows > 0)
            {
                // indexPage counts from 1; less than 1 is the first page.
                sql += " LIMIT @pageRows OFFSET @offset";
                parameters.Add("pageRows", pageRows);
                parameters.Add("offset", (long)(Math.Max(indexPage, 1) - 1) * pageRows);
            }
            using (var connection = DataAccessHelper.OpenConnection())
            {
                return connection.Query<ClientSecurityLogInfo>(sql, parameters).ToList();
            }
        }

        /// <summary>
        /// Number of security logs that match the filter and the product filter.
        /// </summary>
        public int GetSecurityLogCountByCondition(ClientSecurityLogSearchFilter filter, string productFilter, bool isAllGroupsRole)
        {
            var parameters = new DynamicParameters();
            string sql = "SELECT count(*) FROM \"ClientSecurityLogInfo\" l" +
                SecurityLogCondition(filter, productFilter, isAllGroupsRole, parameters);
            using (var connection = DataAccessHelper.OpenConnection())
            {
                return (int)connection.ExecuteScalar<long>(sql, parameters);
            }
        }

        /// <summary>
        /// Deletes the client's system logs.
        /// </summary>
        public void DeleteSystemLog(ClientInfo client)
        {
            using (var connection = DataAccessHelper.OpenConnection())
            {
                connection.Execute("DELETE FROM \"ClientSystemLogInfo\" WHERE \"ClientID\" = @x_ID", new { client.x_ID });
            }
        }

        /// <summary>
        /// Deletes the client's security logs.
        /// </summary>
        public void DeleteSecurityLog(ClientInfo client)
        {
            using (var connection = DataAccessHelper.OpenConnection())
            {
                connection.Execute("DELETE FROM \"ClientSecurityLogInfo\" WHERE \"ClientID\" = @x_ID", new { client.x_ID });
            }
        }

        /// <summary>
        /// Deletes the logs of the clients.
        /// </summary>
        public void DeleteClientLog(ClientInfo[] clients)
        {
            using (var connection = DataAccessHelper.OpenConnection())
            {
                connection.Execute("DELETE FROM \"ClientSystemLogInfo\" WHERE \"ClientID\" = ANY(@clientIDs)",
                    new { clientIDs = clients.Select(c => c.x_ID).ToArray() });
            }
        }

        /// <summary>
        /// Deletes the system logs of all clients.
        /// </summary>
        public void DeleteAllClientLog()
        {
            using (var connection = DataAccessHelper.OpenConnection())
            {
                connection.Execute("DELETE FROM \"ClientSystemLogInfo\"");
            }
        }

        /// <summary>
        /// Deletes the security logs of all clients.
        /// </summary>
        public void DeleteAllClientSecurityLog()
        {
            using (var connection = DataAccessHelper.OpenConnection())
            {
                connection.Execute("DELETE FROM \"ClientSecurityLogInfo\"");
            }
        }

        /// <summary>
        /// Deletes the security logs with these IDs.
        /// </summary>
        public void BatchDeleteClientSecurityLog(List<long> logIDs)
        {
            using (var connection = DataAccessHelper.OpenConnection())
            {
                connection.Execute("DELETE FROM \"ClientSecurityLogInfo\" WHERE \"x_ID\" = ANY(@logIDs)", new { logIDs = logIDs.ToArray() });
            }
        }

        /// <summary>
        /// The admin log rows that match the filter.
        /// </summary>
        public List<AdminLogInfo> GetAdminLogList(AdminLogSearchFilter filter, string sortBy, int indexPage, int pageRows)
        {
            var parameters = new DynamicParameters();
            string sortColumn = "LogTime";
            if (!string.IsNullOrEmpty(sortBy))
            {
                PropertyInfo property = typeof(AdminLogInfo).GetProperty(sortBy.Trim(),
                    BindingFlags.Public | BindingFlags.Instance | BindingFlags.IgnoreCase);
                if (property != null)
                {
                    sortColumn = property.Name;
                }
            }
            string sql = "SELECT * FROM \"AdminLogInfo\"" + AdminLogCondition(filter, parameters) +
                " ORDER BY \"" + sortColumn + "\" DESC, \"x_ID\" DESC";
            if (pageRows > 0)
            {
                sql += " LIMIT @pageRows OFFSET @offset";
                parameters.Add("pageRows", pageRows);
                parameters.Add("offset", (long)(Math.Max(indexPage, 1) - 1) * pageRows);
            }
            using (var connection = DataAccessHelper.OpenConnection())
            {
                return connection.Query<AdminLogInfo>(sql, parameters).ToList();
            }
        }

        /// <summary>
        /// Number of admin log rows that match the filter.
        /// </summary>
        public int GetAdminLogCount(AdminLogSearchFilter filter)
        {
            var parameters = new DynamicParameters();
            using (var connection = DataAccessHelper.OpenConnection())
            {
                return (int)connection.ExecuteScalar<long>(
                    "SELECT count(*) FROM \"AdminLogInfo\"" + AdminLogCondition(filter, parameters), parameters);
            }
        }

        /// <summary>
        /// Deletes the admin log.
        /// </summary>
        public void ClearAdminLog()
        {
            using (var connection = DataAccessHelper.OpenConnection())
            {
                connection.Execute("DELETE FROM \"AdminLogInfo\"");
            }
        }

        /// <summary>
        /// The WHERE clause of the security log queries (table alias l). productFilter names the product whose
        /// logs are left out: "Anti-Malware" leaves all but the MBAE logs out, "Anti-Exploit" the MBAE logs.
        /// Without filter.GroupIDs, only an admin of all groups sees any log.
        /// </summary>
        private static string SecurityLogCondition(ClientSecurityLogSearchFilter filter, string productFilter, bool isAllGroupsRole, DynamicParameters parameters)
        {
            var sql = new StringBuilder(" WHERE true");
            filter = filter ?? new ClientSecurityLogSearchFilter();
            AddTimeConditions(sql, parameters, "l.\"Time\"", filter.StartTime, filter.EndTime);
            if (filter.ClientID.HasValue)
            {
                sql.Append(" AND l.\"ClientID\" = @clientID");
                parameters.Add("clientID", filter.ClientID.Value);
            }
            if (!string.IsNullOrEmpty(filter.HostName))
            {
                sql.Append(" AND strpos(lower(l.\"HostName\"), lower(@hostName)) > 0");
                parameters.Add("hostName", filter.HostName);
            }
            if (!string.IsNullOrEmpty(filter.ThreatName))
            {
                sql.Append(" AND strpos(lower(l.\"ThreatName\"), lower(@threatName)) > 0");
                parameters.Add("threatName", filter.ThreatName);
            }
            if (!string.IsNullOrEmpty(filter.Source))
            {
                sql.Append(" AND lower(l.\"Source\") = lower(@source)");
                parameters.Add("source", filter.Source);
            }
            if (productFilter == "Anti-Malware")
            {
                sql.Append(" AND " + IsExploitCondition);
            }
            else if (productFilter == "Anti-Exploit")
            {
                sql.Append(" AND NOT " + IsExploitCondition);
            }
            if (filter.GroupIDs != null && filter.GroupIDs.Count > 0)
            {
                sql.Append(" AND l.\"ClientID\" IN (SELECT \"x_ID\" FROM \"ClientInfo\" WHERE \"GroupID\" = ANY(@groupIDs))");
                parameters.Add("groupIDs", filter.GroupIDs.ToArray());
            }
            else if (!isAllGroupsRole)
            {
                sql.Append(" AND false");
            }
            return sql.ToString();
        }

        /// <summary>
        /// The WHERE clause of the admin log queries.
        /// </summary>
        private static string AdminLogCondition(AdminLogSearchFilter filter, DynamicParameters parameters)
        {
            var sql = new StringBuilder(" WHERE true");
            if (filter != null)
            {
                AddTimeConditions(sql, parameters, "\"LogTime\"", filter.StartTime, filter.EndTime);
                if (filter.Category.HasValue)
                {
                    sql.Append(" AND \"Category\" = @category");
                    parameters.Add("category", (int)filter.Category.Value);
                }
                if (!string.IsNullOrEmpty(filter.UserName))
                {
                    sql.Append(" AND strpos(lower(\"UserName\"), lower(@userName)) > 0");
                    parameters.Add("userName", filter.UserName);
                }
            }
            return sql.ToString();
        }

        /// <summary>
        /// Adds "column &gt;= start" and "column &lt;= end" for the limits given.
        /// </summary>
        private static void AddTimeConditions(StringBuilder sql, DynamicParameters parameters, string column, DateTime? start, DateTime? end)
        {
            if (start.HasValue)
            {
                sql.Append(" AND " + column + " >= @startTime");
                parameters.Add("startTime", start.Value);
            }
            if (end.HasValue)
            {
                sql.Append(" AND " + column + " <= @endTime");
                parameters.Add("endTime", end.Value);
            }
        }
    }
}
