using System;
using System.Collections.Generic;
using System.Linq;
using Dapper;
using DALRITRO.Server.DataAccess;
using DALRITRO.Server.Model;

namespace DALRITRO.Server.Business
{
    /// <summary>
    /// In-memory cache of the client group tree and of the groups each admin may access. An admin (or AD group
    /// admin) whose GroupRole is All, and the built-in Admin, may access every group; any other admin the groups
    /// it manages (AdminClientGroup) and their child groups, none when it manages none. A user's AD groups add
    /// the groups those AD group admins may access.
    /// </summary>
    public class UserCache
    {
        private static readonly UserCache _current = new UserCache();

        private readonly object _syncRoot = new object();
        // Group ID -> parent group ID.
        private Dictionary<Guid, Guid> _groups;
        // Admin ID -> the groups it manages, or null when it may access every group.
        private Dictionary<Guid, List<Guid>> _adminGroups;
        // User ID -> the AD groups of the user (SetUserGroups fills it at logon).
        private readonly Dictionary<Guid, List<Guid>> _userADGroups = new Dictionary<Guid, List<Guid>>();

        /// <summary>
        /// The one cache of the service.
        /// </summary>
        public static UserCache Current
        {
            get { return _current; }
        }

        /// <summary>
        /// IDs of all client groups.
        /// </summary>
        public List<Guid> AllGroupIDList
        {
            get
            {
                lock (_syncRoot)
                {
                    EnsureLoaded();
                    return _groups.Keys.ToList();
                }
            }
        }

        /// <summary>
        /// Reloads the group tree and the admins' groups from the database.
        /// </summary>
        public void Reload()
        {
            Dictionary<Guid, Guid> groups;
            var adminGroups = new Dictionary<Guid, List<Guid>>();
            using (var connection = DataAccessHelper.OpenConnection())
            {
                groups = connection.Query<ClientGroupInfo>("SELECT \"ID\", \"PID\" FROM \"ClientGroupInfo\"")
                    .ToDictionary(g => g.ID, g => g.PID);
                foreach (AdminInfo admin in connection.Query<AdminInfo>(
                    "SELECT \"x_ID\", \"UserName\", \"GroupRole\" FROM \"AdminInfo\""))
                {
                    bool isAll = admin.GroupRole == GroupRoleEnum.All
                        || string.Equals(admin.UserName, "Admin", StringComparison.OrdinalIgnoreCase);
                    adminGroups[admin.x_ID] = isAll ? null : new List<Guid>();
                }
                foreach (var row in connection.Query<(Guid AdminID, Guid GroupID)>(
                    "SELECT \"AdminID\", \"GroupID\" FROM \"AdminClientGroup\""))
                {
                    List<Guid> managed;
                    if (adminGroups.TryGetValue(row.AdminID, out managed) && managed != null)
                    {
                        managed.Add(row.GroupID);
                    }
                }
            }
            lock (_syncRoot)
            {
                _groups = groups;
                _adminGroups = adminGroups;
            }
        }

        /// <summary>
        /// Loads the cache on first use. Callers lock _syncRoot.
        /// </summary>
        private void EnsureLoaded()
        {
            if (_groups == null)
            {
                Reload();
            }
        }

        /// <summary>
        /// The admin entries that give the user access: its own and those of its AD groups.
        /// </summary>
        private IEnumerable<Guid> GetAccessEntries(Guid userID, List<Guid> userGroupIDs)
        {
            yield return userID;
            if (userGroupIDs != null)
            {
                foreach (Guid groupID in userGroupIDs)
                {
                    yield return groupID;
                }
            }
        }

        /// <summary>
        /// Whether the user may access the group.
        /// </summary>
        public bool CanAccessGroup(Guid userID, Guid groupID)
        {
            List<Guid> userGroupIDs;
            lock (_syncRoot)
            {
                _userADGroups.TryGetValue(userID, out userGroupIDs);
            }
            return GetBufferredClientGroupID(userID, userGroupIDs).Contains(groupID);
        }

        /// <summary>
        /// Whether the user's role covers all client groups.
        /// </summary>
        public bool isAllGroupsRole(Guid userID)
        {
            lock (_syncRoot)
            {
                EnsureLoaded();
                List<Guid> userGroupIDs;
                _userADGroups.TryGetValue(userID, out userGroupIDs);
                List<Guid> managed;
                return GetAccessEntries(userID, userGroupIDs)
                    .Any(id => _adminGroups.TryGetValue(id, out managed) && managed == null);
            }
        }

        /// <summary>
        /// IDs of the client groups the user may access, directly or through its AD groups.
        /// </summary>
        public List<Guid> GetBufferredClientGroupID(Guid userID, List<Guid> userGroupIDs)
        {
            lock (_syncRoot)
            {
                EnsureLoaded();
                var result = new HashSet<Guid>();
                foreach (Guid id in GetAccessEntries(userID, userGroupIDs))
                {
                    List<Guid> managed;
                    if (!_adminGroups.TryGetValue(id, out managed))
                    {
                        continue;
                    }
                    if (managed == null)
                    {
                        return _groups.Keys.ToList();
                    }
                    result.UnionWith(managed.Where(g => _groups.ContainsKey(g)));
                }

                // Add the child groups of the managed ones.
                bool added = true;
                while (added)
                {
                    added = false;
                    foreach (KeyValuePair<Guid, Guid> group in _groups)
                    {
                        if (result.Contains(group.Value) && result.Add(group.Key))
                        {
                            added = true;
                        }
                    }
                }
                return result.ToList();
            }
        }

        /// <summary>
        /// Caches the groups of the admin who logged on.
        /// </summary>
        public void SetUserGroups(AdminInfo adminInfo)
        {
            lock (_syncRoot)
            {
                _userADGroups[adminInfo.x_ID] = adminInfo.Groups ?? new List<Guid>();
            }
        }

        /// <summary>
        /// Replaces the cached access groups of the admin.
        /// </summary>
        public void UpdateUserGroups(AdminInfo adminInfo, List<Guid> accessGroupIDs)
        {
            bool isAll = adminInfo.GroupRole == GroupRoleEnum.All
                || string.Equals(adminInfo.UserName, "Admin", StringComparison.OrdinalIgnoreCase);
            lock (_syncRoot)
            {
                EnsureLoaded();
                _adminGroups[adminInfo.x_ID] = isAll ? null : new List<Guid>(accessGroupIDs ?? new List<Guid>());
            }
        }

        /// <summary>
        /// Drops the user from the cache.
        /// </summary>
        public void DeleteUser(Guid userID)
        {
            lock (_syncRoot)
            {
                if (_adminGroups != null)
                {
                    _adminGroups.Remove(userID);
                }
                _userADGroups.Remove(userID);
            }
        }

        /// <summary>
        /// Adds a group under its parent.
        /// </summary>
        public void AddGroup(Guid groupID, Guid parentID)
        {
            lock (_syncRoot)
            {
                EnsureLoaded();
                _groups[groupID] = parentID;
            }
        }

        /// <summary>
        /// Removes a group and the groups below it.
        /// </summary>
        public void DeleteGroup(Guid groupID)
        {
            lock (_syncRoot)
            {
                EnsureLoaded();
                foreach (Guid childID in _groups.Where(g => g.Value == groupID).Select(g => g.Key).ToList())
                {
                    DeleteGroup(childID);
                }
                _groups.Remove(groupID);
            }
        }

        /// <summary>
        /// Removes the groups.
        /// </summary>
        public void DeleteGroups(List<Guid> groupIDs)
        {
            foreach (Guid groupID in groupIDs)
            {
                DeleteGroup(groupID);
            }
        }

        /// <summary>
        /// Makes parent the parent group of child.
        /// </summary>
        public void MoveGroup(ClientGroupInfo child, ClientGroupInfo parent)
        {
            lock (_syncRoot)
            {
                EnsureLoaded();
                _groups[child.ID] = parent.ID;
            }
        }

        /// <summary>
        /// Drops what is cached about users after the directory sync changed groups.
        /// </summary>
        public void ClearUserCache()
        {
            lock (_syncRoot)
            {
                // The group tree and the admins' groups are read again on next use.
                _groups = null;
                _adminGroups = null;
            }
        }
    }
}
