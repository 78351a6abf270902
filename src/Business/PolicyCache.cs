using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml.Serialization;
using Dapper;
using DALRITRO.Server.DataAccess;
using DALRITRO.Server.Model;
using SC.Common;

namespace DALRITRO.Server.Business
{
    /// <summary>
    /// In-memory cache of the policies.
    /// </summary>
    public class PolicyCache
    {
        private static readonly PolicyCache _current = new PolicyCache();
        private static readonly XmlSerializer ContentSerializer = new XmlSerializer(typeof(PolicyContentInfo));

        private readonly object _syncRoot = new object();
        private Dictionary<Guid, PolicyInfo> _policies;

        /// <summary>
        /// The one cache of the service.
        /// </summary>
        public static PolicyCache Current
        {
            get { return _current; }
        }

        /// <summary>
        /// Reloads the cache from the database.
        /// </summary>
        public void Reload()
        {
            List<PolicyRow> rows;
            using (var connection = DataAccessHelper.OpenConnection())
            {
                rows = connection.Query<PolicyRow>(
                    "SELECT \"x_ID\", \"x_Version\", \"x_LastModificationPerson\", \"Name\", \"IsEnabled\", \"Priority\", " +
                    "\"IsDefault\", \"IsAllClients\", \"PolicyContent\" FROM \"PolicyInfo\" ORDER BY \"Priority\", \"Name\"").ToList();
            }

            var policies = new Dictionary<Guid, PolicyInfo>();
            foreach (PolicyRow row in rows)
            {
                PolicyContentInfo content = string.IsNullOrEmpty(row.PolicyContent)
                    ? new PolicyContentInfo()
                    : (PolicyContentInfo)ContentSerializer.Deserialize(new StringReader(row.PolicyContent));
                content.x_ID = row.x_ID;
                content.x_Version = row.x_Version;
                content.x_LastModificationPerson = row.x_LastModificationPerson;
                content.Name = row.Name;
                content.IsEnabled = row.IsEnabled;
                content.Priority = row.Priority;
                policies[row.x_ID] = new PolicyInfo
                {
                    PolicyContent = content,
                    IsDefault = row.IsDefault,
                    Deployment = new PolicyDeploymentInfo { IsAllClients = row.IsAllClients }
                };
            }
            lock (_syncRoot)
            {
                _policies = policies;
            }
            Logger.Instance.Info("The policy cache is loaded: {0} policies.", policies.Count);
        }

        /// <summary>
        /// The cached policies, loaded from the database on first use. Callers lock _syncRoot.
        /// </summary>
        private Dictionary<Guid, PolicyInfo> Policies
        {
            get
            {
                if (_policies == null)
                {
                    Reload();
                }
                return _policies;
            }
        }

        /// <summary>
        /// The cached (live) policy, or null.
        /// </summary>
        public PolicyInfo GetPolicyByID(Guid policyID)
        {
            lock (_syncRoot)
            {
                PolicyInfo policy;
                Policies.TryGetValue(policyID, out policy);
                return policy;
            }
        }

        /// <summary>
        /// IDs of the cached policies; may return null.
        /// </summary>
        public IList<Guid> GetPolicyIDList()
        {
            lock (_syncRoot)
            {
                return Policies.Keys.ToList();
            }
        }

        /// <summary>
        /// The policy in force for the (cached) client: its own policy, or the one a new client would get when
        /// that is gone. Throws when there is none.
        /// </summary>
        public PolicyInfo RequestPolicyByClientID(Guid clientID)
        {
            ClientInfo client = ClientCache.Current.GetClientByID(clientID);
            PolicyInfo policy = client.x_PolicyID.HasValue ? GetPolicyByID(client.x_PolicyID.Value) : null;
            if (policy == null)
            {
                policy = FindMatchPolicyForNewClient(client);
            }
            if (policy == null)
            {
                throw new InvalidOperationException(string.Format("There is no policy for client {0}.", clientID));
            }
            return policy;
        }

        /// <summary>
        /// The policy that best matches a new client, or null: the first enabled policy (by priority) deployed to
        /// all clients, else the default policy when it is enabled.
        /// </summary>
        public PolicyInfo FindMatchPolicyForNewClient(ClientInfo client)
        {
            lock (_syncRoot)
            {
                List<PolicyInfo> enabled = Policies.Values.Where(p => p.PolicyContent.IsEnabled)
                    .OrderBy(p => p.PolicyContent.Priority).ThenBy(p => p.PolicyContent.Name).ToList();
                return enabled.FirstOrDefault(p => p.Deployment != null && p.Deployment.IsAllClients)
                    ?? enabled.FirstOrDefault(p => p.IsDefault);
            }
        }

        /// <summary>
        /// Replaces the cached content of the policy (adds the policy when it is not cached). Its x_Version is
        /// what the agents' heartbeats carry.
        /// </summary>
        public void ModifyPolicyInCache(PolicyContentInfo policyContent)
        {
            lock (_syncRoot)
            {
                PolicyInfo policy;
                if (Policies.TryGetValue(policyContent.x_ID, out policy))
                {
                    policy.PolicyContent = policyContent;
                }
                else
                {
                    Policies[policyContent.x_ID] = new PolicyInfo { PolicyContent = policyContent, Deployment = new PolicyDeploymentInfo() };
                }
            }
        }

        /// <summary>
        /// Sets where the cached policy is deployed. policyVersion (the console's copy) is not used.
        /// </summary>
        public void SetPolicyDeployment(Guid policyID, int policyVersion, PolicyDeploymentInfo deploymentInfo)
        {
            lock (_syncRoot)
            {
                PolicyInfo policy;
                if (Policies.TryGetValue(policyID, out policy))
                {
                    policy.Deployment = deploymentInfo;
                }
            }
        }

        /// <summary>
        /// Whether the policy can be deleted (false while cached clients use it).
        /// </summary>
        public bool CanDeletePoicy(Guid policyID)
        {
            return !ClientCache.Current.GetAllClient().Any(c => c.x_PolicyID == policyID);
        }

        /// <summary>
        /// Whether the policy is the default policy.
        /// </summary>
        public bool IsDefaultPolicy(Guid policyID)
        {
            PolicyInfo policy = GetPolicyByID(policyID);
            return policy != null && policy.IsDefault;
        }

        /// <summary>
        /// One row of the PolicyInfo table.
        /// </summary>
        private class PolicyRow
        {
            public Guid x_ID { get; set; }
            public int x_Version { get; set; }
            public string x_LastModificationPerson { get; set; }
            public string Name { get; set; }
            public bool IsEnabled { get; set; }
            public int Priority { get; set; }
            public bool IsDefault { get; set; }
            public bool IsAllClients { get; set; }
            public string PolicyContent { get; set; }
        }
    }
}
