using System;
using System.Collections.Generic;
using System.Threading;
using DALRITRO.Server.Model;

namespace DALRITRO.Server.Business
{
    /// <summary>
    /// Admin accounts, logon and the domain query account.
    /// </summary>
    public partial class BusinessFacade
    {
        /// <summary>
        /// All admin accounts.
        /// </summary>
        public List<AdminInfo> GetAdminList()
        {
            throw new NotImplementedException("#9");
        }

        /// <summary>
        /// The stored admin with this ID, or null when there is none (an operator who logged on through an AD
        /// group).
        /// </summary>
        public AdminInfo GetAdminByUserID(Guid userID)
        {
            throw new NotImplementedException("#9");
        }

        /// <summary>
        /// Effective role of the user, including the roles its AD groups give.
        /// </summary>
        public AdminRoleEnum GetUserRole(Guid userID, List<Guid> groupIDs)
        {
            throw new NotImplementedException("#9");
        }

        /// <summary>
        /// Client groups the user manages, including those its AD groups give.
        /// </summary>
        public List<ClientGroup> GetUserManagedClientGroup(Guid userID, List<Guid> groupIDs)
        {
            throw new NotImplementedException("#9");
        }

        /// <summary>
        /// IDs of the client groups the admin may access, directly or through its AD groups.
        /// </summary>
        public List<Guid> GetAllAccessGroups(Guid adminID, List<Guid> groupIDs)
        {
            throw new NotImplementedException("#9");
        }

        /// <summary>
        /// Creates the admin and returns its ID. A domain account or AD group is looked up in the directory
        /// with the given query account (null, null for a local account). May throw COMException and
        /// SqlException.
        /// </summary>
        public Guid CreateAdmin(AdminInfo adminInfo, string domainAdminName, string domainAdminPassword)
        {
            throw new NotImplementedException("#9");
        }

        /// <summary>
        /// Creates the domain accounts in the list, stopping when cancelEvent is set.
        /// </summary>
        public bool BatchCreateAdmin(List<AdminInfo> adminList, ManualResetEvent cancelEvent)
        {
            throw new NotImplementedException("#9");
        }

        /// <summary>
        /// Saves the changed admin. Throws ChangeConflictException when the row is gone.
        /// </summary>
        public void ModifyAdmin(AdminInfo adminInfo)
        {
            throw new NotImplementedException("#9");
        }

        /// <summary>
        /// Deletes the admin.
        /// </summary>
        public void RemoveAdmin(AdminInfo adminInfo)
        {
            throw new NotImplementedException("#9");
        }

        /// <summary>
        /// Deletes the admins in the list.
        /// </summary>
        public void BatchRemoveAdmin(List<AdminInfo> adminList)
        {
            throw new NotImplementedException("#9");
        }

        /// <summary>
        /// Enables or disables the admin. Throws ChangeConflictException when the row is gone.
        /// </summary>
        public void EnableAdmin(AdminInfo adminInfo, bool isEnable)
        {
            throw new NotImplementedException("#9");
        }

        /// <summary>
        /// Checks the old password and sets the new one; null when nothing was changed.
        /// </summary>
        public AdminInfo ModifyAdminPassword(Guid adminID, string oldPassword, string newPassword)
        {
            throw new NotImplementedException("#9");
        }

        /// <summary>
        /// The admin these credentials log on as (Groups filled), or null when the logon fails.
        /// </summary>
        public AdminInfo AdminLogon(string userName, string password, string clientIP, bool isLocalLogon)
        {
            throw new NotImplementedException("#9");
        }

        /// <summary>
        /// Stores the domain query account (password encrypted) when isSave is true.
        /// </summary>
        public void SetDomainAdmin(string name, string password, bool isSave)
        {
            throw new NotImplementedException("#9");
        }

        /// <summary>
        /// Reads the stored domain query account. Throws CryptographicException when the password cannot be
        /// decrypted.
        /// </summary>
        public void GetDomainAdmin(out string name, out string password)
        {
            throw new NotImplementedException("#9");
        }

        /// <summary>
        /// Deletes the stored domain query account.
        /// </summary>
        public void RemoveDomainAdmin(string name)
        {
            throw new NotImplementedException("#9");
        }
    }
}
