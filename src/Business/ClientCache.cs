using System;
using System.Collections.Generic;
using System.Linq;
using Dapper;
using DALRITRO.Server.DataAccess;
using DALRITRO.Server.Model;
using SC.Common;

namespace DALRITRO.Server.Business
{
    /// <summary>
    /// In-memory cache of the managed clients, with the state the agents report between database writes.
    /// </summary>
    public class ClientCache
    {
        private static readonly ClientCache _current = new ClientCache();

        private readonly object _syncRoot = new object();
        private Dictionary<Guid, ClientInfo> _clients;

        /// <summary>
        /// The one cache of the service.
        /// </summary>
        public static ClientCache Current
        {
            get { return _current; }
        }

        /// <summary>
        /// Reloads the cache from the database.
        /// </summary>
        public void Reload()
        {
            Dictionary<Guid, ClientInfo> clients;
            using (var connection = DataAccessHelper.OpenConnection())
            {
                clients = connection.Query<ClientInfo>(
                    "SELECT c.*, p.\"Name\" AS \"x_PolicyName\" FROM \"ClientInfo\" c " +
                    "LEFT JOIN \"PolicyInfo\" p ON p.\"x_ID\" = c.\"x_PolicyID\"").ToDictionary(c => c.x_ID);
            }
            lock (_syncRoot)
            {
                _clients = clients;
            }
            Logger.Instance.Info("The client cache is loaded: {0} clients.", clients.Count);
        }

        /// <summary>
        /// The cached clients, loaded from the database on first use. Callers lock _syncRoot.
        /// </summary>
        private Dictionary<Guid, ClientInfo> Clients
        {
            get
            {
                if (_clients == null)
                {
                    Reload();
                }
                return _clients;
            }
        }

        /// <summary>
        /// Whether the client is cached.
        /// </summary>
        public bool ClientExists(Guid clientID)
        {
            lock (_syncRoot)
            {
                return Clients.ContainsKey(clientID);
            }
        }

        /// <summary>
        /// The cached (live) client; throws for an unknown ID.
        /// </summary>
        public ClientInfo GetClientByID(Guid clientID)
        {
            ClientInfo client;
            if (!GetClientByID(clientID, out client))
            {
                throw new KeyNotFoundException(string.Format("Client {0} is not in the cache.", clientID));
            }
            return client;
        }

        /// <summary>
        /// Gets the cached client; false when it is not cached.
        /// </summary>
        public bool GetClientByID(Guid clientID, out ClientInfo client)
        {
            lock (_syncRoot)
            {
                return Clients.TryGetValue(clientID, out client);
            }
        }

        /// <summary>
        /// All cached clients.
        /// </summary>
        public List<ClientInfo> GetAllClient()
        {
            lock (_syncRoot)
            {
                return Clients.Values.ToList();
            }
        }

        /// <summary>
        /// Adds the client to the cache (replaces a cached one with the same ID).
        /// </summary>
        public void AddClientToCache(ClientInfo client)
        {
            lock (_syncRoot)
            {
                Clients[client.x_ID] = client;
            }
        }

        /// <summary>
        /// Replaces the cached client with this one (adds it when it is not cached).
        /// </summary>
        public void UpdateClientInCache(ClientInfo client)
        {
            lock (_syncRoot)
            {
                Clients[client.x_ID] = client;
            }
        }

        /// <summary>
        /// Removes the client from the cache.
        /// </summary>
        public void RemoveClientFromCache(Guid clientID)
        {
            lock (_syncRoot)
            {
                Clients.Remove(clientID);
            }
        }

        /// <summary>
        /// Number of online clients.
        /// </summary>
        public int OnlineClientCount
        {
            get { throw new NotImplementedException("#10"); }
        }

        /// <summary>
        /// Heartbeat interval for the given number of online clients.
        /// </summary>
        public static int GetHeartbeatByClientNumber(int onlineClientCount)
        {
            throw new NotImplementedException("#10");
        }

        /// <summary>
        /// Cached status of the client.
        /// </summary>
        public StatusEnum GetClientStatus(Guid clientID)
        {
            throw new NotImplementedException("#10");
        }

        /// <summary>
        /// Sets the cached status of the client.
        /// </summary>
        public void SetClientStatus(Guid clientID, StatusEnum status)
        {
            throw new NotImplementedException("#10");
        }

        /// <summary>
        /// Cached agent version, or null.
        /// </summary>
        public string GetClientVersion(Guid clientID)
        {
            throw new NotImplementedException("#10");
        }

        /// <summary>
        /// Sets the cached agent version.
        /// </summary>
        public void SetClientVersion(Guid clientID, string version)
        {
            throw new NotImplementedException("#10");
        }

        /// <summary>
        /// Cached MBAE version, or null.
        /// </summary>
        public string GetMBAEVersion(Guid clientID)
        {
            throw new NotImplementedException("#10");
        }

        /// <summary>
        /// Sets the cached MBAE version.
        /// </summary>
        public void SetMBAEVersion(Guid clientID, string version)
        {
            throw new NotImplementedException("#10");
        }

        /// <summary>
        /// Cached MELRETRO version, or null.
        /// </summary>
        public string GetMELRETROVersion(Guid clientID)
        {
            throw new NotImplementedException("#10");
        }

        /// <summary>
        /// Sets the cached MELRETRO version.
        /// </summary>
        public void SetMELRETROVersion(Guid clientID, string version)
        {
            throw new NotImplementedException("#10");
        }

        /// <summary>
        /// Cached signature version of the client, or null.
        /// </summary>
        public string GetClientDatabaseVersion(Guid clientID)
        {
            throw new NotImplementedException("#10");
        }

        /// <summary>
        /// Sets the cached signature version of the client.
        /// </summary>
        public void SetClientDatabaseVersion(Guid clientID, string version)
        {
            throw new NotImplementedException("#10");
        }

        /// <summary>
        /// Whether commands wait for the client.
        /// </summary>
        public bool GetCommandFlagFromClient(Guid clientID)
        {
            throw new NotImplementedException("#10");
        }

        /// <summary>
        /// Marks that commands wait for the client.
        /// </summary>
        public void SetCommandFlagToClient(Guid clientID)
        {
            throw new NotImplementedException("#10");
        }

        /// <summary>
        /// Clears the waiting-commands mark of the client.
        /// </summary>
        public void UnsetCommandFlagToClient(Guid clientID)
        {
            throw new NotImplementedException("#10");
        }

        /// <summary>
        /// Called when the client has fetched its policy.
        /// </summary>
        public void SetClientCommInterval(Guid clientID)
        {
            throw new NotImplementedException("#10");
        }

        /// <summary>
        /// Marks the clients that stopped calling as offline.
        /// </summary>
        public void JudgeClientStatus()
        {
            throw new NotImplementedException("#10");
        }

        /// <summary>
        /// Writes the clients' policy file when the service stops.
        /// </summary>
        public void SaveClientPolicyFile()
        {
            throw new NotImplementedException("#10");
        }

        /// <summary>
        /// Moves the cached client into the group.
        /// </summary>
        public void MoveClientToGroup(ClientInfo client, Guid groupID)
        {
            throw new NotImplementedException("#11");
        }

        /// <summary>
        /// Moves the cached clients into the group.
        /// </summary>
        public void MoveClientsToGroup(List<ClientInfo> clients, Guid groupID)
        {
            throw new NotImplementedException("#11");
        }

        /// <summary>
        /// Gives the clients the policy. The only caller passes true for option; its meaning is not known from
        /// the callers.
        /// </summary>
        public void ResetClientPolicyID(IList<Guid> clientIDs, Guid policyID, int policyVersion, bool option)
        {
            throw new NotImplementedException("#11");
        }

        /// <summary>
        /// Number of clients in the groups.
        /// </summary>
        public int GetTotalClientCountByGroup(List<Guid> groupIDs)
        {
            throw new NotImplementedException("#12");
        }

        /// <summary>
        /// Number of SOLSALIX clients in the groups.
        /// </summary>
        public int GetSOLSALIXClientCountByGroup(List<Guid> groupIDs)
        {
            throw new NotImplementedException("#12");
        }

        /// <summary>
        /// Number of MBAE clients in the groups.
        /// </summary>
        public int GetMBAEClientCountByGroup(List<Guid> groupIDs)
        {
            throw new NotImplementedException("#12");
        }

        /// <summary>
        /// Number of online clients in the groups.
        /// </summary>
        public int GetOnlineClientCountByGroup(List<Guid> groupIDs)
        {
            throw new NotImplementedException("#12");
        }

        /// <summary>
        /// Number of online clients.
        /// </summary>
        public int GetAllOnlineClientCount()
        {
            throw new NotImplementedException("#12");
        }

        /// <summary>
        /// Number of clients of the group whose policy is not deployed.
        /// </summary>
        public int GetUnDeployClientCount(Guid groupID, bool isContainsChild)
        {
            throw new NotImplementedException("#12");
        }

        /// <summary>
        /// Number of SOLSALIX clients (licence seats used).
        /// </summary>
        public int GetSOLSALIXClientCount()
        {
            throw new NotImplementedException("#16");
        }

        /// <summary>
        /// Number of MBAE clients (licence seats used).
        /// </summary>
        public int GetMBAEClientCount()
        {
            throw new NotImplementedException("#16");
        }

        /// <summary>
        /// Number of MELRETRO clients (licence seats used).
        /// </summary>
        public int GetMELRETROClientCount()
        {
            throw new NotImplementedException("#16");
        }
    }
}
