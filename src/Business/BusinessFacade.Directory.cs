using System;
using System.Collections.Generic;
using DALRITRO.Server.Model;

namespace DALRITRO.Server.Business
{
    /// <summary>
    /// Client groups made from Active Directory OUs.
    /// </summary>
    public partial class BusinessFacade
    {
        /// <summary>
        /// Makes client groups of the OU tree under parent and returns the clients affected; changedGroups gets
        /// the groups added or deleted, each with its Operation. May throw COMException.
        /// </summary>
        public List<ClientInfo> ImportOUToClientGroup(ADDomain domain, string adminUserName, string adminPassword, OrganizationUnit ou, ClientGroupInfo parent, bool option, DateTime lastSyncReportTime, ref List<ClientGroupInfo> changedGroups)
        {
            throw new NotImplementedException("#18");
        }

        /// <summary>
        /// Synchronises the groups made from OUs with the directory, using the domain query account; reports
        /// the changed clients and groups, each with its Operation.
        /// </summary>
        public void SyncClientGroup(string userName, string password, DateTime date, ref bool isChanged, ref List<ClientInfo> changedClients, ref List<ClientGroupInfo> changedClientGroups)
        {
            throw new NotImplementedException("#18");
        }
    }
}
