using System;
using System.Collections.Generic;
using System.Threading;
using System.Web.Services.Protocols;
using Dapper;
using DALRITRO.Server.Business;
using DALRITRO.Server.DataAccess;
using DALRITRO.Server.Model;
using SC.Common;
using SC.Common.SCHelper;
using Xunit;

namespace DALRITRO.Server.WindowsService.Tests
{
    /// <summary>
    /// Console logon, sessions and admin accounts (#9), through the SCWebService web methods against scdb_test.
    /// Each test makes its own admins, named with a new Guid.
    /// </summary>
    public class AdminTests
    {
        /// <summary>
        /// The group every test admin is given to manage; ManagedGroups_... and RemoveAdmin_...
        /// check access to it through UserCache.
        /// </summary>
        private static readonly Guid UngroupedGroupID = new Guid("484C2AD5-9588-44E8-9739-5EF5A515F95F");
        private readonly SCWebService _service = new SCWebService();
        /// <summary>
        /// Every web method here is called as this session, which holds rights the limited admin
        /// lacks (see the SAPassword check). It is made per test, since xUnit builds a new instance
        /// of the class for each test.
        /// </summary>
        private readonly string _adminSession = Session.Current.CreateSession("Admin", new Guid("77070BBE-A6C4-47B3-A61E-DEC2156F298A"), -1, new List<Guid>(), "127.0.0.1");

        /// <summary>
        /// Makes a local admin with the rights and password given, as the console does (CreateAdmin, then
        /// ModifyAdminPassword from the empty password).
        /// </summary>
        private AdminInfo CreateLocalAdmin(long permission, string password)
        {
            // "t" plus 32 hex digits is unique per call, so tests sharing scdb_test never clash,
            // and the first test's log query matches only this admin's rows.
            var admin = new AdminInfo
            {
                UserName = "t" + Guid.NewGuid().ToString("N"),
                IsEnabled = true,
                Permission = permission,
                Role = AdminRoleEnum.Group,
                GroupRole = GroupRoleEnum.Specified,
                ManagedClientGroups = new List<ClientGroup> { new ClientGroup(UngroupedGroupID.ToString()) }
            };
            // The returned ID is stored on the object because ModifyAdmin, EnableAdmin and
            // RemoveAdmin take the whole AdminInfo.
            admin.x_ID = _service.CreateAdmin(_adminSession, admin);
            // A new admin starts with the empty password, so "" is the old password here.
            _service.ModifyAdminPassword(_adminSession, admin.x_ID, "", password, false);
            return admin;
        }

        private string Logon(AdminInfo admin, string password)
        {
            // A null console version passes the version gate. The last argument fills {0} of the
            // listener template.
            return _service.AdminLogon(admin.UserName, password, null, "10.0.0.9").SessionID;
        }

        [Fact]
        public void AdminLogon_RightPasswordGivesASessionUntilLogoff_WrongOneIsRefused()
        {
            AdminInfo admin = CreateLocalAdmin(0, "Pass#1");

            // A wrong password is refused with number 1000, the same number a missing right gets.
            var ex = Assert.Throws<SoapException>(() => Logon(admin, "wrong"));
            Assert.Equal(1000, TestSupport.ErrorNumber(ex));
            // The upper-cased name still logs on, so the name match ignores case.
            AdminLoginResponse response = _service.AdminLogon(admin.UserName.ToUpperInvariant(), "Pass#1", null, "10.0.0.9");
            Assert.Equal(admin.x_ID, response.Admin.x_ID);
            Assert.True(_service.TestService(response.SessionID));

            _service.AdminLogoff(response.SessionID);
            Assert.False(_service.TestService(response.SessionID));
            using (var connection = DataAccessHelper.OpenConnection())
            {
                // Exactly two rows, logon then logoff in x_ID order, so the refused attempt writes
                // no row matching this pattern. The description ends with the upper-cased name and
                // a period.
                Assert.Equal(new[] { (int)AdminEventEnum.Admin_Logon, (int)AdminEventEnum.Admin_Logoff }, connection.Query<int>(
                    "SELECT \"Event\" FROM \"AdminLogInfo\" WHERE \"Description\" LIKE @Text ORDER BY \"x_ID\"",
                    new { Text = "Admin log%" + admin.UserName.ToUpperInvariant() + "." }));
            }
        }

        [Fact]
        public void AdminLogon_TheVersionGateRefusesAnotherConsoleVersion_AndTakesAListenerAddress()
        {
            // 1007 comes back here, not the wrong-password 1000.
            var ex = Assert.Throws<SoapException>(() => _service.AdminLogon("Admin", "x", "0.0.0.1", "10.0.0.9"));
            Assert.Equal(1007, TestSupport.ErrorNumber(ex));

            AdminInfo admin = CreateLocalAdmin(0, "Pass#1");
            // {0} is replaced by the address passed last, 10.0.0.9.
            Assert.Equal("http://10.0.0.9:8733/Listener/", _service.AdminLogon(admin.UserName, "Pass#1", "http://{0}:8733/Listener/", "10.0.0.9").ListenerAddress);
        }

        [Fact]
        public void ChangeFlags_ReachTheOtherSessionsWhileSessionsComeAndGo()
        {
            // This session is never destroyed, so it must still get the flag set below.
            string other = Session.Current.CreateSession("t", Guid.NewGuid(), 0, new List<Guid>(), "10.0.0.7");
            // Sessions end while a change is told to all of them (bounded: 20000 of each).
            var churn = new Thread(() =>
            {
                for (int i = 0; i < 20000; i++)
                {
                    Session.Current.DestroySession(Session.Current.CreateSession("t", Guid.NewGuid(), 0, new List<Guid>(), "10.0.0.7"));
                }
            });
            churn.Start();
            // The loop stops once the churn thread ends, so the notify calls overlap session
            // creation and removal instead of running after it.
            for (int i = 0; i < 20000 && churn.IsAlive; i++)
            {
                Session.Current.SetNotifyDataType(_adminSession, NotifyDataTypeEnum.RefreshClient);
            }
            // Join first, so no session change is still in flight at the asserts.
            churn.Join();

            // The first read has the RefreshClient bit. The second read gives None, so reading
            // clears the flags.
            Assert.Equal(NotifyDataTypeEnum.RefreshClient, _service.GetNotifyDataType(other) & NotifyDataTypeEnum.RefreshClient);
            Assert.Equal(NotifyDataTypeEnum.None, _service.GetNotifyDataType(other));
        }

        [Fact]
        public void LimitedAdmin_IsRefusedACallItHasNoRightTo()
        {
            // Only the ViewInformation bit is set.
            AdminInfo admin = CreateLocalAdmin(1L << (int)FunctionEnum.ViewInformation, "Pass#1");
            string session = Logon(admin, "Pass#1");

            // A missing right is refused with the UnauthorizedAccess message and number 1000.
            var ex = Assert.Throws<SoapException>(() => _service.SetDomainAdmin(session, "CORP\\x", "", true));
            Assert.Equal(GlobalStrings.UnauthorizedAccess_Message, ex.Message);
            Assert.Equal(1000, TestSupport.ErrorNumber(ex));
            string[] path = { @"C:\x.exe" };
            // Each of the three "to all policy" adds is refused the same way.
            foreach (Action call in new Action[] { () => _service.AddIgnoreObjectToAllPolicy(session, path),
                () => _service.AddExclusionObjectToAllPolicy(session, path), () => _service.AddMELRETROExclusionToAllPolicy(session, path) })
            {
                Assert.Equal(GlobalStrings.UnauthorizedAccess_Message, Assert.Throws<SoapException>(call).Message);
            }

            // The database password goes only to an admin who may change the database settings.
            Assert.Null(_service.GetSystemSettingInfo(session).DatabaseSetting.SAPassword);
            Assert.NotNull(_service.GetSystemSettingInfo(_adminSession).DatabaseSetting.SAPassword);
        }

        [Fact]
        public void ModifyAdmin_EndsTheSessionAndTheNewRightsComeWithTheNextLogon()
        {
            AdminInfo admin = CreateLocalAdmin(0, "Pass#1");
            string session = Logon(admin, "Pass#1");

            admin.Permission = 1L << (int)FunctionEnum.ManageAdmin;
            _service.ModifyAdmin(_adminSession, admin);

            // Changing an admin ends its open session, so the old rights are not kept. The new
            // permission arrives with the next logon.
            Assert.False(_service.TestService(session));
            Assert.Equal(admin.Permission, _service.AdminLogon(admin.UserName, "Pass#1", null, "10.0.0.9").Admin.Permission);
        }

        [Fact]
        public void EnableAdmin_DisabledAdminLosesItsSessionAndCannotLogOn()
        {
            AdminInfo admin = CreateLocalAdmin(0, "Pass#1");
            string session = Logon(admin, "Pass#1");

            // Disabling ends the session and blocks logon. Re-enabling lets the same password log
            // on again.
            _service.EnableAdmin(_adminSession, admin, false);
            Assert.False(_service.TestService(session));
            Assert.Throws<SoapException>(() => Logon(admin, "Pass#1"));

            _service.EnableAdmin(_adminSession, admin, true);
            Assert.NotNull(Logon(admin, "Pass#1"));
        }

        [Fact]
        public void ModifyAdminPassword_NeedsTheOldPasswordAndTheNewOneLogsOn()
        {
            AdminInfo admin = CreateLocalAdmin(0, "Pass#1");
            string session = Logon(admin, "Pass#1");

            // A wrong old password is refused even when the call comes from the admin session.
            Assert.Throws<SoapException>(() => _service.ModifyAdminPassword(_adminSession, admin.x_ID, "bad", "Pass#2", true));
            _service.ModifyAdminPassword(_adminSession, admin.x_ID, "Pass#1", "Pass#2", true);

            // A password change also ends the admin's open session.
            Assert.False(_service.TestService(session));
            Assert.Throws<SoapException>(() => Logon(admin, "Pass#1"));
            Assert.NotNull(Logon(admin, "Pass#2"));
        }

        [Fact]
        public void RemoveAdmin_DropsItFromTheListAndEndsItsSessions()
        {
            AdminInfo admin = CreateLocalAdmin(0, "Pass#1");
            string session = Logon(admin, "Pass#1");
            // Permission == 0 checks that the list carries the stored rights, not only the ID.
            Assert.Contains(_service.GetAdminList(_adminSession), a => a.x_ID == admin.x_ID && a.Permission == 0);

            _service.RemoveAdmin(_adminSession, admin);

            Assert.False(_service.TestService(session));
            Assert.DoesNotContain(_service.GetAdminList(_adminSession), a => a.x_ID == admin.x_ID);
            // Removal also drops the admin's group access from UserCache.
            Assert.False(UserCache.Current.CanAccessGroup(admin.x_ID, UngroupedGroupID));
            // Only UserName "admin" is given, with no ID, and the call is still refused as the
            // default admin.
            var ex = Assert.Throws<SoapException>(() => _service.RemoveAdmin(_adminSession, new AdminInfo { UserName = "admin" }));
            Assert.Equal(GlobalStrings.DeleteDefaultAdmin_Message, ex.Message);
        }

        [Fact]
        public void ManagedGroups_AreStoredAndGiveAccessToThoseGroupsOnly()
        {
            AdminInfo admin = CreateLocalAdmin(0, "Pass#1");

            Assert.True(UserCache.Current.CanAccessGroup(admin.x_ID, UngroupedGroupID));
            Assert.False(UserCache.Current.isAllGroupsRole(admin.x_ID));
            // The root group (RootGroupID in AgentTests) is not reachable through the ungrouped
            // group alone.
            Assert.False(UserCache.Current.CanAccessGroup(admin.x_ID, new Guid("00B9C1A1-41D3-4BD9-90CF-4F06498EF0C1")));
            // The IDs are compared ignoring case, as the stored string may differ in case from
            // Guid.ToString.
            Assert.Equal(UngroupedGroupID.ToString(), new BusinessFacade().GetAdminByUserID(admin.x_ID).ManagedClientGroups[0].ID, true);
        }

        [Fact]
        public void BatchCreateAdmin_StopsWhenCanceled()
        {
            var entry = new AdminInfo { x_ID = Guid.NewGuid(), UserName = "CORP\\t" + Guid.NewGuid().ToString("N"), IsEnabled = true };

            // The event is already set, so the batch sees the cancel before storing anything. It
            // still returns true, and the entry is never written.
            Assert.True(new BusinessFacade().BatchCreateAdmin(new List<AdminInfo> { entry }, new ManualResetEvent(true)));
            Assert.Null(new BusinessFacade().GetAdminByUserID(entry.x_ID));
        }

        [Fact]
        public void SetDomainAdmin_StoresTheAccountWithItsPasswordEncrypted()
        {
            // A new key each run, so the DoesNotContain check cannot match an older row.
            string key = "Query#" + Guid.NewGuid();
            // The password travels AES-encrypted under the key SHA1AlgorithmWithSalt derives from
            // this session ID, the same session then passed to SetDomainAdmin.
            string sent = new AESEncryption().Encrypt(key, new Hash().SHA1AlgorithmWithSalt(_adminSession));
            try
            {
                _service.SetDomainAdmin(_adminSession, "CORP\\Administrator", sent, true);
                Assert.Equal("CORP\\Administrator", _service.GetDomainAdminName(_adminSession));
                using (var connection = DataAccessHelper.OpenConnection())
                {
                    // The stored value must not hold the plain text.
                    Assert.DoesNotContain(key, connection.QuerySingle<string>("SELECT \"Value\" FROM \"SystemSetting\" WHERE \"Name\" = 'DomainAdminPassword'"));
                }
                string name, password;
                // GetDomainAdmin gives the plain password back.
                new BusinessFacade().GetDomainAdmin(out name, out password);
                Assert.Equal(key, password);
            }
            finally
            {
                // The domain account is a shared setting, so it is removed even when an assertion
                // fails.
                _service.RemoveDomainAdmin(_adminSession);
            }
            Assert.Equal("", _service.GetDomainAdminName(_adminSession));
        }
    }

    /// <summary>
    /// Writes the exe.config that every session check reads (the console session timeout), so it runs alone.
    /// </summary>
    [CollectionDefinition("ConsoleSessionTimeout", DisableParallelization = true)]
    public class ConsoleSessionTimeoutCollection
    {
    }

    /// <summary>
    /// Joins the collection with DisableParallelization, so no other test runs alongside it.
    /// </summary>
    [Collection("ConsoleSessionTimeout")]
    public class ConsoleSessionTimeoutTests
    {
        private readonly SCWebService _service = new SCWebService();
        private readonly string _adminSession = Session.Current.CreateSession("Admin", new Guid("77070BBE-A6C4-47B3-A61E-DEC2156F298A"), -1, new List<Guid>(), "127.0.0.1");

        [Fact]
        public void ConsoleSessionTimeout_IsStoredAndAnIdleSessionExpires()
        {
            // The old value is restored in finally, so the setting is left as found.
            int old = _service.GetConsoleSessionTimeout(_adminSession);
            try
            {
                _service.SetConsoleSessionTimeout(_adminSession, old + 60);
                Assert.Equal(old + 60, _service.GetConsoleSessionTimeout(_adminSession));
            }
            finally
            {
                _service.SetConsoleSessionTimeout(_adminSession, old);
            }

            // Last access is set one second past the timeout, in seconds: with old at 1200 it is
            // 1201 seconds back.
            Session.Current.GetSessionByID(_adminSession).LastAccessTime = DateTime.Now.AddSeconds(-old - 1);
            // The expired session is removed, so the lookup returns null.
            Session.Current.JudgeExpiredSession();
            Assert.Null(Session.Current.GetSessionByID(_adminSession));
        }
    }
}
