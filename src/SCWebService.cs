/*
 * Exposes SOAP web methods that create, batch-import, modify, remove and list administrator
 * accounts, plus private helpers that reshape product license data for clients. Each admin method
 * validates the session through Session.Current, requires the built-in "Admin" operator or the
 * AccessAdmin permission, and delegates the work to a BusinessFacade built from the operator name
 * and client IP. After a change it updates sessions, the UserCache and the caller's RefreshAdmin
 * notification. Every failure is logged and rethrown through WebServiceHelper.RaiseException, and
 * SQL connection errors are mapped to one error number. A static dictionary of cancel events,
 * keyed by session ID, ties BatchCreateAdmin to CancelBatchCreateAdmin, which must be called from
 * a separate request while the batch is still running.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Data.Linq;
using System.Data.SqlClient;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using System.Web;
using System.Web.Services;
using Microsoft.Web.Services3;
using SC.Common;
using SC.Common.SCHelper;
using DALRITRO.Server.Business;
using DALRITRO.Server.Business.Licensing;
using DALRITRO.Server.DataAccess;
using DALRITRO.Server.Model;
using FileInfo = System.IO.FileInfo;
using SC.Common.Collections;

namespace DALRITRO.Server.WindowsService
{
    [System.Web.Services.WebServiceBinding(Name="SCWebServiceBinding", Namespace="", ConformsTo=WsiProfiles.BasicProfile1_1, EmitConformanceClaims=true)]
    [System.Web.Services.WebService(Name="SCWebService", Namespace="")]
    [Policy("ServerPolicy")]
    public partial class SCWebService : System.Web.Services.WebService
    {
        /// <summary>
        /// Static, so one value is shared by every request and every instance of this service
        /// class.
        /// </summary>
        public static ComputerScanTaskInfo ComputerScanTaskInfo = null;

        /// <summary>
        /// Static, like the timestamp below, so both are shared across all requests rather than
        /// held per service instance.
        /// </summary>
        private static OrganizationUnit domainOUTreeCache = null;
        private static DateTime oldGetOUTreeTime;

        /// <summary>
        /// Nullable static auto-property; it stays null until something assigns it, and the value
        /// is shared across requests.
        /// </summary>
        private static DateTime? LastMidnightTime
        {
            get;
            set;
        }

        /// <summary>
        /// Turns a ProductLicenseInfo into the form sent back to clients: it lifts the key value
        /// out of the nested LicenseInfo, blanks the LicenseInfo and MachineID details, and fills
        /// LocalSeatCount with the client count from ClientCache for that license type. A null
        /// argument does nothing.
        /// </summary>
        private void PrepareProductLicenseInfo(LicenseTypeEnum licenseType, ProductLicenseInfo productLicenseInfo)
        {
            if (productLicenseInfo != null)
            {
                // The key is copied only when the nested info exists and has a non-empty key, so
                // an empty nested key leaves any existing LicenseKeyValue untouched.
                if (productLicenseInfo.LicenseInfo != null &&
                    !string.IsNullOrEmpty(productLicenseInfo.LicenseInfo.LicenseKeyValue))
                {
                    productLicenseInfo.LicenseKeyValue = productLicenseInfo.LicenseInfo.LicenseKeyValue;
                }

                // This runs after the copy above; if it ran first, the key would be lost before it
                // could be lifted out.
                productLicenseInfo.LicenseInfo = null;
                productLicenseInfo.MachineID = string.Empty;

                // Each supported license type reads its own client count from ClientCache, so the
                // seat count always matches the product being described.
                switch (licenseType)
                {
                    case LicenseTypeEnum.DrabeRia3:
                        productLicenseInfo.LocalSeatCount = ClientCache.Current.GetSOLSALIXClientCount();
                        break;

                    case LicenseTypeEnum.DrabeRiaAntiExploit:
                        productLicenseInfo.LocalSeatCount = ClientCache.Current.GetMBAEClientCount();
                        break;

                    case LicenseTypeEnum.DrabeRiaRAPID:
                        productLicenseInfo.LocalSeatCount = ClientCache.Current.GetMELRETROClientCount();
                        break;

                    // Any other license type is rejected. Because this throws after LicenseInfo
                    // and MachineID have been cleared, the object is left partly changed.
                    default:
                        throw new NotSupportedException(string.Format("License type is not supported: {0}",
                            licenseType));
                }
            }
        }

        /// <summary>
        /// Overload for a single info whose license type must be inferred. It maps ProductCode
        /// through ProductSettings and then defers to the typed overload. A null argument does
        /// nothing.
        /// </summary>
        private void PrepareProductLicenseInfo(ProductLicenseInfo productLicenseInfo)
        {
            if (productLicenseInfo != null)
            {
                // A null result means the product code has no license type. The code does not fall
                // back to a default; it fails instead.
                LicenseTypeEnum? licenseType = ProductSettings.GetLicenseTypeEnum(productLicenseInfo.ProductCode);
                if (!licenseType.HasValue)
                {
                    // The parameter name reported is "productCode" rather than the argument's own
                    // name, so callers see which field could not be mapped.
                    throw new ArgumentException(
                        string.Format(
                            "That ProductLicenseInfo is for product code \"{0}\", which does not map to a license " +
                            "type",
                            productLicenseInfo.ProductCode), "productCode");
                }
                // The typed overload can still throw NotSupportedException if the mapped type is
                // not one of the three it handles.
                PrepareProductLicenseInfo(licenseType.Value, productLicenseInfo);
            }
        }

        /// <summary>
        /// Prepares every entry in a license dictionary, using each key as the license type for its
        /// value. Null values are skipped by the typed overload.
        /// </summary>
        private void PrepareProductLicenseInfo(
            SerializableDictionary<LicenseTypeEnum, ProductLicenseInfo> productLicenseInfos)
        {
            // Only the value objects are changed, never the dictionary itself, so enumerating Keys
            // while indexing back into the dictionary stays valid.
            foreach (LicenseTypeEnum licenseType in productLicenseInfos.Keys)
            {
                PrepareProductLicenseInfo(licenseType, productLicenseInfos[licenseType]);
            }
        }

        #region Admin

        /// <summary>
        /// Creates one administrator, either a local account or a domain/AD account. It returns the
        /// Guid produced by the facade, marks the caller's session for an admin-list refresh, and
        /// turns every failure into a SOAP fault.
        /// </summary>
        [WebMethod]
        public Guid CreateAdmin(string sessionID, AdminInfo adminInfo)
        {
            try
            {
                string LocalClientIP;
                string LocalOperator;
                Guid LocalUserID;
                AdminPermission LocalPermission;
                List<Guid> LocalGroupList;

                // This overload also returns the operator's user ID and AD group list, which are
                // needed further down to describe the operator's role and managed client groups.
                if (!DALRITRO.Server.WindowsService.Session.Current.ValidateSession(sessionID, out LocalClientIP, out LocalOperator,
                    out LocalUserID, out LocalPermission, out LocalGroupList))
                {
                    throw new MyException(GlobalStrings.SessionTimeout_Message, (int)ServerErrorCodes.SessionIDExpired);
                }

                // The case-insensitive match on "Admin" lets the built-in account through even
                // without the AccessAdmin permission; every other operator needs that permission.
                if (string.Compare(LocalOperator, "Admin", true) != 0
                    && !LocalPermission.HasPermission(FunctionEnum.AccessAdmin))
                {
                    throw new Exception(GlobalStrings.UnauthorizedAccess_Message);
                }

                // A permission value equal to the PowerUser template is stored as -1 instead of
                // the template's own value.
                if (adminInfo.Permission == AdminPermissionTemplate.PowerUser.Permission)
                {
                    adminInfo.Permission = -1;
                }

                BusinessFacade LocalBusinessFacade = new BusinessFacade(LocalOperator, LocalClientIP);
                // If the operator has no admin row of their own, for example because they signed
                // in through an AD group, their role and managed groups are rebuilt from the user
                // ID plus the session's group list.
                AdminInfo LocalOperatorInfo = LocalBusinessFacade.GetAdminByUserID(LocalUserID);
                if (LocalOperatorInfo == null)
                {
                    LocalOperatorInfo = new AdminInfo();
                    LocalOperatorInfo.Role = LocalBusinessFacade.GetUserRole(LocalUserID, LocalGroupList);
                    LocalOperatorInfo.ManagedClientGroups =
                        LocalBusinessFacade.GetUserManagedClientGroup(LocalUserID, LocalGroupList);
                }

                // Example: a new admin with Role Administrator and a submitted GroupRole other
                // than All is forced to All; for any other role the submitted GroupRole is kept.
                adminInfo.GroupRole = adminInfo.Role == AdminRoleEnum.Administrator
                    ? GroupRoleEnum.All
                    : adminInfo.GroupRole;

                if (LocalOperatorInfo.Role == AdminRoleEnum.Group
                    || adminInfo.GroupRole == GroupRoleEnum.All)
                {
                    // Use the operator's managed client groups when the operator is a group administrator or the
                    // group role is "All".
                    adminInfo.ManagedClientGroups = LocalOperatorInfo.ManagedClientGroups;
                }

                Guid result;

                if (adminInfo.UserName.IndexOf("\\") > -1 ||
                    adminInfo.UserName.IndexOf("@") > -1)
                {
                    //Domain User
                    if (!AppHelper.ServerIsInDomain)
                    {
                        throw new Exception(GlobalStrings.ServerNotInDomain_Message);
                    }
                    String LocalDomainAdminName;
                    String LocalPassword;
                    // The stored domain admin credentials are read through the session. An empty
                    // name means none are configured, and that case is reported with error number
                    // 1008.
                    GetDomainAdminInfo(sessionID, out LocalDomainAdminName, out LocalPassword);
                    if (string.IsNullOrEmpty(LocalDomainAdminName))
                    {
                        throw new MyException(
                            string.Format(GlobalStrings.DomainAdminMissing_Message,
                                (adminInfo.IsADGroup ? "AD group" : "domain account")), 1008);
                    }
                    // Directory lookups inside the facade can fail with a COMException, which is
                    // translated here into a message for the user.
                    try
                    {
                        result = new BusinessFacade(LocalOperator, LocalClientIP).CreateAdmin(adminInfo,
                            LocalDomainAdminName, LocalPassword);
                    }
                    catch (COMException e)
                    {
                        // If the directory server is down, the error names the domain that could
                        // not be reached. A plain Exception is used here, so the outer handler
                        // sends it without an error number.
                        if (e.ErrorCode == (int)ADErrorCode.AD_SERVERDOWN)
                        {
                            throw new Exception(
                                string.Format(GlobalStrings.DomainNotAccessible_Message,
                                    ClientHostInfo.GetDomain()), e);
                        }

                        // Any other directory error is reported as missing domain credentials with
                        // number 1008. Because MyException is caught by the outer handler, that
                        // number reaches the fault.
                        throw new MyException(
                            string.Format(GlobalStrings.DomainAdminMissing_Message,
                                (adminInfo.IsADGroup ? "AD group" : "domain account")), 1008, e);
                    }
                }
                else
                {
                    // Local accounts are created without domain credentials.
                    result = new BusinessFacade(LocalOperator, LocalClientIP)
                        .CreateAdmin(adminInfo, null, null);
                }

                // The refresh notice is set only after creation succeeds; on any exception this
                // line is skipped.
                DALRITRO.Server.WindowsService.Session.Current.SetNotifyDataType(sessionID, NotifyDataTypeEnum.RefreshAdmin);

                return result;
            }
            catch (MyException exception)
            {
                // MyException carries its own Number, so this is the one handler that passes an
                // explicit code (such as SessionIDExpired or 1008) into the fault.
                Logger.Instance.Error(exception, "Error creating administrator: {0}", exception);

                throw WebServiceHelper.RaiseException("CreateAdmin", exception.Message, exception.Number, exception.Source,
                    WebServiceHelper.FaultCode.ServerFault);
            }
            catch (SqlException exception)
            {
                Logger.Instance.Error(exception, "Error creating administrator: {0}", exception);

                if (exception.Number == 2601 || exception.Number == 2627)
                {
                    // 2601: Row being added conflicts with unique index (SQL Server 2000)
                    // 2627: Row being added conflicts with unique key (SQL Server 2005)
                    throw WebServiceHelper.RaiseException("CreateAdmin", "The user name already exists.", exception.Source,
                        WebServiceHelper.FaultCode.ServerFault);
                }

                // Connection-level SQL errors, such as server missing, access denied or network
                // unreachable, all collapse into the single SQLServerConnectionFailed number so
                // the client can treat them alike.
                if (exception.Number == (int)ServerErrorCodes.CanntConnetToDB || exception.Number == (int)DBErrorCodes.SQLServer_ServerNotExist || exception.Number == (int)DBErrorCodes.SQLServer_AccessDenied ||
                    exception.Number == (int)DBErrorCodes.SQLServer_NetworkNotAccessible || exception.Number == (int)DBErrorCodes.SQLServer_NetworkPathNotFound)
                {
                    throw WebServiceHelper.RaiseException("CreateAdmin", exception.Message, (int)DBErrorCodes.SQLServerConnectionFailed, exception.Source,
                        WebServiceHelper.FaultCode.ServerFault);
                }
                // Any other SQL error is sent with its message but without a number.
                throw WebServiceHelper.RaiseException("CreateAdmin", exception.Message, exception.Source,
                    WebServiceHelper.FaultCode.ServerFault);
            }
            catch (Exception exception)
            {
                Logger.Instance.Error(exception, "Error creating administrator: {0}", exception);

                throw WebServiceHelper.RaiseException("CreateAdmin", exception.Message, exception.Source,
                    WebServiceHelper.FaultCode.ServerFault);
            }
        }

        /// <summary>
        /// One cancel event per session with a domain import in progress. BatchCreateAdmin adds and
        /// removes entries, and CancelBatchCreateAdmin signals them, so it allows at most one
        /// import per session at a time.
        /// </summary>
        private static readonly ConcurrentDictionary<string, ManualResetEvent> CancelBatchImportDomainUserEvent =
            new ConcurrentDictionary<string, ManualResetEvent>();

        /// <summary>
        /// Imports a list of domain administrators in a single facade call, which can be stopped
        /// part way through by CancelBatchCreateAdmin from the same session. It returns the
        /// negation of the facade's result.
        /// </summary>
        [WebMethod]
        public bool BatchCreateAdmin(string sessionID, List<AdminInfo> adminList)
        {
            ManualResetEvent cancelBatchImportDomainUserEvent;
            bool returnValue = false;
            // Set to true only once this call has registered its own cancel event, so the finally
            // block never removes an event that belongs to another run in the same session.
            bool importDomainAdministratorsStarted = false;

            try
            {
                string localClientIP;
                string localOperator;
                Guid localUserID;
                AdminPermission localPermission;
                List<Guid> localGroupList;

                if (!DALRITRO.Server.WindowsService.Session.Current.ValidateSession(sessionID, out localClientIP, out localOperator,
                    out localUserID, out localPermission, out localGroupList))
                {
                    throw new MyException(GlobalStrings.SessionTimeout_Message, (int)ServerErrorCodes.SessionIDExpired);
                }

                if (string.Compare(localOperator, "Admin", true) != 0
                    && !localPermission.HasPermission(FunctionEnum.AccessAdmin))
                {
                    throw new Exception(GlobalStrings.UnauthorizedAccess_Message);
                }
                // Unlike CreateAdmin, the batch path assumes every entry is a domain account, so
                // the domain and credential checks run up front for the whole list.
                if (!AppHelper.ServerIsInDomain)
                {
                    throw new Exception(GlobalStrings.ServerNotInDomain_Message);
                }
                String localDomainAdminName;
                String localPassword;
                GetDomainAdminInfo(sessionID, out localDomainAdminName, out localPassword);
                if (string.IsNullOrEmpty(localDomainAdminName))
                {
                    throw new MyException(GlobalStrings.DomainAdminMissing2_Message, 1008);
                }

                // An event already present for this session means an import is running. This call
                // throws before setting the started flag, which leaves that run's event in place.
                if (CancelBatchImportDomainUserEvent.TryGetValue(sessionID, out cancelBatchImportDomainUserEvent))
                {
                    throw new Exception(GlobalStrings.ImportDomainRunning_Message);
                }

                // The event starts unsignalled and is passed to the facade, which is expected to
                // watch it while importing.
                cancelBatchImportDomainUserEvent = new ManualResetEvent(false);
                if (!CancelBatchImportDomainUserEvent.TryAdd(sessionID, cancelBatchImportDomainUserEvent))
                {
                    throw new Exception(GlobalStrings.ImportDomainFailed_Message);
                }

                // From here on, the finally block is responsible for removing and disposing the
                // event, whatever the outcome.
                importDomainAdministratorsStarted = true;

                try
                {
                    // The operator's role and groups are resolved in the same way as in
                    // CreateAdmin, and they are resolved once for the whole batch.
                    BusinessFacade localBusinessFacade = new BusinessFacade(localOperator, localClientIP);
                    AdminInfo localOperatorInfo = localBusinessFacade.GetAdminByUserID(localUserID);
                    if (localOperatorInfo == null)
                    {
                        localOperatorInfo = new AdminInfo();
                        localOperatorInfo.Role = localBusinessFacade.GetUserRole(localUserID,
                            localGroupList);
                        localOperatorInfo.ManagedClientGroups =
                            localBusinessFacade.GetUserManagedClientGroup(localUserID, localGroupList);
                    }

                    foreach (AdminInfo adminInfo in adminList)
                    {
                        // Example: an entry with Role Administrator always ends up with GroupRole
                        // All, and the next check then gives it the operator's groups when the
                        // operator is an Administrator.
                        adminInfo.GroupRole = adminInfo.Role == AdminRoleEnum.Administrator
                            ? GroupRoleEnum.All
                            : adminInfo.GroupRole;

                        if (localOperatorInfo.Role == AdminRoleEnum.Group
                            || (localOperatorInfo.Role == AdminRoleEnum.Administrator && adminInfo.GroupRole == GroupRoleEnum.All))
                        {
                            // Use the operator's managed client groups when the operator is a group administrator, or
                            // when the operator is an administrator and the group role is "All".
                            adminInfo.ManagedClientGroups = localOperatorInfo.ManagedClientGroups;
                        }
                    }

                    // Negates the facade's return value. If the facade throws, returnValue stays
                    // false and the exception is rethrown as a fault.
                    returnValue = !localBusinessFacade.BatchCreateAdmin(adminList, cancelBatchImportDomainUserEvent);
                }
                catch (COMException e)
                {
                    // The directory errors are translated just as in CreateAdmin, but without the
                    // account-kind wording.
                    if (e.ErrorCode == (int)ADErrorCode.AD_SERVERDOWN)
                    {
                        throw new Exception(
                            string.Format(GlobalStrings.DomainNotAccessible_Message, ClientHostInfo.GetDomain()),
                            e);
                    }
                    // Thrown inside the outer try, so the outer MyException handler keeps number
                    // 1008 in the fault.
                    throw new MyException(GlobalStrings.DomainAdminMissing2_Message, 1008, e);
                }

                // Runs only after a successful import, because a translated COMException skips it.
                DALRITRO.Server.WindowsService.Session.Current.SetNotifyDataType(sessionID, NotifyDataTypeEnum.RefreshAdmin);
            }
            catch (MyException exception)
            {
                Logger.Instance.Error(exception, "Error creating a batch of admins: {0}", exception);

                throw WebServiceHelper.RaiseException("BatchCreateAdmin", exception.Message, exception.Number, exception.Source,
                    WebServiceHelper.FaultCode.ServerFault);
            }
            catch (SqlException exception)
            {
                Logger.Instance.Error(exception, "Error creating a batch of admins: {0}", exception);

                if (exception.Number == 2601 || exception.Number == 2627)
                {
                    // 2601: Row being added conflicts with unique index (SQL Server 2000)
                    // 2627: Row being added conflicts with unique key (SQL Server 2005)
                    throw WebServiceHelper.RaiseException("BatchCreateAdmin", "The user name already exists.", exception.Source,
                        WebServiceHelper.FaultCode.ServerFault);
                }

                if (exception.Number == (int)ServerErrorCodes.CanntConnetToDB || exception.Number == (int)DBErrorCodes.SQLServer_ServerNotExist || exception.Number == (int)DBErrorCodes.SQLServer_AccessDenied ||
                    exception.Number == (int)DBErrorCodes.SQLServer_NetworkNotAccessible || exception.Number == (int)DBErrorCodes.SQLServer_NetworkPathNotFound)
                {
                    throw WebServiceHelper.RaiseException("BatchCreateAdmin", exception.Message, (int)DBErrorCodes.SQLServerConnectionFailed, exception.Source,
                        WebServiceHelper.FaultCode.ServerFault);
                }

                throw WebServiceHelper.RaiseException("BatchCreateAdmin", exception.Message, exception.Source,
                    WebServiceHelper.FaultCode.ServerFault);
            }
            catch (Exception exception)
            {
                Logger.Instance.Error(exception, "Error creating a batch of admins: {0}", exception);

                throw WebServiceHelper.RaiseException("BatchCreateAdmin", exception.Message, exception.Source,
                    WebServiceHelper.FaultCode.ServerFault);
            }
            finally
            {
                // The event is removed and disposed whether the import succeeded, failed or was
                // cancelled. After this, CancelBatchCreateAdmin reports that no import is running.
                if (importDomainAdministratorsStarted)
                {
                    // The removal and the log message are tied to whether this session's entry was
                    // still present.
                    if (CancelBatchImportDomainUserEvent.TryRemove(sessionID, out cancelBatchImportDomainUserEvent))
                    {
                        Logger.Instance.Info("Successfully removed cancel event.");
                        cancelBatchImportDomainUserEvent.Dispose();
                    }
                    else
                    {
                        Logger.Instance.Error("Failed to remove cancel event.");
                    }
                }
            }

            // Reached only when no exception escaped, since every catch rethrows.
            return returnValue;
        }

        /// <summary>
        /// Signals the cancel event of a running BatchCreateAdmin for the same session ID and logs
        /// an admin event. It returns right away and does not wait for the import to stop.
        /// </summary>
        [WebMethod]
        public void CancelBatchCreateAdmin(string sessionID)
        {
            try
            {
                String localClientIP;
                String localOperator;
                AdminPermission localPermission;

                // This shorter overload gives no user ID or group list, since cancelling needs
                // only the operator name, the client IP and the permission.
                if (!DALRITRO.Server.WindowsService.Session.Current.ValidateSession(sessionID, out localClientIP, out localOperator,
                    out localPermission))
                {
                    throw new MyException(GlobalStrings.SessionTimeout_Message, (int)ServerErrorCodes.SessionIDExpired);
                }

                if (string.Compare(localOperator, "Admin", true) != 0 &&
                    !localPermission.HasPermission(FunctionEnum.AccessAdmin))
                {
                    throw new Exception(GlobalStrings.UnauthorizedAccess_Message);
                }

                ManualResetEvent cancelBatchImportDomainUserEvent;

                // Only the import registered under this session ID can be cancelled; a different
                // session's run is never found here.
                if (!CancelBatchImportDomainUserEvent.TryGetValue(sessionID, out cancelBatchImportDomainUserEvent))
                {
                    throw new Exception(GlobalStrings.ImportDomainNotRunning_Message);
                }

                // Set the "Cancel" wait handle to indicate that the BatchCreateAdmin should give up trying to import
                // the Domain Admins.
                cancelBatchImportDomainUserEvent.Set();

                // The request is logged as an admin event after the signal is sent.
                new BusinessFacade(localOperator, localClientIP).LogAdminEvent(AdminEventCategoryEnum.Admin,
                    AdminEventEnum.ReqCancel, "Cancel importing domain accounts.");
            }
            catch (MyException exception)
            {
                Logger.Instance.Error(exception, "Error canceling batch admin creation: {0}", exception);

                throw WebServiceHelper.RaiseException("CancelBatchCreateAdmin", exception.Message, exception.Number,
                    exception.Source, WebServiceHelper.FaultCode.ServerFault);
            }
            catch (SqlException exception)
            {
                Logger.Instance.Error(exception, "Error canceling batch admin creation: {0}", exception);

                // These SQL handlers match the other admin methods, so the duplicate-name and
                // connection mappings apply here too.
                if (exception.Number == 2601 || exception.Number == 2627)
                {
                    // 2601: Row being added conflicts with unique index (SQL Server 2000)
                    // 2627: Row being added conflicts with unique key (SQL Server 2005)
                    throw WebServiceHelper.RaiseException("CancelBatchCreateAdmin", "The user name already exists.",
                        exception.Source, WebServiceHelper.FaultCode.ServerFault);
                }

                if (exception.Number == (int)ServerErrorCodes.CanntConnetToDB || exception.Number == (int)DBErrorCodes.SQLServer_ServerNotExist || exception.Number == (int)DBErrorCodes.SQLServer_AccessDenied ||
                    exception.Number == (int)DBErrorCodes.SQLServer_NetworkNotAccessible || exception.Number == (int)DBErrorCodes.SQLServer_NetworkPathNotFound)
                {
                    throw WebServiceHelper.RaiseException("CancelBatchCreateAdmin", exception.Message, (int)DBErrorCodes.SQLServerConnectionFailed, exception.Source,
                        WebServiceHelper.FaultCode.ServerFault);
                }

                throw WebServiceHelper.RaiseException("CancelBatchCreateAdmin", exception.Message, exception.Source,
                    WebServiceHelper.FaultCode.ServerFault);
            }
            catch (Exception exception)
            {
                Logger.Instance.Error(exception, "Error canceling batch admin creation: {0}", exception);

                throw WebServiceHelper.RaiseException("CancelBatchCreateAdmin", exception.Message, exception.Source,
                    WebServiceHelper.FaultCode.ServerFault);
            }
        }

        /// <summary>
        /// Updates an administrator. It keeps or resets managed client groups according to the
        /// operator's role, refreshes the UserCache, and ends the edited user's sessions when the
        /// account changed or was disabled.
        /// </summary>
        [WebMethod]
        public void ModifyAdmin(string sessionID, AdminInfo adminInfo)
        {
            try
            {
                String LocalClientIP;
                String LocalOperator;
                Guid LocalUserID;
                AdminPermission LocalPermission;
                List<Guid> LocalGroupList;

                if (!DALRITRO.Server.WindowsService.Session.Current.ValidateSession(sessionID, out LocalClientIP, out LocalOperator,
                    out LocalUserID, out LocalPermission, out LocalGroupList))
                {
                    throw new MyException(GlobalStrings.SessionTimeout_Message, (int)ServerErrorCodes.SessionIDExpired);
                }

                if (string.Compare(LocalOperator, "Admin", true) != 0
                    && !LocalPermission.HasPermission(FunctionEnum.AccessAdmin))
                {
                    throw new Exception(GlobalStrings.UnauthorizedAccess_Message);
                }

                // The built-in "Admin" account, matched without regard to case, can be edited but
                // never disabled.
                if (!adminInfo.IsEnabled && string.Compare(adminInfo.UserName, "Admin", true) == 0)
                {
                    throw new Exception(GlobalStrings.DisableDefaultAdmin_Message);
                }

                // The same PowerUser-to-minus-one substitution as in CreateAdmin, so stored
                // permissions stay consistent across create and modify.
                if (adminInfo.Permission == AdminPermissionTemplate.PowerUser.Permission)
                {
                    adminInfo.Permission = -1;
                }

                BusinessFacade LocalBusinessFacade = new BusinessFacade(LocalOperator, LocalClientIP);
                // The stored record is read before the update. It supplies the groups to keep and
                // the baseline for the change check further down.
                AdminInfo LocalOldAdminInfo = LocalBusinessFacade.GetAdminByUserID(adminInfo.x_ID);

                // When the operator's own role is Group, the submitted groups are ignored and the
                // target keeps its existing managed groups.
                if (LocalBusinessFacade.GetUserRole(LocalUserID, LocalGroupList) == AdminRoleEnum.Group)
                {
                    adminInfo.ManagedClientGroups = LocalOldAdminInfo.ManagedClientGroups;
                }
                else if (adminInfo.Role == AdminRoleEnum.Administrator
                    || adminInfo.GroupRole == GroupRoleEnum.All)
                {
                    // For an Administrator, or for a GroupRole of All, the list is cleared and
                    // holds just the group built from this fixed ID.
                    adminInfo.ManagedClientGroups.Clear();
                    adminInfo.ManagedClientGroups.Add(new ClientGroup("00B9C1A1-41D3-4BD9-90CF-4F06498EF0C1"));
                }
                LocalBusinessFacade.ModifyAdmin(adminInfo);
                // The cache is updated after the database write, using access groups fetched with
                // the target's ID and the operator's session group list.
                UserCache.Current.UpdateUserGroups(adminInfo, LocalBusinessFacade.GetAllAccessGroups(adminInfo.x_ID, LocalGroupList));

                // The edited user's sessions are dropped if UserInfoIsChanged reports a difference
                // between the stored and submitted records, or if the account is now disabled.
                if (UserInfoIsChanged(LocalOldAdminInfo, adminInfo) || !adminInfo.IsEnabled)
                {
                    // The built-in "Admin" account never has its sessions removed; the other
                    // branches only request an admin-list refresh.
                    if (string.Compare(adminInfo.UserName, "Admin", true) != 0)
                    {
                        DALRITRO.Server.WindowsService.Session.Current.RemoveSessionByUserID(adminInfo.x_ID, adminInfo.IsADGroup);
                        DALRITRO.Server.WindowsService.Session.Current.SetNotifyDataType(sessionID, NotifyDataTypeEnum.RefreshAdmin);
                        // When operators change or disable their own account, the update is
                        // already saved. This exception only tells their client that its session
                        // has ended.
                        if (string.Compare(LocalOperator, adminInfo.UserName, true) == 0)
                        {
                            throw new MyException(GlobalStrings.SessionTimeout_Message, (int)ServerErrorCodes.SessionIDExpired);
                        }
                    }
                    else
                    {
                        DALRITRO.Server.WindowsService.Session.Current.SetNotifyDataType(sessionID, NotifyDataTypeEnum.RefreshAdmin);
                    }
                }
                else
                {
                    DALRITRO.Server.WindowsService.Session.Current.SetNotifyDataType(sessionID, NotifyDataTypeEnum.RefreshAdmin);
                }
            }
            catch (MyException exception)
            {
                Logger.Instance.Error(exception, "Error modifying admin: {0}", exception);

                throw WebServiceHelper.RaiseException("ModifyAdmin", exception.Message, exception.Number, exception.Source,
                    WebServiceHelper.FaultCode.ServerFault);
            }
            catch (SqlException exception)
            {
                Logger.Instance.Error(exception, "Error modifying admin: {0}", exception);

                if (exception.Number == 2601 || exception.Number == 2627)
                {
                    // 2601: Row being added conflicts with unique index (SQL Server 2000)
                    // 2627: Row being added conflicts with unique key (SQL Server 2005)
                    throw WebServiceHelper.RaiseException("ModifyAdmin", "The user name already exists.", exception.Source,
                        WebServiceHelper.FaultCode.ServerFault);
                }

                if (exception.Number == (int)ServerErrorCodes.CanntConnetToDB || exception.Number == (int)DBErrorCodes.SQLServer_ServerNotExist || exception.Number == (int)DBErrorCodes.SQLServer_AccessDenied ||
                    exception.Number == (int)DBErrorCodes.SQLServer_NetworkNotAccessible || exception.Number == (int)DBErrorCodes.SQLServer_NetworkPathNotFound)
                {
                    throw WebServiceHelper.RaiseException("ModifyAdmin", exception.Message, (int)DBErrorCodes.SQLServerConnectionFailed, exception.Source,
                        WebServiceHelper.FaultCode.ServerFault);
                }

                throw WebServiceHelper.RaiseException("ModifyAdmin", exception.Message, exception.Source,
                    WebServiceHelper.FaultCode.ServerFault);
            }
            catch (ChangeConflictException exception)
            {
                // LINQ to SQL raises this when the row being updated no longer matches, and the
                // client receives the "admin does not exist" message instead of the raw conflict
                // text.
                Logger.Instance.Error(exception,
                    "Error modifying admin (the admin may have been removed by another user): {0}",
                    exception);
                throw WebServiceHelper.RaiseException("ModifyAdmin", GlobalStrings.NotExistsAdmin_Message,
                    exception.Source, WebServiceHelper.FaultCode.ServerFault);
            }
            catch (Exception exception)
            {
                Logger.Instance.Error(exception, "Error modifying admin: {0}", exception);

                throw WebServiceHelper.RaiseException("ModifyAdmin", exception.Message, exception.Source,
                    WebServiceHelper.FaultCode.ServerFault);
            }
        }

        /// <summary>
        /// Deletes one administrator, ends that user's sessions, removes the user from the
        /// UserCache, and requests an admin-list refresh for the caller.
        /// </summary>
        [WebMethod]
        public void RemoveAdmin(string sessionID, AdminInfo adminInfo)
        {
            try
            {
                String LocalClientIP;
                String LocalOperator;
                AdminPermission LocalPermission;

                if (!DALRITRO.Server.WindowsService.Session.Current.ValidateSession(sessionID, out LocalClientIP, out LocalOperator,
                    out LocalPermission))
                {
                    throw new MyException(GlobalStrings.SessionTimeout_Message, (int)ServerErrorCodes.SessionIDExpired);
                }

                if (string.Compare(LocalOperator, "Admin", true) != 0
                    && !LocalPermission.HasPermission(FunctionEnum.AccessAdmin))
                {
                    throw new Exception(GlobalStrings.UnauthorizedAccess_Message);
                }

                // The built-in "Admin" account, matched without regard to case, is refused before
                // anything is deleted.
                if (string.Compare(adminInfo.UserName, "Admin", true) == 0)
                {
                    throw new Exception(GlobalStrings.DeleteDefaultAdmin_Message);
                }

                // The database delete comes first; if it throws, sessions and the cache are left
                // as they were.
                new BusinessFacade(LocalOperator, LocalClientIP).RemoveAdmin(adminInfo);
                DALRITRO.Server.WindowsService.Session.Current.RemoveSessionByUserID(adminInfo.x_ID, adminInfo.IsADGroup);
                DALRITRO.Server.WindowsService.Session.Current.SetNotifyDataType(sessionID, NotifyDataTypeEnum.RefreshAdmin);
                UserCache.Current.DeleteUser(adminInfo.x_ID);

                // Removing yourself succeeds fully, and then the SessionIDExpired fault tells the
                // client to treat its session as over.
                if (string.Compare(LocalOperator, adminInfo.UserName, true) == 0)
                {
                    throw new MyException(GlobalStrings.SessionTimeout_Message, (int)ServerErrorCodes.SessionIDExpired);
                }
            }
            catch (MyException exception)
            {
                Logger.Instance.Error(exception, "Error removing admin: {0}", exception);

                throw WebServiceHelper.RaiseException("RemoveAdmin", exception.Message, exception.Number, exception.Source,
                    WebServiceHelper.FaultCode.ServerFault);
            }
            catch (SqlException exception)
            {
                Logger.Instance.Error(exception, "Error removing admin: {0}", exception);

                if (exception.Number == (int)ServerErrorCodes.CanntConnetToDB || exception.Number == (int)DBErrorCodes.SQLServer_ServerNotExist || exception.Number == (int)DBErrorCodes.SQLServer_AccessDenied ||
                    exception.Number == (int)DBErrorCodes.SQLServer_NetworkNotAccessible || exception.Number == (int)DBErrorCodes.SQLServer_NetworkPathNotFound)
                {
                    throw WebServiceHelper.RaiseException("RemoveAdmin", exception.Message, (int)DBErrorCodes.SQLServerConnectionFailed, exception.Source,
                        WebServiceHelper.FaultCode.ServerFault);
                }

                throw WebServiceHelper.RaiseException("RemoveAdmin", exception.Message, exception.Source,
                    WebServiceHelper.FaultCode.ServerFault);
            }
            catch (Exception exception)
            {
                Logger.Instance.Error(exception, "Error removing admin: {0}", exception);

                throw WebServiceHelper.RaiseException("RemoveAdmin", exception.Message, exception.Source,
                    WebServiceHelper.FaultCode.ServerFault);
            }
        }

        /// <summary>
        /// Deletes a list of administrators in one facade call, then clears each one's sessions and
        /// cache entry.
        /// </summary>
        [WebMethod]
        public void BatchRemoveAdmin(string sessionID, List<AdminInfo> adminList)
        {
            try
            {
                String LocalClientIP;
                String LocalOperator;
                AdminPermission LocalPermission;

                if (!DALRITRO.Server.WindowsService.Session.Current.ValidateSession(sessionID, out LocalClientIP, out LocalOperator,
                    out LocalPermission))
                {
                    throw new MyException(GlobalStrings.SessionTimeout_Message, (int)ServerErrorCodes.SessionIDExpired);
                }

                if (string.Compare(LocalOperator, "Admin", true) != 0
                    && !LocalPermission.HasPermission(FunctionEnum.AccessAdmin))
                {
                    throw new Exception(GlobalStrings.UnauthorizedAccess_Message);
                }

                // If the facade throws, no sessions or cache entries are touched.
                new BusinessFacade(LocalOperator, LocalClientIP).BatchRemoveAdmin(adminList);

                // Self-removal is only noted while looping, so every entry is still cleaned up
                // before the session-expired fault is raised once at the end.
                bool localExitCurrentSession = false;
                for (int i = 0, count = adminList.Count; i < count; i++)
                {
                    DALRITRO.Server.WindowsService.Session.Current.RemoveSessionByUserID(adminList[i].x_ID, adminList[i].IsADGroup);
                    if (string.Compare(LocalOperator, adminList[i].UserName, true) == 0)
                    {
                        localExitCurrentSession = true;
                    }
                    UserCache.Current.DeleteUser(adminList[i].x_ID);
                }

                DALRITRO.Server.WindowsService.Session.Current.SetNotifyDataType(sessionID, NotifyDataTypeEnum.RefreshAdmin);

                // Raised after the refresh notice, so the removal stays in effect even though the
                // caller receives a fault.
                if (localExitCurrentSession)
                {
                    throw new MyException(GlobalStrings.SessionTimeout_Message, (int)ServerErrorCodes.SessionIDExpired);
                }
            }
            catch (MyException exception)
            {
                Logger.Instance.Error(exception, "Error removing batch of admins: {0}", exception);

                throw WebServiceHelper.RaiseException("BatchRemoveAdmin", exception.Message, exception.Number, exception.Source,
                    WebServiceHelper.FaultCode.ServerFault);
            }
            catch (SqlException exception)
            {
                Logger.Instance.Error(exception, "Error removing batch of admins: {0}", exception);

                if (exception.Number == (int)ServerErrorCodes.CanntConnetToDB || exception.Number == (int)DBErrorCodes.SQLServer_ServerNotExist || exception.Number == (int)DBErrorCodes.SQLServer_AccessDenied ||
                    exception.Number == (int)DBErrorCodes.SQLServer_NetworkNotAccessible || exception.Number == (int)DBErrorCodes.SQLServer_NetworkPathNotFound)
                {
                    throw WebServiceHelper.RaiseException("BatchRemoveAdmin", exception.Message, (int)DBErrorCodes.SQLServerConnectionFailed, exception.Source,
                        WebServiceHelper.FaultCode.ServerFault);
                }

                throw WebServiceHelper.RaiseException("BatchRemoveAdmin", exception.Message, exception.Source,
                    WebServiceHelper.FaultCode.ServerFault);
            }
            catch (Exception exception)
            {
                Logger.Instance.Error(exception, "Error removing batch of admins: {0}", exception);

                throw WebServiceHelper.RaiseException("BatchRemoveAdmin", exception.Message, exception.Source,
                    WebServiceHelper.FaultCode.ServerFault);
            }
        }

        /// <summary>
        /// Returns every administrator from the facade and requires only a valid session.
        /// </summary>
        [WebMethod]
        public List<AdminInfo> GetAdminList(string sessionID)
        {
            try
            {
                // The single-argument ValidateSession is used, so no operator name or permission
                // comes from the session here.
                if (!DALRITRO.Server.WindowsService.Session.Current.ValidateSession(sessionID))
                {
                    throw new MyException(GlobalStrings.SessionTimeout_Message, (int)ServerErrorCodes.SessionIDExpired);
                }

                // The facade's operator name comes from WebServiceHelper.GetUserName() rather than
                // from the session.
                return new BusinessFacade(WebServiceHelper.GetUserName()).GetAdminList();
            }
            catch (MyException exception)
            {
                Logger.Instance.Error(exception, "Error getting admin list: {0}", exception);

                throw WebServiceHelper.RaiseException("GetAdminList", exception.Message, exception.Number, exception.Source,
                    WebServiceHelper.FaultCode.ServerFault);
            }
            catch (SqlException exception)
            {
                Logger.Instance.Error(exception, "Error getting admin list: {0}", exception);

                if (exception.Number == (int)ServerErrorCodes.CanntConnetToDB || exception.Number == (int)DBErrorCodes.SQLServer_ServerNotExist || exception.Number == (int)DBErrorCodes.SQLServer_AccessDenied ||
                    exception.Number == (int)DBErrorCodes.SQLServer_NetworkNotAccessible || exception.Number == (int)DBErrorCodes.SQLServer_NetworkPathNotFound)
                {
                    throw WebServiceHelper.RaiseException("GetAdminList", exception.Message, (int)DBErrorCodes.SQLServerConnectionFailed, exception.Source,
                        WebServiceHelper.FaultCode.ServerFault);
                }

                throw WebServiceHelper.RaiseException("GetAdminList", exception.Message, exception.Source,
                    WebServiceHelper.FaultCode.ServerFault);
            }
            catch (Exception exception)
            {
                Logger.Instance.Error(exception, "Error getting admin list: {0}", exception);

                throw WebServiceHelper.RaiseException("GetAdminList", exception.Message, exception.Source,
                    WebServiceHelper.FaultCode.ServerFault);
            }
        }
        #endregion
    }
}
