using System;
using System.Collections.Generic;

namespace DALRITRO.Server.Model
{
    /// <summary>
    /// A client group.
    /// </summary>
    public class ClientGroupInfo
    {
        /// <summary>Group ID.</summary>
        public Guid ID { get; set; }

        /// <summary>Parent group ID.</summary>
        public Guid PID { get; set; }

        /// <summary>Group name.</summary>
        public string GroupName { get; set; }

        /// <summary>What a synchronisation did to the group.</summary>
        public OperationEnum Operation { get; set; }

        /// <summary>The groups below this one, in the tree GetClientGroupInfo returns.</summary>
        public List<ClientGroupInfo> ChildGroups { get; set; }
    }

    /// <summary>
    /// A client group an administrator manages (AdminInfo.ManagedClientGroups).
    /// </summary>
    public class ClientGroup
    {
        /// <summary>
        /// For XmlSerializer.
        /// </summary>
        public ClientGroup()
        {
        }

        /// <summary>
        /// A group by its ID (Guid text).
        /// </summary>
        public ClientGroup(string id)
        {
            ID = id;
        }

        /// <summary>Group ID as Guid text.</summary>
        public string ID { get; set; }
    }
}
