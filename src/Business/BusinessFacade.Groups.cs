using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Linq;
using System.Linq;
using Dapper;
using DALRITRO.Server.DataAccess;
using DALRITRO.Server.Model;

namespace DALRITRO.Server.Business
{
    /// <summary>
    /// Client groups.
    /// </summary>
    public partial class BusinessFacade
    {
        /// <summary>
        /// The ID of the group and those of all groups below it.
        /// </summary>
        private const string SubtreeSql = "WITH RECURSIVE t AS (SELECT \"ID\" FROM \"ClientGroupInfo\" WHERE \"ID\" = @groupID " +
            "UNION SELECT g.\"ID\" FROM \"ClientGroupInfo\" g JOIN t ON g.\"PID\" = t.\"ID\") SELECT \"ID\" FROM t";

        /// <summary>
        /// Whether the client group exists.
        /// </summary>
        public bool GroupExists(Guid groupID)
        {
            using (var connection = DataAccessHelper.OpenConnection())
            {
                return connection.ExecuteScalar<bool>(
                    "SELECT EXISTS (SELECT 1 FROM \"ClientGroupInfo\" WHERE \"ID\" = @groupID)", new { groupID });
            }
        }

        /// <summary>
        /// Full path of the group (the names from the root group down, joined with '\'); null when it does not
        /// exist.
        /// </summary>
        public string GetGroupFullPath(Guid groupID)
        {
            using (var connection = DataAccessHelper.OpenConnection())
            {
                return connection.ExecuteScalar<string>(
                    "WITH RECURSIVE a AS (SELECT \"PID\", \"GroupName\"::text AS \"Path\", 0 AS \"Depth\" FROM \"ClientGroupInfo\" WHERE \"ID\" = @groupID " +
                    "UNION ALL SELECT g.\"PID\", g.\"GroupName\" || '\\' || a.\"Path\", a.\"Depth\" + 1 FROM \"ClientGroupInfo\" g " +
                    "JOIN a ON g.\"ID\" = a.\"PID\" WHERE a.\"Depth\" < 100) " +
                    "SELECT \"Path\" FROM a ORDER BY \"Depth\" DESC LIMIT 1", new { groupID });
            }
        }

        /// <summary>
        /// The clients of the group and of all its subgroups.
        /// </summary>
        public List<ClientInfo> GetClientInfosByClientGroup(Guid groupID)
        {
            using (var connection = DataAccessHelper.OpenConnection())
            {
                return connection.Query<ClientInfo>(ClientSelect + "WHERE c.\"GroupID\" IN (" + SubtreeSql + ")",
                    new { groupID }).ToList();
            }
        }

        /// <summary>
        /// IDs of the group and, when isContainsChild is true, of all its subgroups; empty when it does not exist.
        /// </summary>
        public List<Guid> GetChildGroupByGroupID(Guid groupID, bool isContainsChild)
        {
            using (var connection = DataAccessHelper.OpenConnection())
            {
                return connection.Query<Guid>(isContainsChild ? SubtreeSql : "SELECT \"ID\" FROM \"ClientGroupInfo\" WHERE \"ID\" = @groupID",
                    new { groupID }).ToList();
            }
        }

        /// <summary>
        /// The group tree the user sees: the root group with the accessible groups below it. A group whose
        /// parent is not accessible hangs directly under the root.
        /// </summary>
        public ClientGroupInfo GetClientGroupInfo(List<Guid> accessibleGroupIDs)
        {
            List<ClientGroupInfo> groups;
            using (var connection = DataAccessHelper.OpenConnection())
            {
                groups = connection.Query<ClientGroupInfo>(
                    "SELECT \"ID\", \"PID\", \"GroupName\" FROM \"ClientGroupInfo\" ORDER BY \"GroupName\"").ToList();
            }
            ClientGroupInfo root = groups.First(g => g.PID == Guid.Empty);
            var visible = groups.Where(g => g.ID != root.ID && accessibleGroupIDs.Contains(g.ID)).ToDictionary(g => g.ID);
            foreach (ClientGroupInfo group in groups)
            {
                group.ChildGroups = new List<ClientGroupInfo>();
            }
            foreach (ClientGroupInfo group in visible.Values)
            {
                ClientGroupInfo parent;
                (visible.TryGetValue(group.PID, out parent) ? parent : root).ChildGroups.Add(group);
            }
            return root;
        }

        /// <summary>
        /// Stores a new group under clientGroupInfo.PID and returns its ID.
        /// </summary>
        public Guid CreateClientGroup(ClientGroupInfo clientGroupInfo)
        {
            Guid id = Guid.NewGuid();
            using (var connection = DataAccessHelper.OpenConnection())
            {
                connection.Execute("INSERT INTO \"ClientGroupInfo\" (\"ID\", \"PID\", \"GroupName\") VALUES (@id, @PID, @GroupName)",
                    new { id, clientGroupInfo.PID, clientGroupInfo.GroupName });
            }
            return id;
        }

        /// <summary>
        /// Renames the group. The only caller passes null for option; it is not used. Throws
        /// ChangeConflictException when the group is gone.
        /// </summary>
        public void ModifyClientGroupName(ClientGroupInfo clientGroupInfo, string newName, string option)
        {
            using (var connection = DataAccessHelper.OpenConnection())
            {
                if (connection.Execute("UPDATE \"ClientGroupInfo\" SET \"GroupName\" = @newName WHERE \"ID\" = @ID",
                    new { newName, clientGroupInfo.ID }) == 0)
                {
                    throw new ChangeConflictException("The client group no longer exists.");
                }
            }
        }

        /// <summary>
        /// Deletes the group (with its subgroups when isContainsChild is true) and the clients in them, and
        /// returns those clients.
        /// </summary>
        public List<ClientInfo> DeleteClientGroupInfo(ClientGroupInfo clientGroupInfo, bool isContainsChild)
        {
            using (var connection = DataAccessHelper.OpenConnection())
            using (IDbTransaction transaction = connection.BeginTransaction())
            {
                Guid groupID = clientGroupInfo.ID;
                Guid[] groupIDs = connection.Query<Guid>(isContainsChild ? SubtreeSql : "SELECT @groupID", new { groupID }, transaction).ToArray();
                List<ClientInfo> clients = connection.Query<ClientInfo>(ClientSelect + "WHERE c.\"GroupID\" = ANY(@groupIDs)",
                    new { groupIDs }, transaction).ToList();
                connection.Execute("DELETE FROM \"ClientInfo\" WHERE \"GroupID\" = ANY(@groupIDs)", new { groupIDs }, transaction);
                connection.Execute("DELETE FROM \"ClientGroupInfo\" WHERE \"ID\" = ANY(@groupIDs)", new { groupIDs }, transaction);
                transaction.Commit();
                return clients;
            }
        }

        /// <summary>
        /// Moves the clients into the group, or out of every group for a null group.
        /// </summary>
        public void MoveClientsToGroup(List<ClientInfo> clients, ClientGroupInfo clientGroupInfo)
        {
            using (var connection = DataAccessHelper.OpenConnection())
            {
                connection.Execute("UPDATE \"ClientInfo\" SET \"GroupID\" = @groupID WHERE \"x_ID\" = ANY(@clientIDs)",
                    new { groupID = clientGroupInfo == null ? (Guid?)null : clientGroupInfo.ID, clientIDs = clients.Where(c => c != null).Select(c => c.x_ID).ToArray() });
            }
        }

        /// <summary>
        /// Makes parent the parent group of child. Refuses to move a group below itself.
        /// </summary>
        public void MoveGroup(ClientGroupInfo child, ClientGroupInfo parent)
        {
            using (var connection = DataAccessHelper.OpenConnection())
            {
                Guid groupID = child.ID;
                if (connection.Query<Guid>(SubtreeSql, new { groupID }).Contains(parent.ID))
                {
                    throw new InvalidOperationException(string.Format("The group {0} cannot be moved into itself or a group below it.", child.GroupName));
                }
                if (connection.Execute("UPDATE \"ClientGroupInfo\" SET \"PID\" = @PID WHERE \"ID\" = @ID", new { PID = parent.ID, child.ID }) == 0)
                {
                    throw new ChangeConflictException("The client group no longer exists.");
                }
            }
        }
    }
}
