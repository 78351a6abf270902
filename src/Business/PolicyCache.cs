using System;
using System.Collections.Generic;
using DALRITRO.Server.Model;

namespace DALRITRO.Server.Business
{
    /// <summary>
    /// In-memory cache of the policies.
    /// </summary>
    public class PolicyCache
    {
        private static readonly PolicyCache _current = new PolicyCache();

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
            throw new NotImplementedException("#8");
        }

        /// <summary>
        /// The cached (live) policy, or null.
        /// </summary>
        public PolicyInfo GetPolicyByID(Guid policyID)
        {
            throw new NotImplementedException("#8");
        }

        /// <summary>
        /// IDs of the cached policies; may return null.
        /// </summary>
        public IList<Guid> GetPolicyIDList()
        {
            throw new NotImplementedException("#8");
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
    }
}
