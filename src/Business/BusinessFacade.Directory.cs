using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Runtime.InteropServices;
using Dapper;
using DALRITRO.Server.DataAccess;
using DALRITRO.Server.Model;
using SC.Common;

namespace DALRITRO.Server.Business
{
    /// <summary>
    /// Client groups made from Active Directory OUs.
    /// </summary>
    public partial class BusinessFacade
    {
        private const string ClientSelect = "SELECT c.*, p.\"Name\" AS \"x_PolicyName\" FROM \"ClientInfo\" c " +
            "LEFT JOIN \"PolicyInfo\" p ON p.\"x_ID\" = c.\"x_PolicyID\" ";

        /// <summary>
        /// Makes client groups of the OU tree under parent and returns the clients affected; changedGroups gets
        /// the groups added or deleted, each with its Operation. May throw COMException.
        /// Each OU gets a group (linked by its path; an OU imported before keeps its group) and its computers go
        /// into it: a known client (same objectGUID, or host name and domain) is moved (Operation Edit), any other
        /// computer is added as a client without an agent (Add). With isSync the groups of OUs gone from the
        /// directory are deleted, their clients moved to the parent group. lastSyncReportTime is not used here.
        /// </summary>
        public List<ClientInfo> ImportOUToClientGroup(ADDomain domain, string adminUserName, string adminPassword, OrganizationUnit ou, ClientGroupInfo parent, bool isSync, DateTime lastSyncReportTime, ref List<ClientGroupInfo> changedGroups)
        {
            List<ClientInfo> clients = new List<ClientInfo>();
            using (ADHelper ad = new ADHelper(domain.Name, adminUserName, adminPassword))
            using (IDbConnection connection = DataAccessHelper.OpenConnection())
            using (IDbTransaction transaction = connection.BeginTransaction())
            {
                ImportOU(ad, connection, ad.GetOUSubTree(ou), parent.ID, isSync, clients, changedGroups);
                transaction.Commit();
            }
            return clients;
        }

        /// <summary>
        /// Synchronises the groups made from OUs with the directory, using the domain query account; reports
        /// the changed clients and groups, each with its Operation. The group of an OU gone from the directory
        /// is deleted, its clients moved to the parent group.
        /// </summary>
        public void SyncClientGroup(string userName, string password, DateTime date, ref bool isChanged, ref List<ClientInfo> changedClients, ref List<ClientGroupInfo> changedClientGroups)
        {
            if (string.IsNullOrEmpty(userName))
            {
                Logger.Instance.Info("No domain query account, client groups are not synchronized with the directory.");
                return;
            }
            List<ClientGroupInfo> importedRoots;
            using (IDbConnection connection = DataAccessHelper.OpenConnection())
            {
                importedRoots = connection.Query<ClientGroupInfo>(
                    "SELECT g.\"ID\", g.\"PID\", g.\"OUPath\" AS \"GroupName\" FROM \"ClientGroupInfo\" g WHERE g.\"OUPath\" IS NOT NULL " +
                    "AND NOT EXISTS (SELECT 1 FROM \"ClientGroupInfo\" p WHERE p.\"ID\" = g.\"PID\" AND p.\"OUPath\" IS NOT NULL)").ToList();
            }
            foreach (ClientGroupInfo root in importedRoots)
            {
                // GroupName holds the OU path here.
                OrganizationUnit ou = new OrganizationUnit { FullPath = root.GroupName };
                try
                {
                    changedClients.AddRange(ImportOUToClientGroup(new ADDomain { Name = ADHelper.GetDomainNameFormOUPath(ou.FullPath) },
                        userName, password, ou, new ClientGroupInfo { ID = root.PID }, true, date, ref changedClientGroups));
                }
                catch (COMException ex)
                {
                    Logger.Instance.Error(ex, "Error synchronizing the client group of OU {0}: {1}", ou.FullPath, ex);
                    if (ex.ErrorCode != ADHelper.NoSuchObject)
                    {
                        continue;
                    }
                    using (IDbConnection connection = DataAccessHelper.OpenConnection())
                    using (IDbTransaction transaction = connection.BeginTransaction())
                    {
                        DeleteOUGroup(connection, root.ID, root.PID, changedClients, changedClientGroups);
                        transaction.Commit();
                    }
                }
            }
            isChanged = changedClients.Count > 0 || changedClientGroups.Count > 0;
        }

        private static void ImportOU(ADHelper ad, IDbConnection connection, OrganizationUnit node, Guid parentID, bool isSync, List<ClientInfo> clients, List<ClientGroupInfo> groups)
        {
            Guid groupID = connection.QueryFirstOrDefault<Guid?>(
                "SELECT \"ID\" FROM \"ClientGroupInfo\" WHERE \"PID\" = @parentID AND lower(\"OUPath\") = lower(@path)",
                new { parentID, path = node.FullPath }) ?? Guid.Empty;
            if (groupID == Guid.Empty)
            {
                ClientGroupInfo group = new ClientGroupInfo { ID = Guid.NewGuid(), PID = parentID, GroupName = node.Name, Operation = OperationEnum.Add };
                connection.Execute("INSERT INTO \"ClientGroupInfo\" (\"ID\", \"PID\", \"GroupName\", \"OUPath\") VALUES (@ID, @PID, @GroupName, @OUPath)",
                    new { group.ID, group.PID, group.GroupName, OUPath = node.FullPath });
                groups.Add(group);
                groupID = group.ID;
            }

            foreach (ClientInfo computer in ad.GetComputersByOU(node))
            {
                ClientInfo client = connection.QueryFirstOrDefault<ClientInfo>(ClientSelect +
                    "WHERE c.\"DomainHostUUID\" = @DomainHostUUID OR (lower(c.\"HostName\") = lower(@HostName) AND lower(c.\"Domain\") = lower(@Domain)) LIMIT 1",
                    new { computer.DomainHostUUID, computer.HostName, computer.Domain });
                if (client == null)
                {
                    client = computer;
                    client.x_ID = Guid.NewGuid();
                    client.GroupID = groupID;
                    client.Operation = OperationEnum.Add;
                    connection.Execute(
                        "INSERT INTO \"ClientInfo\" (\"x_ID\", \"HostName\", \"Domain\", \"IsDomainOrWorkgroup\", \"DomainHostUUID\", \"GroupID\", \"x_PolicyID\") " +
                        "SELECT @x_ID, @HostName, @Domain, true, @DomainHostUUID, @GroupID, (SELECT \"x_ID\" FROM \"PolicyInfo\" WHERE \"IsDefault\" LIMIT 1)",
                        new { client.x_ID, client.HostName, client.Domain, client.DomainHostUUID, client.GroupID });
                    client = connection.QuerySingle<ClientInfo>(ClientSelect + "WHERE c.\"x_ID\" = @x_ID", new { client.x_ID });
                    client.Operation = OperationEnum.Add;
                    clients.Add(client);
                }
                else if (client.GroupID != groupID || client.DomainHostUUID != computer.DomainHostUUID)
                {
                    client.GroupID = groupID;
                    client.DomainHostUUID = computer.DomainHostUUID;
                    client.Operation = OperationEnum.Edit;
                    connection.Execute("UPDATE \"ClientInfo\" SET \"GroupID\" = @GroupID, \"DomainHostUUID\" = @DomainHostUUID WHERE \"x_ID\" = @x_ID",
                        new { client.GroupID, client.DomainHostUUID, client.x_ID });
                    clients.Add(client);
                }
            }

            foreach (OrganizationUnit child in node.Children)
            {
                ImportOU(ad, connection, child, groupID, isSync, clients, groups);
            }

            if (isSync)
            {
                foreach (Guid goneID in connection.Query<Guid>(
                    "SELECT \"ID\" FROM \"ClientGroupInfo\" WHERE \"PID\" = @groupID AND \"OUPath\" IS NOT NULL AND NOT (lower(\"OUPath\") = ANY(@paths))",
                    new { groupID, paths = node.Children.Select(c => c.FullPath.ToLowerInvariant()).ToArray() }).ToList())
                {
                    DeleteOUGroup(connection, goneID, groupID, clients, groups);
                }
            }
        }

        /// <summary>
        /// Deletes a group and the groups below it, moving their clients to the target group.
        /// </summary>
        private static void DeleteOUGroup(IDbConnection connection, Guid groupID, Guid targetID, List<ClientInfo> clients, List<ClientGroupInfo> groups)
        {
            foreach (Guid childID in connection.Query<Guid>("SELECT \"ID\" FROM \"ClientGroupInfo\" WHERE \"PID\" = @groupID", new { groupID }).ToList())
            {
                DeleteOUGroup(connection, childID, targetID, clients, groups);
            }
            foreach (ClientInfo client in connection.Query<ClientInfo>(ClientSelect + "WHERE c.\"GroupID\" = @groupID", new { groupID }))
            {
                client.GroupID = targetID;
                client.Operation = OperationEnum.Edit;
                clients.Add(client);
            }
            connection.Execute("UPDATE \"ClientInfo\" SET \"GroupID\" = @targetID WHERE \"GroupID\" = @groupID", new { targetID, groupID });
            ClientGroupInfo group = connection.QuerySingle<ClientGroupInfo>(
                "DELETE FROM \"ClientGroupInfo\" WHERE \"ID\" = @groupID RETURNING \"ID\", \"PID\", \"GroupName\"", new { groupID });
            group.Operation = OperationEnum.Delete;
            groups.Add(group);
        }
    }
}
