using System;
using System.Collections.Generic;
using DALRITRO.Server.Model;

namespace DALRITRO.Server.Business
{
    /// <summary>
    /// In-memory cache of the client group tree and of the groups each admin may access.
    /// </summary>
    public class UserCache
    {
        private static readonly UserCache _current = new UserCache();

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
            get { throw new NotImplementedException("#8"); }
        }

        /// <summary>
        /// Whether the user may access the group.
        /// </summary>
        public bool CanAccessGroup(Guid userID, Guid groupID)
        {
            throw new NotImplementedException("#8");
        }

        /// <summary>
        /// Whether the user's role covers all client groups.
        /// </summary>
        public bool isAllGroupsRole(Guid userID)
        {
            throw new NotImplementedException("#8");
        }

        /// <summary>
        /// IDs of the client groups the user may access, directly or through its AD groups.
        /// </summary>
        public List<Guid> GetBufferredClientGroupID(Guid userID, List<Guid> userGroupIDs)
        {
            throw new NotImplementedException("#8");
        }

        /// <summary>
        /// Caches the groups of the admin who logged on.
        /// </summary>
        public void SetUserGroups(AdminInfo adminInfo)
        {
            throw new NotImplementedException("#9");
        }

        /// <summary>
        /// Replaces the cached access groups of the admin.
        /// </summary>
        public void UpdateUserGroups(AdminInfo adminInfo, List<Guid> accessGroupIDs)
        {
            throw new NotImplementedException("#9");
        }

        /// <summary>
        /// Drops the user from the cache.
        /// </summary>
        public void DeleteUser(Guid userID)
        {
            throw new NotImplementedException("#9");
        }

        /// <summary>
        /// Adds a group under its parent.
        /// </summary>
        public void AddGroup(Guid groupID, Guid parentID)
        {
            throw new NotImplementedException("#11");
        }

        /// <summary>
        /// Removes a group.
        /// </summary>
        public void DeleteGroup(Guid groupID)
        {
            throw new NotImplementedException("#11");
        }

        /// <summary>
        /// Removes the groups.
        /// </summary>
        public void DeleteGroups(List<Guid> groupIDs)
        {
            throw new NotImplementedException("#11");
        }

        /// <summary>
        /// Makes parent the parent group of child.
        /// </summary>
        public void MoveGroup(ClientGroupInfo child, ClientGroupInfo parent)
        {
            throw new NotImplementedException("#11");
        }

        /// <summary>
        /// Drops what is cached about users after the directory sync changed groups.
        /// </summary>
        public void ClearUserCache()
        {
            throw new NotImplementedException("#18");
        }
    }
}
