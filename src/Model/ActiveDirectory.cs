namespace DALRITRO.Server.Model
{
    /// <summary>
    /// An Active Directory organizational unit (or a domain root).
    /// </summary>
    public class OrganizationUnit
    {
        /// <summary>Name.</summary>
        public string Name { get; set; }

        /// <summary>LDAP path; null for a domain root.</summary>
        public string FullPath { get; set; }
    }

    /// <summary>
    /// An Active Directory user or group.
    /// </summary>
    public class ADUser
    {
        /// <summary>Account name.</summary>
        public string Name { get; set; }

        /// <summary>Display name.</summary>
        public string DisplayName { get; set; }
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
