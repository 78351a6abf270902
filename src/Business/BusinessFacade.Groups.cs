using System;
using System.Collections.Generic;
using DALRITRO.Server.Model;

namespace DALRITRO.Server.Business
{
    /// <summary>
    /// Client groups.
    /// </summary>
    public partial class BusinessFacade
    {
        /// <summary>
        /// Whether the client group exists.
        /// </summary>
        public bool GroupExists(Guid groupID)
        {
            throw new NotImplementedException("#11");
        }

        /// <summary>
        /// Full path of the group; null or empty when it does not exist.
        /// </summary>
        public string GetGroupFullPath(Guid groupID)
        {
            throw new NotImplementedException("#11");
        }

        /// <summary>
        /// The clients of the group and of all its subgroups.
        /// </summary>
        public List<ClientInfo> GetClientInfosByClientGroup(Guid groupID)
        {
            throw new NotImplementedException("#11");
        }

        /// <summary>
        /// IDs of the group and, when isContainsChild is true, of all its subgroups.
        /// </summary>
        public List<Guid> GetChildGroupByGroupID(Guid groupID, bool isContainsChild)
        {
            throw new NotImplementedException("#11");
        }

        /// <summary>
        /// The group tree visible through the given group IDs.
        /// </summary>
        public ClientGroupInfo GetClientGroupInfo(List<Guid> accessibleGroupIDs)
        {
            throw new NotImplementedException("#11");
        }

        /// <summary>
        /// Stores a new group and returns its ID.
        /// </summary>
        public Guid CreateClientGroup(ClientGroupInfo clientGroupInfo)
        {
            throw new NotImplementedException("#11");
        }

        /// <summary>
        /// Renames the group. The only caller passes null for option; its meaning is not known from the
        /// callers. May throw ChangeConflictException.
        /// </summary>
        public void ModifyClientGroupName(ClientGroupInfo clientGroupInfo, string newName, string option)
        {
            throw new NotImplementedException("#11");
        }

        /// <summary>
        /// Deletes the group (with its subgroups when isContainsChild is true) and returns the clients deleted
        /// with it.
        /// </summary>
        public List<ClientInfo> DeleteClientGroupInfo(ClientGroupInfo clientGroupInfo, bool isContainsChild)
        {
            throw new NotImplementedException("#11");
        }

        /// <summary>
        /// Moves the clients into the group.
        /// </summary>
        public void MoveClientsToGroup(List<ClientInfo> clients, ClientGroupInfo clientGroupInfo)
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
    }
}
