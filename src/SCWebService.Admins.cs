/*
 * Web methods for console administrators: logging on and off, enabling or disabling admin records,
 * changing passwords, setting or clearing the stored domain query account, and syncing
 * domain-backed admin records with Active Directory. Most public methods follow one shape. They
 * validate the session ID through Session.Current and usually require the built-in "Admin" account
 * or the ManageAdmin permission. They do the work through a BusinessFacade created for the
 * caller's name and IP, then update shared session state, such as removed sessions or a
 * RefreshAdmin notice. Failures are logged and turned into SOAP faults by
 * WebServiceHelper.RaiseException: MyException numbers pass through, and a set of SQL connection
 * errors is folded into one connection-failed code. AdminLogon creates the session ID that the
 * other web methods validate, and two private helpers compare admin records and run an external
 * tool over a temporary file.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Data.Linq;
using System.Data.SqlClient;
using System.Web.Services;
using System.Web.Services.Protocols;
using System.IO;
using System.Diagnostics;
using System.Linq;
using System.Linq.Expressions;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Security.Authentication;
using System.Security.Cryptography;
using System.Text;
using System.Xml.Serialization;

using SC.Common;
using SC.Common.SCHelper;
using DALRITRO.Server.Business;
using DALRITRO.Server.Business.Software;
using DALRITRO.Server.Business.Software.Patch;
using DALRITRO.Server.Business.GroupPolicy;
using DALRITRO.Server.Business.Licensing;
using DALRITRO.Server.AdContainer;
using DALRITRO.Server.DataAccess;
using DALRITRO.Server.Model;
using DALRITRO.Server.WindowsService;

namespace DALRITRO.Server.WindowsService
{
    public partial class SCWebService : WebService
    {
        #region Admin Web Methods

        /// <summary>
        /// Receive client side requests to synchronize admins which are domain user or domain group, with data in DB.
        /// And return the admin list who are updated or removed.
        /// </summary>
        /// <param name="sessionID">The ID of session.</param>
        [WebMethod]
        public List<AdminInfo> SyncAdminList(string sessionID)
        {
            // Every failure below, including the plain Exception thrown for denied access or a
            // server outside a domain, ends in one of the catch blocks at the end of the method
            // and reaches the client as a SOAP fault; only a MyException keeps its number.
            try
            {
                // check session
                string clientIP, userName;
                AdminPermission adminPermission;
                // ValidateSession fills in the caller's IP, name and permission set from the
                // session; a false result sends the client the SessionIDExpired code.
                if (!WindowsService.Session.Current.ValidateSession(sessionID, out clientIP, out userName, out adminPermission))
                {
                    // Session expired
                    throw new MyException(GlobalStrings.SessionTimeout_Message, (int)ServerErrorCodes.SessionIDExpired);
                }

                // The built-in account named Admin, compared ignoring case and culture, passes
                // without a permission check; any other caller needs ManageAdmin.
                if (!String.Equals(userName, "Admin", StringComparison.InvariantCultureIgnoreCase) &&
                    !adminPermission.HasPermission(FunctionEnum.ManageAdmin) 
                    )
                {
                    throw new Exception(GlobalStrings.UnauthorizedAccess_Message);
                }

                // Syncing needs a domain to query, so a server outside one stops here with a fault
                // that carries no error number.
                if (!AppHelper.ServerIsInDomain)
                {
                    throw new Exception(GlobalStrings.ServerNotInDomain2_Message);
                }

                string queryActUserName, queryActUserPassword;
                // GetDomainAdminInfo, another member of this partial class, supplies the query
                // account for this session; an empty name gives code 1008, the same code used just
                // below when the account fails validation.
                this.GetDomainAdminInfo(sessionID, out queryActUserName, out queryActUserPassword);
                if (String.IsNullOrEmpty(queryActUserName))
                {
                    throw new MyException(GlobalStrings.DomainAdminMissing2_Message
                        , 1008);
                }

                string domainName, userOrGroup;
                // The return value is not used; the call is made for domainName, which
                // ValidateDomainQueryAccount then receives along with the query account's name and
                // password.
                Utility.IsDomainUser(queryActUserName, out userOrGroup, out domainName);
                if (!ADHelper.ValidateDomainQueryAccount(
                    ClientHostInfo.GetDomain(), queryActUserName, queryActUserPassword, domainName))
                { 
                    throw new MyException(GlobalStrings.DomainAdminMissing2_Message
                        , 1008);
                }

                // The facade is created for the caller's name and IP and is used for every read,
                // change and event log in this method.
                BusinessFacade bizLogic = new BusinessFacade(userName, clientIP);
                List<AdminInfo> infoList = bizLogic.GetAdminList();

                // countSync and countRemoved only feed the final info log. adminInfoChanged
                // decides whether a RefreshAdmin notice is set, and loggedUserRemoved decides
                // whether the call ends as an expired session.
                int count = infoList.Count;
                int countSync = 0, countRemoved = 0;

                bool adminInfoChanged = false;
                bool loggedUserRemoved = false;

                ADUser userInfo;

                // One ADHelper bound to the query account serves all lookups; the using block
                // disposes it before the event log and the notices below.
                using (ADHelper aDHelper = new ADHelper(ClientHostInfo.GetDomain(), queryActUserName, queryActUserPassword))
                {
                    // count is read once and the loop walks from the last index down, so
                    // RemoveAt(i) in the catch only shifts entries already visited. With 3 admins,
                    // i runs 2, 1, 0, and removing index 2 leaves indices 0 and 1 where they were.
                    for (int i = count - 1; i >= 0; i--)
                    {
                        // Each admin has its own try, so one failed lookup is logged and the
                        // remaining admins are still processed.
                        try
                        {
                            // Records whose name IsDomainUser rejects are skipped and stay in the
                            // returned list unchanged.
                            if (!Utility.IsDomainUser(infoList[i].UserName, out userOrGroup, out domainName))
                            {
                                continue;
                            }

                            // Users and groups are looked up by the stored x_ID rather than by
                            // name, and the stored name goes along as the second argument;
                            // IsADGroup picks which lookup is used.
                            if (!infoList[i].IsADGroup)
                            {
                                userInfo = aDHelper.GetUserByObjectID(infoList[i].x_ID, infoList[i].UserName);
                            }
                            else
                            {
                                userInfo = aDHelper.GetGroupByObjectID(infoList[i].x_ID, infoList[i].UserName);
                            }

                            // An empty name from the lookup is treated as nothing to sync, and the
                            // record is kept as read from the DB.
                            if (String.IsNullOrEmpty(userInfo.Name))
                            {
                                continue;
                            }

                            // Additional check for renaming Admin.
                            if (Utility.CompareDomainAccountName(infoList[i].UserName, userInfo.Name) == 0 
                                && userInfo.DisplayName == infoList[i].FullName)
                            {
                                // Both the account name, compared by CompareDomainAccountName, and
                                // the display name already match, so no update is written and the
                                // record is not counted.
                                continue;
                            }

                            // The record takes the directory's current name and display name and
                            // is written back; the same object stays in infoList, so the caller
                            // receives the updated values.
                            infoList[i].UserName = userInfo.Name;
                            infoList[i].FullName = userInfo.DisplayName;
                            bizLogic.ModifyAdmin(infoList[i]);

                            countSync++;
                            adminInfoChanged = true;
                        }
                        catch (System.Runtime.InteropServices.COMException ex)
                        {
                            // COM errors are logged first; only the one error code below leads to
                            // removal, and any other COM error leaves the record in the DB and in
                            // the returned list.
                            Logger.Instance.Error(ex, "Error syncing admin {0}: {1}", infoList[i].UserName, ex);

                            // If the user or group has been removed from AD,
                            // then remove the admin record from DB.
                            if (ex.ErrorCode == -2147016656)
                            {
                                // The steps run in order: DB removal, dropping the sessions of
                                // that user or group, comparing the name with the caller's, and
                                // only then RemoveAt, which still needs infoList[i]. An exception
                                // thrown inside this handler is not caught by the sibling catch
                                // below; it leaves the loop and goes to the outer handlers.
                                bizLogic.RemoveAdmin(infoList[i]);
                                countRemoved++;
                                // Remove session
                                WindowsService.Session.Current.RemoveSessionByUserID(
                                    infoList[i].x_ID, infoList[i].IsADGroup);

                                adminInfoChanged = true;

                                // Once the caller is found among the removed records, the flag
                                // stays true for the rest of the loop; the comparison ignores
                                // case.
                                if (!loggedUserRemoved)
                                {
                                    loggedUserRemoved = string.Compare(
                                        userName, infoList[i].UserName, true) == 0;
                                }

                                // Because the loop runs downward, later iterations use only lower
                                // indices, which RemoveAt leaves in place.
                                infoList.RemoveAt(i);
                            }
                        }
                        catch (Exception ex)
                        {
                            // Any other error from the lookup or from ModifyAdmin is logged, the
                            // record stays in the returned list, and the loop moves to the next
                            // admin.
                            Logger.Instance.Error(ex, "Error syncing admin {0}: {1}", infoList[i].UserName, ex);
                        }
                    }
                }

                // The sync event is logged on every pass that gets this far, even when nothing
                // changed and even when the caller's own record was removed.
                bizLogic.LogAdminEvent(AdminEventCategoryEnum.UserOperation,
                    AdminEventEnum.Admin_Sync, "Synchronize user.");

                if (adminInfoChanged)
                {
                    // The RefreshAdmin notice is set against the caller's session ID.
                    WindowsService.Session.Current.SetNotifyDataType(sessionID, NotifyDataTypeEnum.RefreshAdmin);
                }

                if (loggedUserRemoved)
                {
                    // This throw comes after all DB changes and the event log, so the removals
                    // stand; a caller whose own record was removed receives SessionIDExpired
                    // instead of the list.
                    throw new MyException(GlobalStrings.SessionTimeout_Message, (int)ServerErrorCodes.SessionIDExpired);
                }

                Logger.Instance.Info("Sync administrators finished. Users and Groups updated: {0}, deleted: {1}", countSync, countRemoved);                
                // The returned list holds every record not removed: updated ones with their new
                // names, and unchanged or skipped ones as read from the DB.
                return infoList;
            }
            catch (MyException ex)
            {
                Logger.Instance.Error(ex, "Error syncing admins: {0}", ex);

                // MyException numbers, such as 1008 or SessionIDExpired, are passed to the fault
                // as they are.
                throw WebServiceHelper.RaiseException(
                    "SyncAdminList",
                    ex.Message,
                    ex.Number,
                    ex.Source,
                    WebServiceHelper.FaultCode.ServerFault
                );
            }
            catch (SqlException ex)
            {
                Logger.Instance.Error(ex, "Error syncing admins: {0}", ex);
                // This set of connection-type SQL numbers is reported as the single
                // SQLServerConnectionFailed code; any other SqlException is sent with its message
                // but without a number.
                if (ex.Number == (int)ServerErrorCodes.CanntConnetToDB
                    || ex.Number == (int)DBErrorCodes.SQLServer_ServerNotExist
                    || ex.Number == (int)DBErrorCodes.SQLServer_AccessDenied
                    || ex.Number == (int)DBErrorCodes.SQLServer_NetworkNotAccessible
                    || ex.Number == (int)DBErrorCodes.SQLServer_NetworkPathNotFound)
                {
                    throw WebServiceHelper.RaiseException(
                        "SyncAdminList",
                        ex.Message,
                        (int)DBErrorCodes.SQLServerConnectionFailed,
                        ex.Source,
                        WebServiceHelper.FaultCode.ServerFault
                    );
                }
                else
                {
                    throw WebServiceHelper.RaiseException(
                        "SyncAdminList",
                        ex.Message,
                        ex.Source,
                        WebServiceHelper.FaultCode.ServerFault
                    );
                }
            }
            catch (Exception ex)
            {
                Logger.Instance.Error(ex, "Error syncing admins: {0}", ex);
                // Plain exceptions, such as the access-denied and not-in-domain ones above, carry
                // no number into the fault.
                throw WebServiceHelper.RaiseException(
                    "SyncAdminList",
                    ex.Message,
                    ex.Source,
                    WebServiceHelper.FaultCode.ServerFault
                );
            }
        }

        /// <summary>
        /// Enables or disables an admin record for a caller who is the built-in Admin or holds
        /// ManageAdmin. Disabling also drops every session of that admin or group, and it ends the
        /// call with SessionIDExpired when callers disabled their own account; enabling only sets
        /// the RefreshAdmin notice.
        /// </summary>
        [WebMethod]
        public void EnableAdmin(string sessionID, AdminInfo adminInfo, bool isEnable)
        {
            try
            {
                // check session
                string clientIP, userName;
                AdminPermission adminPermission;
                if (!WindowsService.Session.Current.ValidateSession(sessionID, out clientIP, out userName, out adminPermission))
                {
                    // Session expired
                    throw new MyException(GlobalStrings.SessionTimeout_Message, (int)ServerErrorCodes.SessionIDExpired);
                }

                // String.Compare with true ignores case under the current culture, unlike the
                // invariant comparison used in SyncAdminList.
                if (String.Compare(userName, "Admin", true) != 0 && 
                    !adminPermission.HasPermission(FunctionEnum.ManageAdmin))
                {
                    throw new Exception(GlobalStrings.UnauthorizedAccess_Message);
                }

                // The built-in Admin account may not be disabled, though enabling it is allowed;
                // the check uses the name sent by the client in adminInfo.
                if (!isEnable && String.Compare(adminInfo.UserName, "Admin", true) == 0)
                {
                    throw new Exception(GlobalStrings.DisableDefaultAdmin_Message);
                }

                BusinessFacade bizLogic = new BusinessFacade(userName, clientIP);
                // The DB change happens before any session work, so a failure after this point
                // does not undo it.
                bizLogic.EnableAdmin(adminInfo, isEnable);

                if (!isEnable)
                {                    
                    // Remove session
                    WindowsService.Session.Current.RemoveSessionByUserID(adminInfo.x_ID, adminInfo.IsADGroup);
                    // Sessions for the admin's x_ID are removed first, with IsADGroup telling a
                    // user from a group, and then the caller's session gets the RefreshAdmin
                    // notice.
                    WindowsService.Session.Current.SetNotifyDataType(sessionID, NotifyDataTypeEnum.RefreshAdmin);

                    // Callers who disabled their own account have already lost their session in
                    // the removal above, so the call ends as an expired session even though the
                    // change was saved.
                    if (String.Compare(userName, adminInfo.UserName, true) == 0)
                    {
                        //Disable myself
                        throw new MyException(GlobalStrings.SessionTimeout_Message, (int)ServerErrorCodes.SessionIDExpired);
                    }
                }
                else
                {
                    WindowsService.Session.Current.SetNotifyDataType(sessionID, NotifyDataTypeEnum.RefreshAdmin);
                }
            }
            catch (MyException ex)
            {
                Logger.Instance.Error(ex, "Error enabling admin: {0}", ex);
                throw WebServiceHelper.RaiseException(
                    "EnableAdmin",
                    ex.Message,
                    ex.Number,
                    ex.Source,
                    WebServiceHelper.FaultCode.ServerFault
                );
            }
            catch (ChangeConflictException ex)
            {
                Logger.Instance.Error(ex, "Error enabling admin: {0}", ex);
                // ChangeConflictException comes from LINQ to SQL when the row no longer matches
                // what the update expected; the client gets the not-exists message instead of the
                // raw one.
                throw WebServiceHelper.RaiseException(
                    "EnableAdmin",
                    GlobalStrings.NotExistsAdmin_Message,
                    ex.Source,
                    WebServiceHelper.FaultCode.ServerFault
                );
            }
            catch (SqlException ex)
            {
                Logger.Instance.Error(ex, "Error enabling admin: {0}", ex);
                if (ex.Number == (int)ServerErrorCodes.CanntConnetToDB
                    || ex.Number == (int)DBErrorCodes.SQLServer_ServerNotExist
                    || ex.Number == (int)DBErrorCodes.SQLServer_AccessDenied
                    || ex.Number == (int)DBErrorCodes.SQLServer_NetworkNotAccessible
                    || ex.Number == (int)DBErrorCodes.SQLServer_NetworkPathNotFound)
                {
                    throw WebServiceHelper.RaiseException(
                        "EnableAdmin",
                        ex.Message,
                        (int)DBErrorCodes.SQLServerConnectionFailed,
                        ex.Source,
                        WebServiceHelper.FaultCode.ServerFault
                    );
                }
                else
                {
                    throw WebServiceHelper.RaiseException(
                        "EnableAdmin",
                        ex.Message,
                        ex.Source,
                        WebServiceHelper.FaultCode.ServerFault
                    );
                }
            }
            catch (Exception ex)
            {
                Logger.Instance.Error(ex, "Error enabling admin: {0}", ex);
                throw WebServiceHelper.RaiseException(
                    "EnableAdmin",
                    ex.Message,
                    ex.Source,
                    WebServiceHelper.FaultCode.ServerFault
                );
            }
        }

        /// <summary>
        /// Modify user identity password.
        /// </summary>
        /// <param name="sessionID">The ID of session.</param>
        /// <param name="adminID">The ID of the admin to change password.</param>
        /// <param name="oldPassword">The old password of the admin to change password.</param>
        /// <param name="newPassword">The new password of the admin to change password.</param>
        /// <param name="forceToLogon">Whether to force the relevant admin log off from Console or SSS when password is changed.</param>
        [WebMethod]
        public void ModifyAdminPassword(string sessionID, Guid adminID, string oldPassword, string newPassword, bool forceToLogon)
        {
            try
            {
                // check session
                string clientIP, userName;
                AdminPermission adminPermission;
                if (!WindowsService.Session.Current.ValidateSession(sessionID, out clientIP, out userName, out adminPermission))
                {
                    // Session expired
                    throw new MyException(GlobalStrings.SessionTimeout_Message, (int)ServerErrorCodes.SessionIDExpired);
                }

                if (String.Compare(userName, "Admin", true) != 0 && 
                    !adminPermission.HasPermission(FunctionEnum.ManageAdmin))
                {
                    throw new Exception(GlobalStrings.UnauthorizedAccess_Message);
                }

                BusinessFacade bizLogic = new BusinessFacade(userName, clientIP);
                // The facade returns the changed admin record or null; with null nothing more
                // happens and the call returns normally.
                AdminInfo adminInfo = bizLogic.ModifyAdminPassword(adminID, oldPassword, newPassword);

                if (adminInfo != null)
                {
                    // forceToLogon drops every session of this admin, and IsADGroup is passed as
                    // false, so sessions are looked up as a user's.
                    if (forceToLogon)
                    {
                        // Remove session
                        WindowsService.Session.Current.RemoveSessionByUserID(adminInfo.x_ID, false);
                        // Callers who changed their own password with forceToLogon have lost their
                        // session too, so the call ends with SessionIDExpired after the password
                        // is already saved.
                        if (String.Compare(userName, adminInfo.UserName, true) == 0)
                        {
                            throw new MyException(GlobalStrings.SessionTimeout_Message, (int)ServerErrorCodes.SessionIDExpired);
                        }
                    }
                }
            }
            catch (MyException ex)
            {
                Logger.Instance.Error(ex, "Error modifying password for admin {0}: {1}", adminID, ex);
                throw WebServiceHelper.RaiseException(
                    "ModifyAdminPassword",
                    ex.Message,
                    ex.Number,
                    ex.Source,
                    WebServiceHelper.FaultCode.ServerFault
                );
            }
            catch (ChangeConflictException ex)
            {
                // adminID goes into every error log of this method so a failure can be tied to one
                // record.
                Logger.Instance.Error(ex, "Error modifying password for admin {0} (the admin may have been removed by another admin): {1}", adminID, ex);
                throw WebServiceHelper.RaiseException(
                    "ModifyAdminPassword",
                    GlobalStrings.NotExistsAdmin_Message,
                    ex.Source,
                    WebServiceHelper.FaultCode.ServerFault
                );
            }
            catch (SqlException ex)
            {
                Logger.Instance.Error(ex, "Error modifying password for admin {0}: {1}", adminID, ex);
                if (ex.Number == (int)ServerErrorCodes.CanntConnetToDB
                    || ex.Number == (int)DBErrorCodes.SQLServer_ServerNotExist
                    || ex.Number == (int)DBErrorCodes.SQLServer_AccessDenied
                    || ex.Number == (int)DBErrorCodes.SQLServer_NetworkNotAccessible
                    || ex.Number == (int)DBErrorCodes.SQLServer_NetworkPathNotFound)
                {
                    throw WebServiceHelper.RaiseException(
                        "ModifyAdminPassword",
                        ex.Message,
                        (int)DBErrorCodes.SQLServerConnectionFailed,
                        ex.Source,
                        WebServiceHelper.FaultCode.ServerFault
                    );
                }
                else
                {
                    throw WebServiceHelper.RaiseException(
                        "ModifyAdminPassword",
                        ex.Message,
                        ex.Source,
                        WebServiceHelper.FaultCode.ServerFault
                    );
                }
            }
            catch (Exception ex)
            {
                Logger.Instance.Error(ex, "Error modifying password for admin {0}: {1}", adminID, ex);
                throw WebServiceHelper.RaiseException(
                    "ModifyAdminPassword",
                    ex.Message,
                    ex.Source,
                    WebServiceHelper.FaultCode.ServerFault
                );
            }
        }

        /// <summary>
        /// When administrator logon in Console or SSS.
        /// </summary>
        /// <param name="userName">The name of the admin.</param>
        /// <param name="password">The password plain text(Local admin) or encrypted text (Admin from domain or not).</param>
        /// <param name="dataChangedListener">The listener service address of the client software. Return empty if server version is less than 2.0.</param>
        /// <param name="remoteAddress">WCF method's parameter that users ip used for WCF.</param>
        [WebMethod]
        public AdminLoginResponse AdminLogon(string userName, string password, string dataChangedListener, string remoteAddress)
        {
            // The entry log records name, listener and address, but not the password.
            Logger.Instance.Debug("Entering AdminLogon with params userName: {0}, dataChangedListener:{1}, remoteAddress:{2}.", 
                userName, dataChangedListener, remoteAddress); 
            
            try
            {
                // client version 2.0 and 1.9.0.1 just execute username, password login
                // 1.9.0.1 client does not have service attribute (dataChangedListener)
                string serverVersion = Assembly.GetAssembly(typeof(Utility)).GetName().Version.ToString();
                Logger.Instance.Debug("Version loaded: {0}", serverVersion);
                // An empty listener address comes from older clients and skips the version check.
                // A client that sends a version string instead of its listener address must send
                // exactly the version of the assembly that holds Utility, or the logon fails with 1007.
                Version listenerVersion;
                if (Version.TryParse(dataChangedListener, out listenerVersion) &&
                    serverVersion != dataChangedListener)
                {
                    throw new MyException(String.Format(GlobalStrings.ServerVersionDifferent_Message, AppHelper.GetWebPort()), 1007);
                }

                // Names that VerifyUserName rejects fail before any DB work, with a MyException
                // given no explicit number.
                if (!Utility.VerifyUserName(userName))
                {
                    throw new MyException(GlobalStrings.InvalidUserName_Message);
                }
                Logger.Instance.Debug("Before AppHelper.GetClientIP()");
                string clientIP = AppHelper.GetClientIP();
                // When GetClientIP yields an empty string, the remoteAddress parameter from a WCF
                // caller is used instead; this IP then goes into the facade, the session and the
                // listener address.
                if (clientIP.Length == 0)
                {
                    clientIP = remoteAddress;
                }
                AdminLoginResponse response = new AdminLoginResponse();

                BusinessFacade bizLogic = new BusinessFacade(userName, clientIP);
                Logger.Instance.Debug("Before businessFacade.AdminLogon");
                // A null result creates no session and returns the empty response, with SessionID,
                // Admin and every other field left at its default.
                AdminInfo adminInfo = bizLogic.AdminLogon(userName, password, clientIP, true); //isLocalLogon:bool to merge two logon methods.
                if (adminInfo != null)
                {
                    // A Permission of -1, and any logon by the built-in Admin, are both given the
                    // full PowerUser permission set before the session is created, so the session
                    // carries that value.
                    if (adminInfo.Permission == -1 || String.Compare(userName, "Admin", true) == 0)
                    {
                        adminInfo.Permission = (long)AdminPermissionTemplate.PowerUser.Permission;
                    }
                    // CreateSession stores the name, x_ID, permission, groups and IP; the returned
                    // ID is what the other web methods pass to ValidateSession.
                    response.SessionID = WindowsService.Session.Current.CreateSession(userName, adminInfo.x_ID, adminInfo.Permission, adminInfo.Groups, clientIP);
                    response.Admin = adminInfo;

                    response.LicenseInfo = LicenseManager.CreateObject().GetAllProductLicenseInfo();
                    // The license list is read on each logon and then adjusted by
                    // PrepareProductLicenseInfo, another member of this class, before it is sent.
                    this.PrepareProductLicenseInfo(response.LicenseInfo);

                    if (!String.IsNullOrEmpty(dataChangedListener))
                    {
                        // dataChangedListener is used as a format string with the client IP as
                        // {0}, so a template containing {0} comes back with the IP in that place.
                        // A string without {0} is returned unchanged, and a stray brace makes
                        // String.Format throw, which ends in the general catch.
                        response.ListenerAddress = String.Format(dataChangedListener, clientIP);
                    }

                    // The server host, its alias addresses and the web port are filled only on a
                    // successful logon, like the rest of the response.
                    response.ServerAddress = AppHelper.GetServiceHost();
                    response.ServerAddressAlias = Utility.GetAllComputerAddress();
                    response.WebPort = AppHelper.GetWebPort();
                    // Reading DomainAdminName is only a test here; the value itself is discarded.
                    if (AppHelper.ServerIsInDomain)
                    {
                        try
                        {
                            //After server OS changed, QueryActUser password can't be decrypted.
                            //Must tell admin to re-enter domain infomation.
                            string name = AppHelper.DomainAdminName;
                        }
                        catch (CryptographicException)
                        {
                            response.OSChanged = true;
                        }
                    }

                    // UserCache receives the admin's groups, and a RefreshAdmin notice is then set
                    // with an empty session ID rather than the new one.
                    UserCache.Current.SetUserGroups(adminInfo);
                    WindowsService.Session.Current.SetNotifyDataType(String.Empty, NotifyDataTypeEnum.RefreshAdmin);
                }

                return response;
            }
            catch (MyException ex)
            {
                Logger.Instance.Error(ex, "Error with admin logon: {0}", ex);
               
                throw WebServiceHelper.RaiseException(
                    "AdminLogon",
                    ex.Message,
                    ex.Number,
                    ex.Source,
                    WebServiceHelper.FaultCode.ServerFault
                );
            }
            catch (SqlException ex)
            {
                Logger.Instance.Error(ex, "Error with admin logon: {0}", ex);
                // The raw SQL number is logged separately; in this method the non-connection
                // branch also passes that number into the fault, unlike the other web methods
                // here.
                Logger.Instance.Error("SqlException number: {0}", ex.Number);
                if (ex.Number == (int)ServerErrorCodes.CanntConnetToDB
                    || ex.Number == (int)DBErrorCodes.SQLServer_ServerNotExist
                    || ex.Number == (int)DBErrorCodes.SQLServer_AccessDenied
                    || ex.Number == (int)DBErrorCodes.SQLServer_NetworkNotAccessible
                    || ex.Number == (int)DBErrorCodes.SQLServer_NetworkPathNotFound)
                {
                    throw WebServiceHelper.RaiseException(
                        "AdminLogon",
                        ex.Message,
                        (int)DBErrorCodes.SQLServerConnectionFailed,
                        ex.Source,
                        WebServiceHelper.FaultCode.ServerFault
                    );
                }
                else
                {
                    throw WebServiceHelper.RaiseException(
                        "AdminLogon",
                        ex.Message,
                        ex.Number,
                        ex.Source,
                        WebServiceHelper.FaultCode.ServerFault
                    );
                }
            }
            catch (COMException ex)
            {
                // Directory errors during logon trigger a second check of the account using the
                // stored domain query account. If CheckUserState throws InvalidOperationException,
                // its message replaces the COM message sent to the client; any other failure of
                // that check is only logged, and the original message stands.
                Logger.Instance.Error(ex, "Error with admin logon: {0}", ex);

                string errMessage = ex.Message;
                // Check domain admin and user status again
                if (AppHelper.ServerIsInDomain)
                {
                    try
                    {
                        // Reading the stored name or password can itself throw, for example a
                        // CryptographicException; that lands in the inner general catch and leaves
                        // errMessage as the COM message.
                        string domainAdmin = AppHelper.DomainAdminName;
                        string domainAdminPassword = AppHelper.DomainAdminPassword;

                        string domainName, userOrGroup;
                        // The domain here comes from the logging-on user's name, not from
                        // ClientHostInfo as in SyncAdminList.
                        Utility.IsDomainUser(userName, out userOrGroup, out domainName);
                        using (ADHelper aDHelper = new ADHelper(domainName, domainAdmin, domainAdminPassword))
                        {
                            aDHelper.CheckUserState(userName);
                        }
                    }
                    catch (InvalidOperationException userStateException)
                    {
                        Logger.Instance.Error(userStateException, "Error checking status of user {0}: {1}", userName, userStateException);
                        errMessage = userStateException.Message;
                    }
                    catch (Exception checkStateException)
                    {
                        Logger.Instance.Error(checkStateException, "Error checking status of user {0}: {1}", userName, checkStateException);
                    }
                }

                throw WebServiceHelper.RaiseException(
                    "AdminLogon",
                    errMessage,
                    ex.Source,
                    WebServiceHelper.FaultCode.ServerFault
                );
            }
            catch (AuthenticationException ex)
            {
                // AuthenticationException gets the same second account check and the same choice
                // of message as the COMException block above.
                Logger.Instance.Error(ex, "Error with admin logon: {0}", ex);

                string errMessage = ex.Message;
                // Check domain admin and user status again
                if (AppHelper.ServerIsInDomain)
                {
                    try
                    {
                        string domainAdmin = AppHelper.DomainAdminName;
                        string domainAdminPassword = AppHelper.DomainAdminPassword;

                        string domainName, userOrGroup;
                        Utility.IsDomainUser(userName, out userOrGroup, out domainName);
                        using (ADHelper aDHelper = new ADHelper(domainName, domainAdmin, domainAdminPassword))
                        {
                            aDHelper.CheckUserState(userName);
                        }
                    }
                    catch (InvalidOperationException userStateException)
                    {
                        Logger.Instance.Error(userStateException, "Error checking status of user {0}: {1}", userName, userStateException);
                        errMessage = userStateException.Message;
                    }
                    catch (Exception checkStateException)
                    {
                        Logger.Instance.Error(checkStateException, "Error checking status of user {0}: {1}", userName, checkStateException);
                    }
                }

                throw WebServiceHelper.RaiseException(
                    "AdminLogon",
                    errMessage,
                    ex.Source,
                    WebServiceHelper.FaultCode.ServerFault
                );
            }
            catch (Exception ex)
            {
                // Any other error, including a failed String.Format of the listener string, goes
                // out with no number.
                Logger.Instance.Error(ex, "Error with admin logon: {0}", ex);

                throw WebServiceHelper.RaiseException(
                    "AdminLogon",
                    ex.Message,
                    ex.Source,
                    WebServiceHelper.FaultCode.ServerFault
                );
            }
        }

        /// <summary>
        /// Ends a session by logging an Admin_Logoff event under the caller's name and then
        /// destroying the session; no permission is needed beyond a valid session.
        /// </summary>
        [WebMethod]
        public void AdminLogoff(string sessionID)
        {
            try
            {
                // check session
                string clientIP, userName;
                // This overload of ValidateSession returns no permission set, and none is checked
                // here.
                if (!WindowsService.Session.Current.ValidateSession(sessionID, out clientIP, out userName))
                {
                    // Session expired
                    throw new MyException(GlobalStrings.SessionTimeout_Message, (int)ServerErrorCodes.SessionIDExpired);
                }

                BusinessFacade bizLogic = new BusinessFacade(userName, clientIP);
                bizLogic.LogAdminEvent(AdminEventCategoryEnum.NoneEvent, AdminEventEnum.Admin_Logoff,
                    String.Format("Admin logoff. User name: {0}.", userName));

                // The event is logged before DestroySession, so if logging throws, the session is
                // not destroyed.
                WindowsService.Session.Current.DestroySession(sessionID);

            }
            catch (Exception ex)
            {
                // With a single catch here, an expired session reaches the client as a fault with
                // the message only, without the SessionIDExpired number.
                Logger.Instance.Error(ex, "Error logging off admin: {0}", ex);

                // Throw exception to notify client
                throw WebServiceHelper.RaiseException(
                    "AdminLogoff",
                    ex.Message,
                    ex.Source,
                    WebServiceHelper.FaultCode.ServerFault
                );
            }
        }

        /// <summary>
        /// Sets the domain query account for a caller who is the built-in Admin or holds
        /// ManageAdmin; the password arrives encrypted and is decrypted with a key taken from the
        /// session ID.
        /// </summary>
        [WebMethod]
        public void SetDomainAdmin(string sessionID, string adminName, string password, bool isSaveDomainAdmin)
        {
            try
            {
                // check session
                string clientIP, userName;
                AdminPermission adminPermission;
                if (!WindowsService.Session.Current.ValidateSession(sessionID, out clientIP, out userName, out adminPermission))
                {
                    // Session expired
                    throw new MyException(
                        GlobalStrings.SessionTimeout_Message, (int)ServerErrorCodes.SessionIDExpired);
                }

                if (String.Compare(userName, "Admin", true) != 0 && 
                    !adminPermission.HasPermission(FunctionEnum.ManageAdmin))
                {
                    throw new Exception(GlobalStrings.UnauthorizedAccess_Message);
                }

                // The key is derived from this session's ID by SHA1AlgorithmWithSalt, so the
                // client must encrypt the password with the same session-derived key; a password
                // encrypted under another session's key is not read correctly here.
                byte[] key = new Hash().SHA1AlgorithmWithSalt(sessionID);
                password = new AESEncryption().Decrypt(password, key);

                BusinessFacade bizLogic = new BusinessFacade(userName, clientIP);
                // The decrypted password and the save flag both go to the facade.
                bizLogic.SetDomainAdmin(adminName, password, isSaveDomainAdmin);
                if (isSaveDomainAdmin)
                {
                    // Only a saved account replaces the process-wide DomainAdminName and
                    // DomainAdminPassword, and the cached domain mappings of SCClientService are
                    // reset first.
                    SCClientService.ResetDomainMappingCache();
                    AppHelper.DomainAdminName = adminName;
                    AppHelper.DomainAdminPassword = password;
                }

                // Whether saved or not, the account and the save flag are also attached to the
                // caller's session.
                WindowsService.Session.Current.SetTempDomainAdmin(sessionID, adminName, password, isSaveDomainAdmin);

                // Clear domain ou tree cache
                if (domainOUTreeCache != null)
                {
                    // domainOUTreeCache is a field of this class; setting it to null discards any
                    // tree held from before the account changed.
                    domainOUTreeCache = null;
                }
            }
            catch (MyException ex)
            {
                Logger.Instance.Error(ex, "Error setting the domain admin: {0}", ex);

                throw WebServiceHelper.RaiseException(
                    "SetDomainAdmin",
                    ex.Message,
                    ex.Number,
                    ex.Source,
                    WebServiceHelper.FaultCode.ServerFault
                );
            }
            catch (SqlException ex)
            {
                Logger.Instance.Error(ex, "Error setting the domain admin: {0}", ex);

                if (ex.Number == (int)ServerErrorCodes.CanntConnetToDB
                    || ex.Number == (int)DBErrorCodes.SQLServer_ServerNotExist
                    || ex.Number == (int)DBErrorCodes.SQLServer_AccessDenied
                    || ex.Number == (int)DBErrorCodes.SQLServer_NetworkNotAccessible
                    || ex.Number == (int)DBErrorCodes.SQLServer_NetworkPathNotFound)
                {
                    throw WebServiceHelper.RaiseException(
                        "SetDomainAdmin",
                        ex.Message,
                        (int)DBErrorCodes.SQLServerConnectionFailed,
                        ex.Source,
                        WebServiceHelper.FaultCode.ServerFault
                    );
                }
                else
                {
                    throw WebServiceHelper.RaiseException(
                        "SetDomainAdmin",
                        ex.Message,
                        ex.Source,
                        WebServiceHelper.FaultCode.ServerFault
                    );
                }
            }
            catch (Exception ex)
            {
                Logger.Instance.Error(ex, "Error setting the domain admin: {0}", ex);

                throw WebServiceHelper.RaiseException(
                    "SetDomainAdmin",
                    ex.Message,
                    ex.Source,
                    WebServiceHelper.FaultCode.ServerFault
                );
            }
        }

        /// <summary>
        /// Returns the stored domain query account name for any valid session; no ManageAdmin check
        /// is made.
        /// </summary>
        [WebMethod]
        public string GetDomainAdminName(string sessionID)
        {
            try
            {
                // check session
                string clientIP, userName;
                AdminPermission adminPermission;
                if (!WindowsService.Session.Current.ValidateSession(sessionID, out clientIP, out userName, out adminPermission))
                {
                    // Session expired
                    throw new MyException(GlobalStrings.SessionTimeout_Message, (int)ServerErrorCodes.SessionIDExpired);
                }

                string domainAdmin = String.Empty;
                try
                {
                    // Reading the stored name can throw FormatException or CryptographicException,
                    // and both are handled the same way below.
                    domainAdmin = AppHelper.DomainAdminName;
                }
                catch (FormatException ex)
                {
                    if (AppHelper.ServerIsInDomain)
                    {
                        // Inside a domain, an unreadable name becomes code 1008 with the re-enter
                        // message, and the cause is kept as the inner exception; outside a domain,
                        // it simply counts as no name.
                        throw new MyException(GlobalStrings.ReEnterDomain_Message, 1008, ex);

                    }
                    else
                    {
                        domainAdmin = string.Empty;
                    }
                }
                catch (CryptographicException ex)
                {
                    if (AppHelper.ServerIsInDomain)
                    {
                        throw new MyException(GlobalStrings.ReEnterDomain_Message, 1008, ex);
                    }
                    else
                    {
                        domainAdmin = string.Empty;
                    }
                }

                // An empty string means either no name is stored or the server is outside a domain
                // and the stored value could not be read.
                return domainAdmin;
            }
            catch (MyException ex)
            {
                Logger.Instance.Error(ex, "Error getting domain admin name: {0}", ex);

                throw WebServiceHelper.RaiseException(
                    "GetDomainAdminName",
                    ex.Message,
                    ex.Number,
                    ex.Source,
                    WebServiceHelper.FaultCode.ServerFault
                );
            }
            catch (SqlException ex)
            {
                Logger.Instance.Error(ex, "Error getting domain admin name: {0}", ex);

                if (ex.Number == (int)ServerErrorCodes.CanntConnetToDB
                    || ex.Number == (int)DBErrorCodes.SQLServer_ServerNotExist
                    || ex.Number == (int)DBErrorCodes.SQLServer_AccessDenied
                    || ex.Number == (int)DBErrorCodes.SQLServer_NetworkNotAccessible
                    || ex.Number == (int)DBErrorCodes.SQLServer_NetworkPathNotFound)
                {
                    throw WebServiceHelper.RaiseException(
                        "GetDomainAdminName",
                        ex.Message,
                        (int)DBErrorCodes.SQLServerConnectionFailed,
                        ex.Source,
                        WebServiceHelper.FaultCode.ServerFault
                    );
                }
                else
                {
                    throw WebServiceHelper.RaiseException(
                        "GetDomainAdminName",
                        ex.Message,
                        ex.Source,
                        WebServiceHelper.FaultCode.ServerFault
                    );
                }
            }
            catch (Exception ex)
            {
                Logger.Instance.Error(ex, "Error getting domain admin name: {0}", ex);

                throw WebServiceHelper.RaiseException(
                    "GetDomainAdminName",
                    ex.Message,
                    ex.Source,
                    WebServiceHelper.FaultCode.ServerFault
                );
            }            
        }

        [WebMethod]
        public void RemoveDomainAdmin(string sessionID)
        {
            try
            {
                // check session
                string clientIP, userName;
                AdminPermission adminPermission;
                if (!WindowsService.Session.Current.ValidateSession(sessionID, out clientIP, out userName, out adminPermission))
                {
                    // Session expired
                    throw new MyException(GlobalStrings.SessionTimeout_Message, (int)ServerErrorCodes.SessionIDExpired);
                }

                if (String.Compare(userName, "Admin", true) != 0 && 
                    !adminPermission.HasPermission(FunctionEnum.ManageAdmin))
                {
                    throw new Exception(GlobalStrings.UnauthorizedAccess_Message);
                }

                // Reading the name can throw here too; unlike GetDomainAdminName there is no
                // special handling, so such a failure ends in the general catch without a number.
                string domainAdmin = AppHelper.DomainAdminName;
                // When no name is stored nothing is removed, but the OU tree cache is still
                // cleared below.
                if (!String.IsNullOrEmpty(domainAdmin))
                {
                    BusinessFacade bizLogic = new BusinessFacade(userName, clientIP);
                    bizLogic.RemoveDomainAdmin(domainAdmin);

                    // After the DB change, the process-wide name and password are emptied and this
                    // session's temporary account is removed, so later reads here see no account.
                    AppHelper.DomainAdminName = string.Empty;
                    AppHelper.DomainAdminPassword = string.Empty;

                    WindowsService.Session.Current.RemoveTempDomainAdmin(sessionID);
                }
                
                // Clear domain ou tree cache
                if (domainOUTreeCache != null)
                {
                    domainOUTreeCache = null;
                    Logger.Instance.Info("Clear domain ou tree cache.");
                }
            }
            catch (MyException ex)
            {
                Logger.Instance.Error(ex, "Error removing domain admin: {0}", ex);

                throw WebServiceHelper.RaiseException(
                    "RemoveDomainAdmin",
                    ex.Message,
                    ex.Number,
                    ex.Source,
                    WebServiceHelper.FaultCode.ServerFault
                );
            }
            catch (SqlException ex)
            {
                Logger.Instance.Error(ex, "Error removing domain admin: {0}", ex);

                if (ex.Number == (int)ServerErrorCodes.CanntConnetToDB
                    || ex.Number == (int)DBErrorCodes.SQLServer_ServerNotExist
                    || ex.Number == (int)DBErrorCodes.SQLServer_AccessDenied
                    || ex.Number == (int)DBErrorCodes.SQLServer_NetworkNotAccessible
                    || ex.Number == (int)DBErrorCodes.SQLServer_NetworkPathNotFound)
                {
                    throw WebServiceHelper.RaiseException(
                        "RemoveDomainAdmin",
                        ex.Message,
                        (int)DBErrorCodes.SQLServerConnectionFailed,
                        ex.Source,
                        WebServiceHelper.FaultCode.ServerFault
                    );
                }
                else
                {
                    throw WebServiceHelper.RaiseException(
                        "RemoveDomainAdmin",
                        ex.Message,
                        ex.Source,
                        WebServiceHelper.FaultCode.ServerFault
                    );
                }
            }
            catch (Exception ex)
            {
                Logger.Instance.Error(ex, "Error removing domain admin: {0}", ex);

                throw WebServiceHelper.RaiseException(
                    "RemoveDomainAdmin",
                    ex.Message,
                    ex.Source,
                    WebServiceHelper.FaultCode.ServerFault
                );
            }
        }


        /// <summary>
        /// Do not consider management ou changed.
        /// </summary>
        private bool UserInfoIsChanged(AdminInfo oldAdmin, AdminInfo newAdmin)
        {
            // Role, Permission and GroupRole are compared first, and any difference counts as a
            // change.
            if (oldAdmin.Role != newAdmin.Role)
            {
                return true;
            }
            if (oldAdmin.Permission != newAdmin.Permission)
            {
                return true;
            }
            if (oldAdmin.GroupRole != newAdmin.GroupRole)
            {
                return true;
            }
            // The same list reference, including both lists being null, means no change in managed
            // groups.
            if (oldAdmin.ManagedClientGroups == newAdmin.ManagedClientGroups)
            {
                return false;
            }
            // A longer new list is taken as a change without comparing items.
            if (newAdmin.ManagedClientGroups.Count > oldAdmin.ManagedClientGroups.Count)
            {
                return true;
            }

            // oldList is the same list object as oldAdmin.ManagedClientGroups, so the Remove calls
            // below take matched groups out of the old admin's list itself.
            List<ClientGroup> newList = newAdmin.ManagedClientGroups;
            List<ClientGroup> oldList = oldAdmin.ManagedClientGroups;

            // Each new group must match an old one by ID, and each match is removed, so what
            // remains in oldList is the groups the new list dropped. Example: old {A, B, C} and
            // new {A, C} leave {B}.
            foreach (ClientGroup newItem in newList)
            {
                ClientGroup cg = oldList.FirstOrDefault <ClientGroup>(
                    i => i.ID == newItem.ID);
                if (cg == null)
                {
                    return true;
                }
                oldList.Remove(cg);
            }

            // Check whether need clean ignore list
            List<Guid> groupIDs = UserCache.Current.AllGroupIDList;
            // A dropped group counts as a change only if its ID, parsed as a Guid, is in
            // UserCache's AllGroupIDList; an ID that is not a valid Guid string makes the Guid
            // constructor throw FormatException.
            foreach (ClientGroup cg in oldList)
            {
                if (groupIDs.Contains(new Guid(cg.ID)))
                {
                    return true;
                }
            }

            // Every new group matched an old one and no dropped group is known to the cache.
            return false;
        }

        #endregion

        #region encrypt file

        /// <summary>
        /// Writes plainText to a temporary .txt file, runs Tools\ilenc.exe from the install path
        /// with that file and a new .dat path, waits for the tool to exit, and returns the whole
        /// .dat file as bytes. Encoding.ASCII writes any non-ASCII character as '?'.
        /// </summary>
        private byte[] EncryptIgnoreList(string plainText)
        {
            byte[] cipherText = null;

            // create temp txt file in the plain text
            string fileTextName = GetTempFileName("txt");
            // Passing false overwrites any file already at that path.
            using (StreamWriter sw = new StreamWriter(fileTextName, false, Encoding.ASCII))
            {
                sw.Write(plainText);
                sw.Close();
            }

            // the output file name
            string fileEncryptedName = GetTempFileName("dat");

            // launch tool
            ProcessStartInfo psi = new ProcessStartInfo();
            // Both paths are quoted so the install folder and the temp paths may contain spaces.
            // (FileName unquoted: ShellExecute takes it as is, and Mono cannot start a quoted one.)
            psi.FileName = Path.Combine(AppHelper.Path, "Tools\\ilenc.exe");
            psi.Arguments = "\"" + fileTextName + "\" \"" + fileEncryptedName + "\"";
            // The tool runs with a hidden window, and the call then blocks on WaitForExit until it
            // ends, with no timeout.
            psi.WindowStyle = ProcessWindowStyle.Hidden;

            Process p = new Process();
            p.StartInfo = psi;
            // Process.Start throws if the tool cannot be started, before any output file is looked
            // for.
            p.Start();

            // wait for tool
            p.WaitForExit();

            // read encrypted file
            using (FileStream fs = new FileStream(fileEncryptedName,FileMode.Open,FileAccess.Read))
            {
                using (BinaryReader br = new BinaryReader(fs))
                {
                    // The buffer is sized from the output file's length after the tool has exited,
                    // and the file is opened read-only.
                    cipherText = new byte[fs.Length];
                    br.Read(cipherText, 0, cipherText.Length);
                    br.Close();
                }
                fs.Close();
            }

            return cipherText;
        }

        #endregion
    }

}
