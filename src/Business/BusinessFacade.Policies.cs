using System;
using System.Data;
using System.Data.Linq;
using System.IO;
using System.Xml.Serialization;
using Dapper;
using DALRITRO.Server.DataAccess;
using DALRITRO.Server.Model;
using SC.Common.Collections;

namespace DALRITRO.Server.Business
{
    /// <summary>
    /// Policies.
    /// </summary>
    public partial class BusinessFacade
    {
        private static readonly XmlSerializer PolicyContentSerializer = new XmlSerializer(typeof(PolicyContentInfo));

        /// <summary>
        /// Saves the policy and raises its version (policyContent.x_Version gets the new one), so that agents see
        /// the change in their next heartbeat. Throws ChangeConflictException when the stored policy is gone or
        /// has another version.
        /// </summary>
        public void ModifyPolicy(PolicyContentInfo policyContent)
        {
            var text = new StringWriter();
            PolicyContentSerializer.Serialize(text, policyContent);
            using (var connection = DataAccessHelper.OpenConnection())
            {
                int? version = connection.ExecuteScalar<int?>(
                    "UPDATE \"PolicyInfo\" SET \"x_Version\" = \"x_Version\" + 1, \"x_LastModificationPerson\" = @x_LastModificationPerson, " +
                    "\"Name\" = @Name, \"IsEnabled\" = @IsEnabled, \"Priority\" = @Priority, \"PolicyContent\" = @content " +
                    "WHERE \"x_ID\" = @x_ID AND \"x_Version\" = @x_Version RETURNING \"x_Version\"",
                    new
                    {
                        policyContent.x_ID,
                        policyContent.x_Version,
                        policyContent.x_LastModificationPerson,
                        policyContent.Name,
                        policyContent.IsEnabled,
                        policyContent.Priority,
                        content = text.ToString()
                    });
                if (!version.HasValue)
                {
                    throw new ChangeConflictException("The policy was removed or changed by another user.");
                }
                policyContent.x_Version = version.Value;
            }
        }

        /// <summary>
        /// Stores the new priority of each policy, all or none. The only caller passes true for option; it is
        /// not used. Throws ChangeConflictException when one of the policies is gone.
        /// </summary>
        public void ResetPolicyPriority(SerializableDictionary<Guid, int> newPolicyPriority, bool option)
        {
            using (var connection = DataAccessHelper.OpenConnection())
            using (IDbTransaction transaction = connection.BeginTransaction())
            {
                foreach (var pair in newPolicyPriority)
                {
                    if (connection.Execute("UPDATE \"PolicyInfo\" SET \"Priority\" = @Value WHERE \"x_ID\" = @Key",
                        new { pair.Key, pair.Value }, transaction) == 0)
                    {
                        throw new ChangeConflictException("A policy was removed by another user.");
                    }
                }
                transaction.Commit();
            }
        }

        /// <summary>
        /// Stores where the policy is deployed. Throws ChangeConflictException when the policy is gone.
        /// </summary>
        public void SetPolicyDeployment(PolicyContentInfo policyContent, PolicyDeploymentInfo deploymentInfo)
        {
            using (var connection = DataAccessHelper.OpenConnection())
            {
                if (connection.Execute("UPDATE \"PolicyInfo\" SET \"IsAllClients\" = @IsAllClients WHERE \"x_ID\" = @x_ID",
                    new { deploymentInfo.IsAllClients, policyContent.x_ID }) == 0)
                {
                    throw new ChangeConflictException("The policy was removed by another user.");
                }
            }
        }
    }
}
