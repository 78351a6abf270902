using System;
using System.Collections.Generic;

namespace DALRITRO.Server.Model
{
    /// <summary>
    /// An Active Directory organizational unit (or a domain root).
    /// </summary>
    public class OrganizationUnit
    {
        /// <summary>Name (the DNS name for a domain root).</summary>
        public string Name { get; set; }

        /// <summary>LDAP path; null for a domain root.</summary>
        public string FullPath { get; set; }

        /// <summary>The OUs below it (and, under the tree's root, the trusted domains).</summary>
        public List<OrganizationUnit> Children { get; set; }
    }

    /// <summary>
    /// An Active Directory user or group.
    /// </summary>
    public class ADUser
    {
        /// <summary>Account name ("DOMAIN\name").</summary>
        public string Name { get; set; }

        /// <summary>Display name.</summary>
        public string DisplayName { get; set; }

        /// <summary>The object's objectGUID.</summary>
        public Guid ObjectID { get; set; }

        /// <summary>True for a group.</summary>
        public bool IsGroup { get; set; }
    }

    /// <summary>
    /// An Active Directory domain.
    /// </summary>
    public class ADDomain
    {
        /// <summary>DNS name.</summary>
        public string Name { get; set; }
    }
}
