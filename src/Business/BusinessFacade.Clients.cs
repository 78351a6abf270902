using System;
using System.Collections.Generic;
using DALRITRO.Server.Model;

namespace DALRITRO.Server.Business
{
    /// <summary>
    /// The client inventory.
    /// </summary>
    public partial class BusinessFacade
    {
        /// <summary>
        /// The stored client.
        /// </summary>
        public ClientInfo GetClientByID(Guid clientID)
        {
            throw new NotImplementedException("#11");
        }

        /// <summary>
        /// One page of the clients that match the filter, sorted by sortBy.
        /// </summary>
        public List<ClientInfo> GetClientList(ClientSearchFilter filter, string sortBy, bool descend, int indexPage, int pageRows, bool isAllGroupsRole)
        {
            throw new NotImplementedException("#11");
        }

        /// <summary>
        /// Counts of the clients that match the filter.
        /// </summary>
        public ClientStatusStatisticInfo GetClientCount(ClientSearchFilter filter, bool isAllGroupsRole)
        {
            throw new NotImplementedException("#11");
        }

        /// <summary>
        /// Deletes the clients. The only caller passes true for option; its meaning is not known from the
        /// callers.
        /// </summary>
        public void BatchDeleteClients(ClientInfo[] clients, bool option)
        {
            throw new NotImplementedException("#11");
        }
    }
}
