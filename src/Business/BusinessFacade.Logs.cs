using System;
using System.Collections.Generic;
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
            throw new NotImplementedException("#10");
        }

        /// <summary>
        /// Stores the system logs sent by an agent.
        /// </summary>
        public void BatchAddSystemLog(Guid clientID, List<ClientSystemLogInfo> logs)
        {
            throw new NotImplementedException("#10");
        }

        /// <summary>
        /// Stores a security log sent by the (cached) client.
        /// </summary>
        public void AddSecurityLog(ClientSecurityLogInfo log, ClientInfo client)
        {
            throw new NotImplementedException("#10");
        }

        /// <summary>
        /// Stores the security logs sent by the (cached) client.
        /// </summary>
        public void BatchAddSecurityLog(ClientInfo client, List<ClientSecurityLogInfo> logs)
        {
            throw new NotImplementedException("#10");
        }

        /// <summary>
        /// The client's system logs that match the filter.
        /// </summary>
        public List<ClientSystemLogInfo> GetSystemLogByClientID(Guid clientID, ClientSystemLogSearchFilter filter)
        {
            throw new NotImplementedException("#12");
        }

        /// <summary>
        /// One page of the security logs that match the filter and the product filter, sorted by sortBy.
        /// </summary>
        public List<ClientSecurityLogInfo> GetSecurityLogListByCondition(ClientSecurityLogSearchFilter filter, string sortBy, bool descend, int indexPage, int pageRows, string productFilter, bool isAllGroupsRole)
        {
            throw new NotImplementedException("#12");
        }

        /// <summary>
        /// Number of security logs that match the filter and the product filter.
        /// </summary>
        public int GetSecurityLogCountByCondition(ClientSecurityLogSearchFilter filter, string productFilter, bool isAllGroupsRole)
        {
            throw new NotImplementedException("#12");
        }

        /// <summary>
        /// Deletes the client's system logs.
        /// </summary>
        public void DeleteSystemLog(ClientInfo client)
        {
            throw new NotImplementedException("#12");
        }

        /// <summary>
        /// Deletes the client's security logs.
        /// </summary>
        public void DeleteSecurityLog(ClientInfo client)
        {
            throw new NotImplementedException("#12");
        }

        /// <summary>
        /// Deletes the logs of the clients.
        /// </summary>
        public void DeleteClientLog(ClientInfo[] clients)
        {
            throw new NotImplementedException("#12");
        }

        /// <summary>
        /// Deletes the system logs of all clients.
        /// </summary>
        public void DeleteAllClientLog()
        {
            throw new NotImplementedException("#12");
        }

        /// <summary>
        /// Deletes the security logs of all clients.
        /// </summary>
        public void DeleteAllClientSecurityLog()
        {
            throw new NotImplementedException("#12");
        }

        /// <summary>
        /// Deletes the security logs with these IDs.
        /// </summary>
        public void BatchDeleteClientSecurityLog(List<long> logIDs)
        {
            throw new NotImplementedException("#12");
        }

        /// <summary>
        /// The admin log rows that match the filter.
        /// </summary>
        public List<AdminLogInfo> GetAdminLogList(AdminLogSearchFilter filter, string sortBy, int indexPage, int pageRows)
        {
            throw new NotImplementedException("#12");
        }

        /// <summary>
        /// Number of admin log rows that match the filter.
        /// </summary>
        public int GetAdminLogCount(AdminLogSearchFilter filter)
        {
            throw new NotImplementedException("#12");
        }

        /// <summary>
        /// Deletes the admin log.
        /// </summary>
        public void ClearAdminLog()
        {
            throw new NotImplementedException("#12");
        }
    }
}
