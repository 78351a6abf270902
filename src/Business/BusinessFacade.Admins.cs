using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Linq;
using System.Linq;
using System.Security.Authentication;
using System.Threading;
using Dapper;
using DALRITRO.Server.DataAccess;
using DALRITRO.Server.Model;
using DALRITRO.Server.WindowsService;
using SC.Common;

namespace DALRITRO.Server.Business
{
    /// <summary>
    /// Admin accounts, logon and the domain query account. A local account's password is stored as a bcrypt
    /// hash (pgcrypto crypt); domain accounts and AD groups have none (the directory checks their passwords)
    /// and their ID is the directory object's objectGUID. The domain query account is kept in SystemSetting,
    /// its password encrypted with AESEncryption's own key.
    /// </summary>
    public partial class BusinessFacade
    {
        private const string AdminSelect = "SELECT \"x_ID\", \"UserName\", \"FullName\", \"IsADGroup\", \"IsEnabled\", " +
            "\"Permission\", \"Role\", \"GroupRole\" FROM \"AdminInfo\" ";
        private const string DomainAdminNameSetting = "DomainAdminName";
        private const string DomainAdminPasswordSetting = "DomainAdminPassword";
        private const string LogonFailedMessage = "The user name or password is incorrect.";

        /// <summary>
        /// All admin accounts.
        /// </summary>
        public List<AdminInfo> GetAdminList()
        {
            using (IDbConnection connection = DataAccessHelper.OpenConnection())
            {
                return LoadAdmins(connection, AdminSelect + "ORDER BY lower(\"UserName\")", null);
            }
        }

        /// <summary>
        /// The stored admin with this ID, or null when there is none (an operator who logged on through an AD
        /// group).
        /// </summary>
        public AdminInfo GetAdminByUserID(Guid userID)
        {
            using (IDbConnection connection = DataAccessHelper.OpenConnection())
            {
                return LoadAdmins(connection, AdminSelect + "WHERE \"x_ID\" = @ID", new { ID = userID }).FirstOrDefault();
            }
        }

        /// <summary>
        /// Effective role of the user, including the roles its AD groups give.
        /// </summary>
        public AdminRoleEnum GetUserRole(Guid userID, List<Guid> groupIDs)
        {
            return LoadAccessAdmins(userID, groupIDs).Any(a => a.Role == AdminRoleEnum.Administrator)
                ? AdminRoleEnum.Administrator
                : AdminRoleEnum.Group;
        }

        /// <summary>
        /// Client groups the user manages, including those its AD groups give.
        /// </summary>
        public List<ClientGroup> GetUserManagedClientGroup(Guid userID, List<Guid> groupIDs)
        {
            return LoadAccessAdmins(userID, groupIDs).SelectMany(a => a.ManagedClientGroups)
                .GroupBy(g => g.ID, StringComparer.OrdinalIgnoreCase).Select(g => g.First()).ToList();
        }

        /// <summary>
        /// IDs of the client groups the admin may access, directly or through its AD groups: every group when one
        /// of the entries has GroupRole All (or is the built-in Admin), else the managed groups and their children.
        /// </summary>
        public List<Guid> GetAllAccessGroups(Guid adminID, List<Guid> groupIDs)
        {
            Guid[] ids = AccessEntries(adminID, groupIDs);
            using (IDbConnection connection = DataAccessHelper.OpenConnection())
            {
                bool isAll = connection.ExecuteScalar<bool>(
                    "SELECT EXISTS (SELECT 1 FROM \"AdminInfo\" WHERE \"x_ID\" = ANY(@IDs) AND \"IsEnabled\" " +
                    "AND (\"GroupRole\" = @All OR lower(\"UserName\") = 'admin'))",
                    new { IDs = ids, All = (int)GroupRoleEnum.All });
                if (isAll)
                {
                    return connection.Query<Guid>("SELECT \"ID\" FROM \"ClientGroupInfo\"").ToList();
                }
                return connection.Query<Guid>(
                    "WITH RECURSIVE g (\"ID\") AS (SELECT \"GroupID\" FROM \"AdminClientGroup\" WHERE \"AdminID\" = ANY(@IDs) " +
                    "UNION SELECT c.\"ID\" FROM \"ClientGroupInfo\" c JOIN g ON c.\"PID\" = g.\"ID\") SELECT \"ID\" FROM g",
                    new { IDs = ids }).ToList();
            }
        }

        /// <summary>
        /// Creates the admin and returns its ID. A domain account or AD group is looked up in the directory
        /// with the given query account (null, null for a local account), which gives its ID (objectGUID), name
        /// and display name. A local account is created without a password (it cannot log on until
        /// ModifyAdminPassword sets one). May throw COMException.
        /// </summary>
        public Guid CreateAdmin(AdminInfo adminInfo, string domainAdminName, string domainAdminPassword)
        {
            if (!Utility.VerifyUserName(adminInfo.UserName))
            {
                throw new Exception(GlobalStrings.InvalidUserName_Message);
            }
            string account, domain;
            if (Utility.IsDomainUser(adminInfo.UserName, out account, out domain))
            {
                using (ADHelper ad = new ADHelper(ClientHostInfo.GetDomain(), domainAdminName, domainAdminPassword))
                {
                    ADUser user = ad.GetAccountByName(adminInfo.UserName, adminInfo.IsADGroup);
                    adminInfo.x_ID = user.ObjectID;
                    adminInfo.UserName = user.Name;
                    adminInfo.FullName = user.DisplayName;
                }
            }
            else
            {
                adminInfo.x_ID = Guid.NewGuid();
                adminInfo.IsADGroup = false;
            }
            using (IDbConnection connection = DataAccessHelper.OpenConnection())
            using (IDbTransaction transaction = connection.BeginTransaction())
            {
                InsertAdmin(connection, adminInfo);
                transaction.Commit();
            }
            UserCache.Current.UpdateUserGroups(adminInfo, GetAllAccessGroups(adminInfo.x_ID, null));
            LogAdminEvent(AdminEventCategoryEnum.Admin, AdminEventEnum.Admin_Add,
                String.Format("Add admin. User name: {0}.", adminInfo.UserName));
            return adminInfo.x_ID;
        }

        /// <summary>
        /// Adds the domain accounts and AD groups in the list as the console chose them from the directory (x_ID is
        /// the objectGUID), skipping those already admins. Returns true when cancelEvent stopped it before the end.
        /// </summary>
        public bool BatchCreateAdmin(List<AdminInfo> adminList, ManualResetEvent cancelEvent)
        {
            int added = 0;
            bool isCanceled = false;
            using (IDbConnection connection = DataAccessHelper.OpenConnection())
            {
                foreach (AdminInfo adminInfo in adminList)
                {
                    if (cancelEvent.WaitOne(0))
                    {
                        isCanceled = true;
                        break;
                    }
                    bool exists = connection.ExecuteScalar<bool>(
                        "SELECT EXISTS (SELECT 1 FROM \"AdminInfo\" WHERE \"x_ID\" = @ID OR lower(\"UserName\") = lower(@UserName))",
                        new { ID = adminInfo.x_ID, adminInfo.UserName });
                    if (exists)
                    {
                        continue;
                    }
                    using (IDbTransaction transaction = connection.BeginTransaction())
                    {
                        InsertAdmin(connection, adminInfo);
                        transaction.Commit();
                    }
                    UserCache.Current.UpdateUserGroups(adminInfo, GetAllAccessGroups(adminInfo.x_ID, null));
                    added++;
                }
            }
            LogAdminEvent(AdminEventCategoryEnum.Admin, AdminEventEnum.Admin_Add,
                String.Format("Import domain accounts. Added: {0} of {1}{2}.", added, adminList.Count, isCanceled ? " (canceled)" : ""));
            return isCanceled;
        }

        /// <summary>
        /// Saves the changed admin (not its password). Throws ChangeConflictException when the row is gone.
        /// </summary>
        public void ModifyAdmin(AdminInfo adminInfo)
        {
            using (IDbConnection connection = DataAccessHelper.OpenConnection())
            using (IDbTransaction transaction = connection.BeginTransaction())
            {
                int rows = connection.Execute(
                    "UPDATE \"AdminInfo\" SET \"UserName\" = @UserName, \"FullName\" = @FullName, \"IsEnabled\" = @IsEnabled, " +
                    "\"Permission\" = @Permission, \"Role\" = @Role, \"GroupRole\" = @GroupRole WHERE \"x_ID\" = @x_ID",
                    AdminParameters(adminInfo), transaction);
                if (rows == 0)
                {
                    throw new ChangeConflictException(GlobalStrings.NotExistsAdmin_Message);
                }
                SaveManagedGroups(connection, adminInfo);
                transaction.Commit();
            }
            LogAdminEvent(AdminEventCategoryEnum.Admin, AdminEventEnum.Admin_Edit,
                String.Format("Modify admin. User name: {0}.", adminInfo.UserName));
        }

        /// <summary>
        /// Deletes the admin.
        /// </summary>
        public void RemoveAdmin(AdminInfo adminInfo)
        {
            BatchRemoveAdmin(new List<AdminInfo> { adminInfo });
        }

        /// <summary>
        /// Deletes the admins in the list; none when one of them is the built-in Admin.
        /// </summary>
        public void BatchRemoveAdmin(List<AdminInfo> adminList)
        {
            Guid[] ids = adminList.Select(a => a.x_ID).ToArray();
            List<string> names;
            using (IDbConnection connection = DataAccessHelper.OpenConnection())
            {
                if (connection.ExecuteScalar<bool>(
                    "SELECT EXISTS (SELECT 1 FROM \"AdminInfo\" WHERE \"x_ID\" = ANY(@IDs) AND lower(\"UserName\") = 'admin')",
                    new { IDs = ids }))
                {
                    throw new Exception(GlobalStrings.DeleteDefaultAdmin_Message);
                }
                names = connection.Query<string>(
                    "DELETE FROM \"AdminInfo\" WHERE \"x_ID\" = ANY(@IDs) RETURNING \"UserName\"", new { IDs = ids }).ToList();
            }
            if (names.Count > 0)
            {
                LogAdminEvent(AdminEventCategoryEnum.Admin, AdminEventEnum.Admin_Remove,
                    String.Format("Remove admin. User name: {0}.", String.Join(", ", names)));
            }
        }

        /// <summary>
        /// Enables or disables the admin. Throws ChangeConflictException when the row is gone.
        /// </summary>
        public void EnableAdmin(AdminInfo adminInfo, bool isEnable)
        {
            string userName;
            using (IDbConnection connection = DataAccessHelper.OpenConnection())
            {
                userName = connection.QueryFirstOrDefault<string>(
                    "UPDATE \"AdminInfo\" SET \"IsEnabled\" = @IsEnabled WHERE \"x_ID\" = @ID RETURNING \"UserName\"",
                    new { IsEnabled = isEnable, ID = adminInfo.x_ID });
            }
            if (userName == null)
            {
                throw new ChangeConflictException(GlobalStrings.NotExistsAdmin_Message);
            }
            LogAdminEvent(AdminEventCategoryEnum.Admin, AdminEventEnum.Admin_Edit,
                String.Format("{0} admin. User name: {1}.", isEnable ? "Enable" : "Disable", userName));
        }

        /// <summary>
        /// Checks the old password and sets the new one; returns the admin, or null for a domain account or AD
        /// group (its password is the directory's). An account without a password (just created) takes an empty
        /// old password. Throws ChangeConflictException when the admin is gone.
        /// </summary>
        public AdminInfo ModifyAdminPassword(Guid adminID, string oldPassword, string newPassword)
        {
            AdminInfo adminInfo;
            using (IDbConnection connection = DataAccessHelper.OpenConnection())
            {
                adminInfo = LoadAdmins(connection, AdminSelect + "WHERE \"x_ID\" = @ID", new { ID = adminID }).FirstOrDefault();
                if (adminInfo == null)
                {
                    throw new ChangeConflictException(GlobalStrings.NotExistsAdmin_Message);
                }
                string account, domain;
                if (adminInfo.IsADGroup || Utility.IsDomainUser(adminInfo.UserName, out account, out domain))
                {
                    return null;
                }
                if (String.IsNullOrEmpty(newPassword))
                {
                    throw new Exception("The new password cannot be empty.");
                }
                bool isOldRight = connection.ExecuteScalar<bool>(
                    "SELECT CASE WHEN \"Password\" IS NULL THEN coalesce(@Old, '') = '' " +
                    "ELSE \"Password\" = crypt(coalesce(@Old, ''), \"Password\") END FROM \"AdminInfo\" WHERE \"x_ID\" = @ID",
                    new { Old = oldPassword, ID = adminID });
                if (!isOldRight)
                {
                    throw new Exception("The old password is incorrect.");
                }
                connection.Execute("UPDATE \"AdminInfo\" SET \"Password\" = crypt(@New, gen_salt('bf')) WHERE \"x_ID\" = @ID",
                    new { New = newPassword, ID = adminID });
            }
            LogAdminEvent(AdminEventCategoryEnum.Admin, AdminEventEnum.Admin_Edit,
                String.Format("Modify admin password. User name: {0}.", adminInfo.UserName));
            return adminInfo;
        }

        /// <summary>
        /// The admin these credentials log on as, with Groups (its AD groups) filled. A local account's
        /// password is checked against the stored hash; a domain account ("DOMAIN\user" or "user@domain") logs on
        /// to the directory with the password and is an admin itself or through its AD groups. A wrong name or
        /// password, or a disabled account, throws AuthenticationException; a directory failure COMException.
        /// isLocalLogon is not used.
        /// </summary>
        public AdminInfo AdminLogon(string userName, string password, string clientIP, bool isLocalLogon)
        {
            string account, domain;
            AdminInfo adminInfo;
            if (Utility.IsDomainUser(userName, out account, out domain))
            {
                adminInfo = DomainLogon(userName, password, domain);
            }
            else
            {
                using (IDbConnection connection = DataAccessHelper.OpenConnection())
                {
                    adminInfo = LoadAdmins(connection, AdminSelect +
                        "WHERE lower(\"UserName\") = lower(@UserName) AND NOT \"IsADGroup\" AND \"Password\" IS NOT NULL " +
                        "AND \"Password\" = crypt(@Password, \"Password\")",
                        new { UserName = account, Password = password ?? string.Empty }).FirstOrDefault();
                }
                if (adminInfo == null)
                {
                    throw new AuthenticationException(LogonFailedMessage);
                }
                adminInfo.Groups = new List<Guid>();
            }
            if (!adminInfo.IsEnabled)
            {
                throw new AuthenticationException(String.Format("The account {0} is disabled.", userName));
            }
            new BusinessFacade(userName, clientIP).LogAdminEvent(AdminEventCategoryEnum.NoneEvent, AdminEventEnum.Admin_Logon,
                String.Format("Admin logon. User name: {0}.", userName));
            return adminInfo;
        }

        /// <summary>
        /// Stores the domain query account (password encrypted) when isSave is true.
        /// </summary>
        public void SetDomainAdmin(string name, string password, bool isSave)
        {
            if (!isSave)
            {
                return;
            }
            using (IDbConnection connection = DataAccessHelper.OpenConnection())
            using (IDbTransaction transaction = connection.BeginTransaction())
            {
                SaveSetting(connection, DomainAdminNameSetting, name);
                SaveSetting(connection, DomainAdminPasswordSetting, new AESEncryption().Encrypt(password));
                transaction.Commit();
            }
            LogAdminEvent(AdminEventCategoryEnum.Admin, AdminEventEnum.Admin_DomainAccount,
                String.Format("Set domain query account. User name: {0}.", name));
        }

        /// <summary>
        /// Reads the stored domain query account (empty strings when there is none). Throws
        /// CryptographicException when the password cannot be decrypted.
        /// </summary>
        public void GetDomainAdmin(out string name, out string password)
        {
            Dictionary<string, string> settings;
            using (IDbConnection connection = DataAccessHelper.OpenConnection())
            {
                settings = connection.Query<(string Name, string Value)>(
                    "SELECT \"Name\", \"Value\" FROM \"SystemSetting\" WHERE \"Name\" IN (@N, @P)",
                    new { N = DomainAdminNameSetting, P = DomainAdminPasswordSetting }).ToDictionary(s => s.Name, s => s.Value);
            }
            settings.TryGetValue(DomainAdminNameSetting, out name);
            settings.TryGetValue(DomainAdminPasswordSetting, out password);
            name = name ?? string.Empty;
            password = new AESEncryption().Decrypt(password ?? string.Empty);
        }

        /// <summary>
        /// Deletes the stored domain query account.
        /// </summary>
        public void RemoveDomainAdmin(string name)
        {
            using (IDbConnection connection = DataAccessHelper.OpenConnection())
            {
                connection.Execute("DELETE FROM \"SystemSetting\" WHERE \"Name\" IN (@N, @P)",
                    new { N = DomainAdminNameSetting, P = DomainAdminPasswordSetting });
            }
            LogAdminEvent(AdminEventCategoryEnum.Admin, AdminEventEnum.Admin_DomainAccount,
                String.Format("Remove domain query account. User name: {0}.", name));
        }

        /// <summary>
        /// Logs on to the directory as the domain user and finds its admin entry: its own, or one made from the
        /// enabled AD group entries it is a member of (rights, roles and groups joined).
        /// </summary>
        private AdminInfo DomainLogon(string userName, string password, string domain)
        {
            ADUser user;
            List<Guid> groupIDs;
            using (ADHelper ad = new ADHelper(domain, userName, password))
            {
                // Reading the account binds with the user's own password.
                user = ad.GetAccountByName(userName, false);
                groupIDs = ad.GetGroupIDsOfUser(userName);
            }
            AdminInfo own = GetAdminByUserID(user.ObjectID);
            if (own != null)
            {
                own.Groups = groupIDs;
                return own;
            }
            List<AdminInfo> groups = LoadAccessAdmins(Guid.Empty, groupIDs).Where(a => a.IsADGroup).ToList();
            if (groups.Count == 0)
            {
                throw new AuthenticationException(LogonFailedMessage);
            }
            return new AdminInfo
            {
                x_ID = user.ObjectID,
                UserName = user.Name,
                FullName = user.DisplayName,
                IsEnabled = true,
                Permission = groups.Aggregate(0L, (p, g) => p | g.Permission),
                Role = GetUserRole(Guid.Empty, groupIDs),
                GroupRole = groups.Any(g => g.GroupRole == GroupRoleEnum.All) ? GroupRoleEnum.All : GroupRoleEnum.Specified,
                ManagedClientGroups = GetUserManagedClientGroup(Guid.Empty, groupIDs),
                Groups = groupIDs
            };
        }

        /// <summary>
        /// The enabled admin entries of the user and of its AD groups.
        /// </summary>
        private List<AdminInfo> LoadAccessAdmins(Guid userID, List<Guid> groupIDs)
        {
            using (IDbConnection connection = DataAccessHelper.OpenConnection())
            {
                return LoadAdmins(connection, AdminSelect + "WHERE \"x_ID\" = ANY(@IDs) AND \"IsEnabled\"",
                    new { IDs = AccessEntries(userID, groupIDs) });
            }
        }

        private static Guid[] AccessEntries(Guid userID, List<Guid> groupIDs)
        {
            return new[] { userID }.Concat(groupIDs ?? new List<Guid>()).ToArray();
        }

        /// <summary>
        /// The admins the query gives, each with its ManagedClientGroups.
        /// </summary>
        private static List<AdminInfo> LoadAdmins(IDbConnection connection, string sql, object parameters)
        {
            List<AdminInfo> admins = connection.Query<AdminInfo>(sql, parameters).ToList();
            ILookup<Guid, Guid> managed = connection.Query<(Guid AdminID, Guid GroupID)>(
                "SELECT \"AdminID\", \"GroupID\" FROM \"AdminClientGroup\" WHERE \"AdminID\" = ANY(@IDs)",
                new { IDs = admins.Select(a => a.x_ID).ToArray() }).ToLookup(r => r.AdminID, r => r.GroupID);
            foreach (AdminInfo admin in admins)
            {
                admin.ManagedClientGroups = managed[admin.x_ID].Select(g => new ClientGroup(g.ToString().ToUpperInvariant())).ToList();
            }
            return admins;
        }

        private static void InsertAdmin(IDbConnection connection, AdminInfo adminInfo)
        {
            if (connection.ExecuteScalar<bool>(
                "SELECT EXISTS (SELECT 1 FROM \"AdminInfo\" WHERE lower(\"UserName\") = lower(@UserName))", new { adminInfo.UserName }))
            {
                throw new Exception("The user name already exists.");
            }
            connection.Execute(
                "INSERT INTO \"AdminInfo\" (\"x_ID\", \"UserName\", \"FullName\", \"IsADGroup\", \"IsEnabled\", \"Permission\", \"Role\", \"GroupRole\") " +
                "VALUES (@x_ID, @UserName, @FullName, @IsADGroup, @IsEnabled, @Permission, @Role, @GroupRole)",
                AdminParameters(adminInfo));
            SaveManagedGroups(connection, adminInfo);
        }

        private static object AdminParameters(AdminInfo adminInfo)
        {
            return new
            {
                adminInfo.x_ID,
                adminInfo.UserName,
                adminInfo.FullName,
                adminInfo.IsADGroup,
                adminInfo.IsEnabled,
                adminInfo.Permission,
                Role = (int)adminInfo.Role,
                GroupRole = (int)adminInfo.GroupRole
            };
        }

        /// <summary>
        /// Replaces the stored managed groups with ManagedClientGroups (those that exist); null keeps them.
        /// </summary>
        private static void SaveManagedGroups(IDbConnection connection, AdminInfo adminInfo)
        {
            if (adminInfo.ManagedClientGroups == null)
            {
                return;
            }
            Guid[] groupIDs = adminInfo.ManagedClientGroups.Select(g =>
            {
                Guid id;
                return Guid.TryParse(g.ID, out id) ? id : Guid.Empty;
            }).ToArray();
            connection.Execute("DELETE FROM \"AdminClientGroup\" WHERE \"AdminID\" = @ID", new { ID = adminInfo.x_ID });
            connection.Execute(
                "INSERT INTO \"AdminClientGroup\" (\"AdminID\", \"GroupID\") SELECT @ID, \"ID\" FROM \"ClientGroupInfo\" WHERE \"ID\" = ANY(@Groups)",
                new { ID = adminInfo.x_ID, Groups = groupIDs });
        }

        private static void SaveSetting(IDbConnection connection, string name, string value)
        {
            connection.Execute(
                "INSERT INTO \"SystemSetting\" (\"Name\", \"Value\") VALUES (@Name, @Value) " +
                "ON CONFLICT (\"Name\") DO UPDATE SET \"Value\" = EXCLUDED.\"Value\"",
                new { Name = name, Value = value });
        }
    }
}
