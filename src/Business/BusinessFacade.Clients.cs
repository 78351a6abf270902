using System;
using System.Collections.Generic;
using System.Linq;
using Dapper;
using DALRITRO.Server.DataAccess;
using DALRITRO.Server.Model;

namespace DALRITRO.Server.Business
{
    /// <summary>
    /// The client inventory.
    /// </summary>
    public partial class BusinessFacade
    {
        /// <summary>
        /// The columns GetClientList may sort by.
        /// </summary>
        private static readonly string[] ClientSortColumns =
        {
            "HostName", "Domain", "IPAddress", "MacAddress", "OS", "ClientVersion", "ManagedClientVersion", "GroupID",
            "x_PolicyName", "x_PolicyVersion", "x_LastScanTime"
        };

        /// <summary>
        /// The stored client, or null.
        /// </summary>
        public ClientInfo GetClientByID(Guid clientID)
        {
            using (var connection = DataAccessHelper.OpenConnection())
            {
                return connection.QueryFirstOrDefault<ClientInfo>(ClientSelect + "WHERE c.\"x_ID\" = @clientID", new { clientID });
            }
        }

        /// <summary>
        /// One page of the clients that match the filter, sorted by sortBy (a ClientInfo property; others sort
        /// by host name). indexPage counts from 0; pageRows 0 or less gives all rows.
        /// </summary>
        public List<ClientInfo> GetClientList(ClientSearchFilter filter, string sortBy, bool descend, int indexPage, int pageRows, bool isAllGroupsRole)
        {
            string column = ClientSortColumns.FirstOrDefault(c => string.Equals(c, sortBy, StringComparison.OrdinalIgnoreCase)) ?? "HostName";
            string sql = "SELECT * FROM (" + ClientSelect + ") c" + ClientFilterSql(filter, isAllGroupsRole) +
                " ORDER BY \"" + column + "\"" + (descend ? " DESC" : "") + ", \"x_ID\"";
            var parameters = new DynamicParameters(ClientFilterParameters(filter));
            if (pageRows > 0)
            {
                sql += " LIMIT @pageRows OFFSET @offset";
                parameters.Add("pageRows", pageRows);
                parameters.Add("offset", (long)Math.Max(indexPage, 0) * pageRows);
            }
            using (var connection = DataAccessHelper.OpenConnection())
            {
                return connection.Query<ClientInfo>(sql, parameters).ToList();
            }
        }

        /// <summary>
        /// Counts of the clients that match the filter: all, and those online (as the client cache judges).
        /// </summary>
        public ClientStatusStatisticInfo GetClientCount(ClientSearchFilter filter, bool isAllGroupsRole)
        {
            List<Guid> clientIDs;
            using (var connection = DataAccessHelper.OpenConnection())
            {
                clientIDs = connection.Query<Guid>("SELECT \"x_ID\" FROM (" + ClientSelect + ") c" +
                    ClientFilterSql(filter, isAllGroupsRole), ClientFilterParameters(filter)).ToList();
            }
            ClientInfo client;
            return new ClientStatusStatisticInfo
            {
                TotalCount = clientIDs.Count,
                OnlineCount = clientIDs.Count(id => ClientCache.Current.GetClientByID(id, out client) && client.IsOnline)
            };
        }

        /// <summary>
        /// Deletes the clients. The only caller passes true for option; it is not used.
        /// </summary>
        public void BatchDeleteClients(ClientInfo[] clients, bool option)
        {
            using (var connection = DataAccessHelper.OpenConnection())
            {
                connection.Execute("DELETE FROM \"ClientInfo\" WHERE \"x_ID\" = ANY(@clientIDs)",
                    new { clientIDs = clients.Where(c => c != null).Select(c => c.x_ID).ToArray() });
            }
        }

        /// <summary>
        /// The WHERE clause of the filter. Without the all-groups role only clients of the filter's groups match,
        /// none when it names no group.
        /// </summary>
        private static string ClientFilterSql(ClientSearchFilter filter, bool isAllGroupsRole)
        {
            filter = filter ?? new ClientSearchFilter();
            var conditions = new List<string>();
            if (!string.IsNullOrEmpty(filter.HostName))
            {
                conditions.Add("strpos(lower(c.\"HostName\"), lower(@HostName)) > 0");
            }
            if (!string.IsNullOrEmpty(filter.IPAddress))
            {
                conditions.Add("strpos(c.\"IPAddress\", @IPAddress) > 0");
            }
            if (filter.PolicyID.HasValue)
            {
                conditions.Add("c.\"x_PolicyID\" = @PolicyID");
            }
            if (filter.GroupIDs != null && filter.GroupIDs.Count > 0)
            {
                conditions.Add("c.\"GroupID\" = ANY(@GroupIDs)");
            }
            else if (!isAllGroupsRole)
            {
                conditions.Add("false");
            }
            return conditions.Count == 0 ? "" : " WHERE " + string.Join(" AND ", conditions);
        }

        /// <summary>
        /// The parameters ClientFilterSql names.
        /// </summary>
        private static object ClientFilterParameters(ClientSearchFilter filter)
        {
            filter = filter ?? new ClientSearchFilter();
            return new
            {
                filter.HostName,
                filter.IPAddress,
                filter.PolicyID,
                GroupIDs = filter.GroupIDs == null ? new Guid[0] : filter.GroupIDs.ToArray()
            };
        }
    }
}
