using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml.Linq;
using Dapper;
using DALRITRO.Server.DataAccess;
using DALRITRO.Server.Model;
using DALRITRO.Server.WindowsService;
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
        /// Clients whose waiting-commands mark was set or cleared since the cache started; a client not in it
        /// counts as marked, so commands queued before a restart still reach it.
        /// </summary>
        private readonly Dictionary<Guid, bool> _commandFlags = new Dictionary<Guid, bool>();

        /// <summary>
        /// Number of online clients.
        /// </summary>
        public int OnlineClientCount
        {
            get
            {
                lock (_syncRoot)
                {
                    return Clients.Values.Count(c => c.IsOnline);
                }
            }
        }

        /// <summary>
        /// Heartbeat interval in seconds for the given number of online clients: one minute, and half a minute
        /// more for each hundred online clients, at most ten minutes.
        /// </summary>
        public static int GetHeartbeatByClientNumber(int onlineClientCount)
        {
            return Math.Min(60 + onlineClientCount / 100 * 30, 600);
        }

        /// <summary>
        /// Cached status of the client. The agents' heartbeat asks it first, so it also notes the contact.
        /// </summary>
        public StatusEnum GetClientStatus(Guid clientID)
        {
            ClientInfo client = GetClientByID(clientID);
            NoteContact(client);
            return client.Status;
        }

        /// <summary>
        /// Sets the cached status of the client.
        /// </summary>
        public void SetClientStatus(Guid clientID, StatusEnum status)
        {
            GetClientByID(clientID).Status = status;
        }

        /// <summary>
        /// Cached agent version, or null.
        /// </summary>
        public string GetClientVersion(Guid clientID)
        {
            return GetClientByID(clientID).ClientVersion;
        }

        /// <summary>
        /// Sets the cached agent version.
        /// </summary>
        public void SetClientVersion(Guid clientID, string version)
        {
            GetClientByID(clientID).ClientVersion = version;
        }

        /// <summary>
        /// Cached MBAE version, or null.
        /// </summary>
        public string GetMBAEVersion(Guid clientID)
        {
            return GetClientByID(clientID).MBAEVersion;
        }

        /// <summary>
        /// Sets the cached MBAE version.
        /// </summary>
        public void SetMBAEVersion(Guid clientID, string version)
        {
            GetClientByID(clientID).MBAEVersion = version;
        }

        /// <summary>
        /// Cached MELRETRO version, or null.
        /// </summary>
        public string GetMELRETROVersion(Guid clientID)
        {
            return GetClientByID(clientID).MELRETROVersion;
        }

        /// <summary>
        /// Sets the cached MELRETRO version.
        /// </summary>
        public void SetMELRETROVersion(Guid clientID, string version)
        {
            GetClientByID(clientID).MELRETROVersion = version;
        }

        /// <summary>
        /// Cached signature version of the client, or null.
        /// </summary>
        public string GetClientDatabaseVersion(Guid clientID)
        {
            return GetClientByID(clientID).SignatureVersion;
        }

        /// <summary>
        /// Sets the cached signature version of the client.
        /// </summary>
        public void SetClientDatabaseVersion(Guid clientID, string version)
        {
            GetClientByID(clientID).SignatureVersion = version;
        }

        /// <summary>
        /// Whether commands wait for the client.
        /// </summary>
        public bool GetCommandFlagFromClient(Guid clientID)
        {
            lock (_syncRoot)
            {
                bool commandsWait;
                return !_commandFlags.TryGetValue(clientID, out commandsWait) || commandsWait;
            }
        }

        /// <summary>
        /// Marks that commands wait for the client.
        /// </summary>
        public void SetCommandFlagToClient(Guid clientID)
        {
            lock (_syncRoot)
            {
                _commandFlags[clientID] = true;
            }
        }

        /// <summary>
        /// Clears the waiting-commands mark of the client.
        /// </summary>
        public void UnsetCommandFlagToClient(Guid clientID)
        {
            lock (_syncRoot)
            {
                _commandFlags[clientID] = false;
            }
        }

        /// <summary>
        /// Called when the client has fetched its policy: notes the contact.
        /// </summary>
        public void SetClientCommInterval(Guid clientID)
        {
            NoteContact(GetClientByID(clientID));
        }

        /// <summary>
        /// Marks the clients that stopped calling as offline: those not heard from for three heartbeat intervals
        /// (their policy's, or the one for the online count when the policy checks automatically). Stores the
        /// online state and the last contact time of the clients in the database.
        /// </summary>
        public void JudgeClientStatus()
        {
            int autoHeartbeat = GetHeartbeatByClientNumber(OnlineClientCount);
            DateTime now = DateTime.Now;
            List<ClientInfo> online = GetAllClient().Where(c => c.IsOnline).ToList();
            var offline = new List<ClientInfo>();
            foreach (ClientInfo client in online)
            {
                int heartbeat = autoHeartbeat;
                PolicyInfo policy = client.x_PolicyID.HasValue ? PolicyCache.Current.GetPolicyByID(client.x_PolicyID.Value) : null;
                if (policy != null && policy.PolicyContent.Updater != null && !policy.PolicyContent.Updater.IsAutoCheck)
                {
                    heartbeat = Math.Max(policy.PolicyContent.Updater.CheckInterval * 60, autoHeartbeat);
                }

                lock (_syncRoot)
                {
                    if (!client.x_LastCommunicationTime.HasValue || client.x_LastCommunicationTime.Value.AddSeconds(3 * heartbeat) < now)
                    {
                        client.IsOnline = false;
                        offline.Add(client);
                    }
                }
            }
            online = online.Except(offline).Where(c => c.x_LastCommunicationTime.HasValue).ToList();

            using (var connection = DataAccessHelper.OpenConnection())
            {
                if (offline.Count > 0)
                {
                    connection.Execute("UPDATE \"ClientInfo\" SET \"IsOnline\" = false WHERE \"x_ID\" = ANY(@ids)",
                        new { ids = offline.Select(c => c.x_ID).ToArray() });
                }
                if (online.Count > 0)
                {
                    connection.Execute(
                        "UPDATE \"ClientInfo\" c SET \"IsOnline\" = true, \"x_LastCommunicationTime\" = v.t " +
                        "FROM unnest(@ids, @times) AS v(id, t) WHERE c.\"x_ID\" = v.id",
                        new { ids = online.Select(c => c.x_ID).ToArray(), times = online.Select(c => c.x_LastCommunicationTime.Value).ToArray() });
                }
            }
            foreach (ClientInfo client in offline)
            {
                Logger.Instance.Info("Client {0} ({1}) is offline; its last call was at {2}.", client.x_ID, client.HostName, client.x_LastCommunicationTime);
            }
        }

        /// <summary>
        /// Writes the clients' policy file when the service stops: ClientPolicy.xml in the service folder, one
        /// element per cached client with its policy ID, name and version.
        /// </summary>
        public void SaveClientPolicyFile()
        {
            var file = new XElement("ClientPolicies", GetAllClient().Select(c => new XElement("Client",
                new XAttribute("ID", c.x_ID),
                new XAttribute("HostName", c.HostName ?? string.Empty),
                new XAttribute("PolicyID", c.x_PolicyID.HasValue ? c.x_PolicyID.Value.ToString() : string.Empty),
                new XAttribute("PolicyName", c.x_PolicyName ?? string.Empty),
                new XAttribute("PolicyVersion", c.x_PolicyVersion))));
            file.Save(Path.Combine(AppHelper.Path, "ClientPolicy.xml"));
        }

        /// <summary>
        /// Notes that the client called now; a client that was offline is stored as online again.
        /// </summary>
        private void NoteContact(ClientInfo client)
        {
            bool wasOffline;
            lock (_syncRoot)
            {
                wasOffline = !client.IsOnline;
                client.IsOnline = true;
                client.x_LastCommunicationTime = DateTime.Now;
            }
            if (!wasOffline)
            {
                return;
            }

            Logger.Instance.Info("Client {0} ({1}) is online.", client.x_ID, client.HostName);
            try
            {
                using (var connection = DataAccessHelper.OpenConnection())
                {
                    connection.Execute(
                        "UPDATE \"ClientInfo\" SET \"IsOnline\" = true, \"x_LastCommunicationTime\" = @time WHERE \"x_ID\" = @id",
                        new { id = client.x_ID, time = client.x_LastCommunicationTime });
                }
            }
            catch (Exception ex)
            {
                Logger.Instance.Error(ex, "Error storing that client {0} is online: {1}", client.x_ID, ex);
            }
        }

        /// <summary>
        /// Moves the cached client into the group.
        /// </summary>
        public void MoveClientToGroup(ClientInfo client, Guid groupID)
        {
            lock (_syncRoot)
            {
                client.GroupID = groupID;
            }
        }

        /// <summary>
        /// Moves the cached clients into the group, or out of every group for null.
        /// </summary>
        public void MoveClientsToGroup(List<ClientInfo> clients, Guid? groupID)
        {
            lock (_syncRoot)
            {
                foreach (ClientInfo client in clients)
                {
                    ClientInfo cached;
                    if (client != null && Clients.TryGetValue(client.x_ID, out cached))
                    {
                        cached.GroupID = groupID;
                    }
                }
            }
        }

        /// <summary>
        /// Gives the cached clients the policy (its version as when a client registers); with isSave it is also
        /// stored. The agents see it in their next heartbeat.
        /// </summary>
        public void ResetClientPolicyID(IList<Guid> clientIDs, Guid policyID, int policyVersion, bool isSave)
        {
            PolicyInfo policy = PolicyCache.Current.GetPolicyByID(policyID);
            if (isSave)
            {
                using (var connection = DataAccessHelper.OpenConnection())
                {
                    connection.Execute("UPDATE \"ClientInfo\" SET \"x_PolicyID\" = @policyID, \"x_PolicyVersion\" = @policyVersion WHERE \"x_ID\" = ANY(@ids)",
                        new { policyID, policyVersion, ids = clientIDs.ToArray() });
                }
            }
            lock (_syncRoot)
            {
                foreach (Guid clientID in clientIDs)
                {
                    ClientInfo client;
                    if (Clients.TryGetValue(clientID, out client))
                    {
                        client.x_PolicyID = policyID;
                        client.x_PolicyName = policy == null ? null : policy.PolicyContent.Name;
                        client.x_PolicyVersion = policyVersion;
                    }
                }
            }
        }

        /// <summary>
        /// Number of clients in the groups.
        /// </summary>
        public int GetTotalClientCountByGroup(List<Guid> groupIDs)
        {
            return CountClients(groupIDs, c => true);
        }

        /// <summary>
        /// Number of SOLSALIX clients in the groups.
        /// </summary>
        public int GetSOLSALIXClientCountByGroup(List<Guid> groupIDs)
        {
            return CountClients(groupIDs, c => IsSOLSALIXClient(c));
        }

        /// <summary>
        /// Number of MBAE clients in the groups.
        /// </summary>
        public int GetMBAEClientCountByGroup(List<Guid> groupIDs)
        {
            return CountClients(groupIDs, c => IsMBAEClient(c));
        }

        /// <summary>
        /// Number of online clients in the groups.
        /// </summary>
        public int GetOnlineClientCountByGroup(List<Guid> groupIDs)
        {
            return CountClients(groupIDs, c => c.IsOnline);
        }

        /// <summary>
        /// Number of online clients.
        /// </summary>
        public int GetAllOnlineClientCount()
        {
            return OnlineClientCount;
        }

        /// <summary>
        /// Number of clients of the group whose policy is not deployed.
        /// </summary>
        public int GetUnDeployClientCount(Guid groupID, bool isContainsChild)
        {
            return CountClients(new BusinessFacade().GetChildGroupByGroupID(groupID, isContainsChild), c => !IsPolicyDeployed(c));
        }

        /// <summary>
        /// Number of cached clients in the groups that match.
        /// </summary>
        private int CountClients(List<Guid> groupIDs, Func<ClientInfo, bool> match)
        {
            var groups = new HashSet<Guid>(groupIDs);
            return GetAllClient().Count(c => c.GroupID.HasValue && groups.Contains(c.GroupID.Value) && match(c));
        }

        /// <summary>
        /// Whether SOLSALIX is installed on the client.
        /// </summary>
        internal static bool IsSOLSALIXClient(ClientInfo client)
        {
            return !string.IsNullOrEmpty(client.SolsalixVersion);
        }

        /// <summary>
        /// Whether MBAE is installed on the client.
        /// </summary>
        internal static bool IsMBAEClient(ClientInfo client)
        {
            return !string.IsNullOrEmpty(client.MBAEVersion);
        }

        /// <summary>
        /// Whether the client has the current version of its policy.
        /// </summary>
        internal static bool IsPolicyDeployed(ClientInfo client)
        {
            PolicyInfo policy = client.x_PolicyID.HasValue ? PolicyCache.Current.GetPolicyByID(client.x_PolicyID.Value) : null;
            return policy != null && client.x_PolicyVersion >= policy.PolicyContent.x_Version;
        }

        /// <summary>
        /// Number of SOLSALIX clients (licence seats used).
        /// </summary>
        public int GetSOLSALIXClientCount()
        {
            return GetAllClient().Count(IsSOLSALIXClient);
        }

        /// <summary>
        /// Number of MBAE clients (licence seats used).
        /// </summary>
        public int GetMBAEClientCount()
        {
            return GetAllClient().Count(IsMBAEClient);
        }

        /// <summary>
        /// Number of MELRETRO clients (licence seats used).
        /// </summary>
        public int GetMELRETROClientCount()
        {
            return GetAllClient().Count(c => !string.IsNullOrEmpty(c.MELRETROVersion));
        }
    }
}
