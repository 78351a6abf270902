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
                    "\"PolicyContent\" FROM \"PolicyInfo\" ORDER BY \"Priority\", \"Name\"").ToList();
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
                policies[row.x_ID] = new PolicyInfo { PolicyContent = content };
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
        /// The policy in force for the client.
        /// </summary>
        public PolicyInfo RequestPolicyByClientID(Guid clientID)
        {
            throw new NotImplementedException("#10");
        }

        /// <summary>
        /// The policy that best matches a new client, or null.
        /// </summary>
        public PolicyInfo FindMatchPolicyForNewClient(ClientInfo client)
        {
            throw new NotImplementedException("#10");
        }

        /// <summary>
        /// Replaces the cached content of the policy.
        /// </summary>
        public void ModifyPolicyInCache(PolicyContentInfo policyContent)
        {
            throw new NotImplementedException("#11");
        }

        /// <summary>
        /// Sets where the cached policy is deployed.
        /// </summary>
        public void SetPolicyDeployment(Guid policyID, int policyVersion, PolicyDeploymentInfo deploymentInfo)
        {
            throw new NotImplementedException("#11");
        }

        /// <summary>
        /// Whether the policy can be deleted (false while clients use it).
        /// </summary>
        public bool CanDeletePoicy(Guid policyID)
        {
            throw new NotImplementedException("#11");
        }

        /// <summary>
        /// Whether the policy is the default policy.
        /// </summary>
        public bool IsDefaultPolicy(Guid policyID)
        {
            throw new NotImplementedException("#11");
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
            public string PolicyContent { get; set; }
        }
    }
}
