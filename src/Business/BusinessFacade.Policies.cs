using System;
using DALRITRO.Server.Model;
using SC.Common.Collections;

namespace DALRITRO.Server.Business
{
    /// <summary>
    /// Policies.
    /// </summary>
    public partial class BusinessFacade
    {
        /// <summary>
        /// Saves the policy. May throw ChangeConflictException.
        /// </summary>
        public void ModifyPolicy(PolicyContentInfo policyContent)
        {
            throw new NotImplementedException("#11");
        }

        /// <summary>
        /// Stores the new priority of each policy. The only caller passes true for option; its meaning is not
        /// known from the callers. May throw ChangeConflictException.
        /// </summary>
        public void ResetPolicyPriority(SerializableDictionary<Guid, int> newPolicyPriority, bool option)
        {
            throw new NotImplementedException("#11");
        }

        /// <summary>
        /// Stores where the policy is deployed.
        /// </summary>
        public void SetPolicyDeployment(PolicyContentInfo policyContent, PolicyDeploymentInfo deploymentInfo)
        {
            throw new NotImplementedException("#11");
        }
    }
}
