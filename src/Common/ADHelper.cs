using System;
using System.Collections.Generic;
using DALRITRO.Server.Model;

namespace SC.Common
{
    /// <summary>
    /// Reads the Active Directory domain with a query account. Directory errors are thrown as
    /// COMException with the ADSI error code (see ADErrorCode).
    /// </summary>
    public class ADHelper : IDisposable
    {
        // Stands in for Active Directory access through ADSI (System.DirectoryServices) on a domain
        // controller.
        private string _domain;
        private string _userName;
        private string _password;

        /// <summary>
        /// Binds to the domain (DNS name or address) with the given account.
        /// </summary>
        public ADHelper(string domain, string userName, string password)
        {
            _domain = domain;
            _userName = userName;
            _password = password;
        }

        /// <summary>
        /// Whether the query account can log on to the domain.
        /// </summary>
        public static bool ValidateDomainQueryAccount(string domain, string userName, string password, string domainName)
        {
            throw new NotImplementedException("#18");
        }

        /// <summary>
        /// The objectGUID of a computer account, or null when there is none.
        /// </summary>
        public static Guid? GetADGuidComputer(string hostName, string dnsDomain, bool flag)
        {
            throw new NotImplementedException("#18");
        }

        /// <summary>
        /// The DNS domain name of an OU path: its DC parts joined with dots
        /// ("OU=Sales,DC=corp,DC=example,DC=com" gives "corp.example.com").
        /// </summary>
        public static string GetDomainNameFormOUPath(string ouPath)
        {
            List<string> parts = new List<string>();
            foreach (string part in (ouPath ?? string.Empty).Split(','))
            {
                string item = part.Trim();
                if (item.StartsWith("DC=", StringComparison.OrdinalIgnoreCase))
                {
                    parts.Add(item.Substring(3));
                }
            }
            return string.Join(".", parts);
        }

        /// <summary>
        /// The domain's OU tree, its root node being the domain.
        /// </summary>
        public OrganizationUnit GetOUTree(bool flag)
        {
            throw new NotImplementedException("#18");
        }

        /// <summary>
        /// The OU tree of a trusted domain, by its name.
        /// </summary>
        public OrganizationUnit GetOUTreeByDomainName(string domainName)
        {
            throw new NotImplementedException("#18");
        }

        /// <summary>
        /// The users of an OU.
        /// </summary>
        public List<ADUser> GetUsersByOU(OrganizationUnit ou, bool flag1, bool flag2)
        {
            throw new NotImplementedException("#18");
        }

        /// <summary>
        /// The groups of an OU.
        /// </summary>
        public List<ADUser> GetGroupsByOU(OrganizationUnit ou, bool flag)
        {
            throw new NotImplementedException("#18");
        }

        /// <summary>
        /// The computer names of an OU (includeSubOU: and of its sub-OUs).
        /// </summary>
        public List<string> GetComputerNamesByOU(OrganizationUnit ou, bool includeSubOU)
        {
            throw new NotImplementedException("#18");
        }

        /// <summary>
        /// A user by its objectGUID; throws COMException 0x80072030 when it is gone.
        /// </summary>
        public ADUser GetUserByObjectID(Guid objectID, string name)
        {
            throw new NotImplementedException("#18");
        }

        /// <summary>
        /// A group by its objectGUID; throws COMException 0x80072030 when it is gone.
        /// </summary>
        public ADUser GetGroupByObjectID(Guid objectID, string name)
        {
            throw new NotImplementedException("#18");
        }

        /// <summary>
        /// Throws InvalidOperationException describing the account's state (disabled, locked,
        /// expired, ...) when it cannot log on.
        /// </summary>
        public void CheckUserState(string userName)
        {
            throw new NotImplementedException("#18");
        }

        /// <summary>
        /// Adds a NetBIOS name to DNS name entry for each trusted domain.
        /// </summary>
        public void UpdateTrustedDomainNameMapping(Dictionary<string, string> flatToDns)
        {
            throw new NotImplementedException("#18");
        }

        /// <summary>
        /// Releases the directory connection.
        /// </summary>
        public void Dispose()
        {
        }
    }
}
