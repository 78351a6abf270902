/*
 * Exposes licensing and server-settings operations as SOAP web methods on the partial service
 * class. Every web method except TestServerUrl first validates the caller's session through
 * Session.Current. It then delegates to LicenseManager, ClientCache, AppHelper, the application
 * config file or BusinessFacade, and records changes with BusinessFacade.LogAdminEvent. Failures
 * are logged and rethrown as SOAP faults by WebServiceHelper.RaiseException, which carries the
 * error number when the exception is a MyException; key redemption instead reports failure inside
 * its response object. The network and database setters accept the "Admin" user or a caller
 * holding the matching permission, validate the input, and then start IPManagement.exe hidden to
 * apply or restart.
 */
using System;
using System.Collections.Generic;
using System.Data.SqlClient;
using System.Diagnostics;
using System.DirectoryServices;
using System.Web.Services;
using DALRITRO.Server.Business;
using DALRITRO.Server.Business.Licensing;
using DALRITRO.Server.DataAccess;
using DALRITRO.Server.Model;
using DALRITRO.Server.WindowsService.Responses;
using Microsoft.Web.Services3;
using System.Net;
using System.Configuration;
using DALRITRO.Server.Business.EventUtility.Reporting;
using System.IO;
using SC.Common;
using SC.Common.SCHelper;
using SC.Common.Collections;

namespace DALRITRO.Server.WindowsService
{
    /// <summary>
    /// Service that SC Clients communicate with.
    /// </summary>
    public partial class SCWebService : WebService
    {
        /// <summary>
        /// Gets product license information.
        /// </summary>
        /// <param name="sessionID">The SESSIONID.</param>
        /// <param name="productCode">The prosduct code.</param>
        /// <returns>Product license information</returns>
        [WebMethod]
        public ProductLicenseInfo GetProductLicenseInfo(string sessionID, string productCode)
        {
            // Debug trace on entry only; it has no effect on the result.
            SC.Common.Logger.Instance.Debug("In GetProductLicenseInfo");
            try
            {
                // The session check runs before any licensing work, so an expired session never
                // reaches LicenseManager; the MyException raised here is caught by the first
                // handler and keeps its SessionIDExpired number in the fault.
                if (!DALRITRO.Server.WindowsService.Session.Current.ValidateSession(sessionID)) //sessionid timeout,have to go back to login page.
                {
                    throw new MyException(GlobalStrings.SessionTimeout_Message, (int)ServerErrorCodes.SessionIDExpired);
                }
                // A manager is obtained from LicenseManager.CreateObject on every call, and the
                // product's info is then passed to PrepareProductLicenseInfo before it is
                // returned, so callers only ever see it after that step.
                ProductLicenseInfo ret = LicenseManager.CreateObject().GetProductLicenseInfo(productCode, false);
                PrepareProductLicenseInfo(ret);
                return ret;
            }
            catch (MyException ex)
            {
                SC.Common.Logger.Instance.Error(ex, "There was an error getting the product license info for {0}: {1}", productCode, ex);
                // The MyException handler must stay ahead of the general one; it uses the
                // RaiseException overload that carries ex.Number, so clients can tell a session
                // timeout from other errors.
                throw WebServiceHelper.RaiseException(@"GetProductLicenseInfo", ex.Message, ex.Number, ex.Source, WebServiceHelper.FaultCode.ServerFault);
            }
            catch (Exception ex)
            {
                SC.Common.Logger.Instance.Error(ex, "There was an error getting the product license info for {0}: {1}", productCode, ex);
                // Any other exception becomes a fault with no error number, only message and
                // source.
                throw WebServiceHelper.RaiseException(@"GetProductLicenseInfo", ex.Message, ex.Source, WebServiceHelper.FaultCode.ServerFault);
            }
        }

        /// <summary>
        /// Gets all product license information.
        /// </summary>
        /// <param name="sessionID">SessionID</param>
        /// <param name="isManualAccess">Manual browser access?</param>
        /// <returns>All product license information</returns>
        [WebMethod]
        public SerializableDictionary<LicenseTypeEnum, ProductLicenseInfo> GetAllProductLicenseInfo(string sessionID, bool isManualAccess)
        {
            SC.Common.Logger.Instance.Debug("In GetProductLicenseInfo");
            try
            {
                // Unlike the single-product call, this one passes isManualAccess through to
                // ValidateSession.
                if (!DALRITRO.Server.WindowsService.Session.Current.ValidateSession(sessionID, isManualAccess)) //sessionid timeout,have to go back to login page.
                {
                    throw new MyException(GlobalStrings.SessionTimeout_Message, (int)ServerErrorCodes.SessionIDExpired);
                }
                // The result holds one ProductLicenseInfo per LicenseTypeEnum key, and the whole
                // dictionary goes through the dictionary overload of PrepareProductLicenseInfo.
                SerializableDictionary<LicenseTypeEnum, ProductLicenseInfo> ret = LicenseManager.CreateObject().GetAllProductLicenseInfo();
                PrepareProductLicenseInfo(ret);
                return ret;
            }
            catch (Exception ex)
            {
                // One handler covers both cases: it logs, then tries the cast to MyException to
                // pick which RaiseException overload to use.
                SC.Common.Logger.Instance.Error(ex, "There was an error getting the product license info for all products: {0}", ex);
                MyException myException = ex as MyException;

                // A null here means the as-cast failed, so the exception was not a MyException and
                // there is no error number to forward.
                if (object.ReferenceEquals(null, myException))
                {
                    throw WebServiceHelper.RaiseException(@"GetProductLicenseInfo", ex.Message, ex.Source, WebServiceHelper.FaultCode.ServerFault);
                }
                else
                {
                    // The MyException branch keeps the error number, so a session timeout reaches
                    // the client as SessionIDExpired just as in the single-product method.
                    throw WebServiceHelper.RaiseException(@"GetProductLicenseInfo", myException.Message, myException.Number, myException.Source, WebServiceHelper.FaultCode.ServerFault);
                }
            }
        }

        /// <summary>
        /// Gets a value indicating whether is product in trial.
        /// </summary>
        /// <param name="sessionID">The session id.</param>
        /// <param name="productCode">The product code.</param>
        /// <returns>Whether the product is in trial</returns>
        [WebMethod]
        public bool GetIsProductInTrial(string sessionID, string productCode)
        {
            try
            {
                if (!DALRITRO.Server.WindowsService.Session.Current.ValidateSession(sessionID)) //sessionid timeout,have to go back to login page.
                {
                    throw new MyException(GlobalStrings.SessionTimeout_Message, (int)ServerErrorCodes.SessionIDExpired);
                }
                // Trial status is answered by LicenseManager.GetIsProductInLegalEvaluation; the
                // value is returned as is.
                return (LicenseManager.CreateObject().GetIsProductInLegalEvaluation(productCode));
            }
            catch (MyException ex)
            {
                SC.Common.Logger.Instance.Error(ex, "There was an error finding out if product {0} is in trial: {1}", productCode, ex);
                // Session timeouts and other MyExceptions keep their number in the fault; the next
                // handler covers everything else without one.
                throw WebServiceHelper.RaiseException(@"GetIsProductInTrial", ex.Message, ex.Number, ex.Source, WebServiceHelper.FaultCode.ServerFault);
            }
            catch (Exception ex)
            {
                SC.Common.Logger.Instance.Error(ex, "There was an error finding out if product {0} is in trial: {1}", productCode, ex);
                throw WebServiceHelper.RaiseException(@"GetIsProductInTrial", ex.Message, ex.Source, WebServiceHelper.FaultCode.ServerFault);
            }
        }

        /// <summary>
        /// Gets a value indicating whether is product licensed.
        /// </summary>
        /// <param name="sessionID">The session id.</param>
        /// <param name="productCode">The product code.</param>
        /// <returns>Whether the product is licensed.</returns>
        [WebMethod]
        public bool GetIsProductLicensed(string sessionID, string productCode)
        {
            try
            {
                if (!DALRITRO.Server.WindowsService.Session.Current.ValidateSession(sessionID)) //sessionid timeout,have to go back to login page.
                {
                    throw new MyException(GlobalStrings.SessionTimeout_Message, (int)ServerErrorCodes.SessionIDExpired);
                }
                // Logged only after the session check, so rejected sessions leave no debug line
                // here.
                SC.Common.Logger.Instance.Debug("Entering GetIsProductLicensed with product code: {0} in WebService layer", productCode);
                LicenseManager licenseManager = LicenseManager.CreateObject();
                // The manager is null-checked before use; a null manager becomes a plain
                // Exception, which the second handler turns into a fault without an error number.
                if (object.ReferenceEquals(null, licenseManager))
                {
                    throw new Exception("Error initializing Licensing Components...");
                }
                // The licensed flag comes straight from the manager for the given product code.
                return licenseManager.GetIsProductLicensed(productCode);
            }
            catch (MyException ex)
            {
                SC.Common.Logger.Instance.Error(ex, "There was an error finding out if product {0} is licensed: {1}", productCode, ex);
                throw WebServiceHelper.RaiseException(@"GetIsProductLicensed", ex.Message, ex.Number, ex.Source, WebServiceHelper.FaultCode.ServerFault);
            }
            catch (Exception ex)
            {
                SC.Common.Logger.Instance.Error(ex, "There was an error finding out if product {0} is licensed: {1}", productCode, ex);
                throw WebServiceHelper.RaiseException(@"GetIsProductLicensed", ex.Message, ex.Source, WebServiceHelper.FaultCode.ServerFault);
            }
        }

        /// <summary>
        /// Redeems the license key for the product and returns the product's licensed status
        /// </summary>
        /// <param name="productCode">The product code.</param>
        /// <param name="licenseKey">The license key.</param>
        /// <param name="sessionID">The session id.</param>
        /// <returns>Result of redeeming the product</returns>
        [WebMethod]
        public RedeemLicenseKeyResponse RedeemLicenseKeyForProduct(string sessionID, string productCode, string licenseKey)
        {
            // The response is created before the try so that each handler can mark failure on it;
            // this method returns that object in all cases and raises no SOAP fault.
            RedeemLicenseKeyResponse ret = new RedeemLicenseKeyResponse();
            try
            {
                if (!DALRITRO.Server.WindowsService.Session.Current.ValidateSession(sessionID))
                {
                    throw new MyException(GlobalStrings.SessionTimeout_Message, (int)ServerErrorCodes.SessionIDExpired);
                }
                SC.Common.Logger.Instance.Debug("Entering RedeemLicenseKeyForProduct with product code: {0} and sessionID: {1} in WebService layer", productCode, sessionID);
                string clientIP = string.Empty;
                string userName = string.Empty;
                // This overload also yields the client IP and user name, which the BusinessFacade
                // below needs to attribute the audit entry.
                if (!DALRITRO.Server.WindowsService.Session.Current.ValidateSession(sessionID, out clientIP, out userName))
                {
                    throw new MyException(GlobalStrings.SessionTimeout_Message, (int)ServerErrorCodes.SessionIDExpired);
                }
                LicenseManager licenseManager = LicenseManager.CreateObject();
                // A null manager is logged and thrown as a plain Exception, so it ends in the
                // general handler as KeystoneIsUnreachable.
                if (object.ReferenceEquals(null, licenseManager))
                {
                    SC.Common.Logger.Instance.Error("Failed to initialize LicenseManager");
                    throw new Exception("Failed to initialize LicenseManager");
                }
                // The redeem result is altered before it goes back to the client: MachineID is
                // blanked, the submitted key is copied into LicenseKeyValue and its nested
                // LicenseInfo is cleared.
                var response = licenseManager.RedeemProduct(productCode, licenseKey);
                response.MachineID = string.Empty;
                response.LicenseKeyValue = licenseKey;
                response.LicenseInfo = null;

                ret.LicenseInfo = response;
                // GetLicenseTypeEnum returns a nullable value, so a product code it does not map
                // gives null.
                LicenseTypeEnum? licensetype = ProductSettings.GetLicenseTypeEnum(productCode);
                BusinessFacade bf = new BusinessFacade(userName, clientIP);
                // The audit text is picked by testing both HasValue and equality with DrabeRia3; a
                // null type or any other type selects the second message. The value formatted into
                // the text is the license type, not the key.
                bf.LogAdminEvent(AdminEventCategoryEnum.LicenseConfiguration, AdminEventEnum.RedeemedLicenseKey, (licensetype.GetValueOrDefault() == LicenseTypeEnum.DrabeRia3 && licensetype.HasValue) ? string.Format("Redeemed License Key for Anti-Malware, License Key: {0}", licensetype) : string.Format("Redeemed License Key for Anti-Exploit, License Key: {0}", licensetype));

            }
            catch (LicenseInvalidException ex)
            {
                // Both key-rejection exceptions go through HandleInvalidLicenseKey and yield
                // LicenseKeyIsInvalid.
                HandleInvalidLicenseKey(productCode, ret, ex);
            }
            catch (LicenseKeyNotFoundException ex)
            {
                HandleInvalidLicenseKey(productCode, ret, ex);
            }
            catch (Exception ex)
            {
                // Every other exception, including the session-timeout MyException thrown above
                // and failures in the audit logging, is reported as KeystoneIsUnreachable with
                // Success false.
                SC.Common.Logger.Instance.Error(ex, "There was an error redeeming the license key for product {0}: {1}", productCode, ex);
                ret.Success = false;
                ret.ResponseCodes.Add(ResponseCodeEnum.KeystoneIsUnreachable);
            }

            return ret;
        }

        /// <summary>
        /// Shared by the two key-rejection handlers in RedeemLicenseKeyForProduct: it logs the
        /// error, sets Success to false and appends LicenseKeyIsInvalid, so the response's
        /// ResponseCodes collection must already exist.
        /// </summary>
        private static void HandleInvalidLicenseKey(string productCode, RedeemLicenseKeyResponse response, Exception ex)
        {
            SC.Common.Logger.Instance.Error(ex, "There was an error redeeming the license key for product {0}: {1}", productCode, ex);
            response.Success = false;
            response.ResponseCodes.Add(ResponseCodeEnum.LicenseKeyIsInvalid);
        }

        /// <summary>
        /// Gets the number of seats used for this product.
        /// </summary>
        /// <param name="sessionID">The session id.</param>
        /// <param name="licenseType">Type of the license.</param>
        /// <returns>The number of seats</returns>
        [WebMethod]
        public int GetProductUsedSeatCount(string sessionID, LicenseTypeEnum licenseType)
        {
            // Starts at zero, so a license type with no case in the switch below returns 0 rather
            // than failing.
            int ret = 0;
            try
            {
                if (!DALRITRO.Server.WindowsService.Session.Current.ValidateSession(sessionID))
                {
                    throw new MyException(GlobalStrings.SessionTimeout_Message, (int)ServerErrorCodes.SessionIDExpired);
                }
                SC.Common.Logger.Instance.Info("Client with sessionID of: {0} has requested seat count for product: {1}", sessionID, licenseType);

                // Each known license type maps to its own ClientCache counter; for example,
                // DrabeRiaAntiExploit returns GetMBAEClientCount.
                switch (licenseType)
                {
                    case LicenseTypeEnum.DrabeRia3:
                        ret = ClientCache.Current.GetSOLSALIXClientCount();
                        break;
                    case LicenseTypeEnum.DrabeRiaAntiExploit:
                        ret = ClientCache.Current.GetMBAEClientCount();
                        break;
                    case LicenseTypeEnum.DrabeRiaRAPID:
                        ret = ClientCache.Current.GetMELRETROClientCount();
                        break;
                }

                return ret;
            }
            catch (MyException ex)
            {
                SC.Common.Logger.Instance.Error(ex, "There was an error getting the number of seats used for product {0}: {1}", licenseType.ToString(), ex);
                // The fault is named "GetProductSeatCount", not after this method, and the
                // MyException number is kept.
                throw WebServiceHelper.RaiseException("GetProductSeatCount", ex.Message, ex.Number, ex.Source, WebServiceHelper.FaultCode.ServerFault);
            }
            catch (Exception ex)
            {
                SC.Common.Logger.Instance.Error(ex, "Error in GetProductSeatCount for license type: {0}: {1}", licenseType, ex);
                throw WebServiceHelper.RaiseException("GetProductSeatCount", ex.Message, ex.Source, WebServiceHelper.FaultCode.ServerFault);
            }
        }

        /// <summary>
        /// Removes the license key.
        /// </summary>
        /// <param name="sessionID">The session id.</param>
        /// <param name="licenseType">Type of the license.</param>
        [WebMethod]
        public void RemoveLicenseKey(string sessionID, LicenseTypeEnum licenseType)
        {
            try
            {
                string userName;
                string clientIP;
                AdminPermission perm;
                // This overload also returns the caller's AdminPermission, which the check below
                // needs.
                if (!DALRITRO.Server.WindowsService.Session.Current.ValidateSession(sessionID, out clientIP, out userName, out perm))
                {
                    throw new MyException(GlobalStrings.SessionTimeout_Message, (int)ServerErrorCodes.SessionIDExpired);
                }
                // A user named "Admin", compared case-insensitively, skips the permission check;
                // anyone else needs LicenseConfigurationSettings. A refusal is a plain Exception,
                // so its fault carries no error number.
                if (string.Compare(userName, "Admin", true) != 0)
                {
                    if (!perm.HasPermission(FunctionEnum.LicenseConfigurationSettings))
                    {
                        throw new Exception(GlobalStrings.UnauthorizedAccess_Message);
                    }
                }

                LicenseManager licenseManager = LicenseManager.CreateObject();
                // The license type is mapped back to a product code; a null or empty result aborts
                // before UnredeemProduct is called, so nothing is changed.
                string productCode = ProductSettings.GetProductCode(licenseType);
                if (string.IsNullOrEmpty(productCode))
                {
                    throw new ApplicationException(string.Format("Error looking up product code by enum value: {0}", licenseType.ToString()));
                }
                // If UnredeemProduct throws, neither the audit entry nor the session notification
                // below happens.
                licenseManager.UnredeemProduct(productCode);
                BusinessFacade bf = new BusinessFacade(userName, clientIP);
                // DrabeRia3 gets the first message; every other license type gets the second.
                bf.LogAdminEvent(AdminEventCategoryEnum.LicenseConfiguration, AdminEventEnum.RemoveLicenseKey, licenseType == LicenseTypeEnum.DrabeRia3 ? "Remove Anti-Malware license key." : "Remove Anti-Exploit license key.");
                // After removal, this session is flagged with NotifyDataTypeEnum.RefreshLicense.
                DALRITRO.Server.WindowsService.Session.Current.SetNotifyDataType(sessionID, NotifyDataTypeEnum.RefreshLicense);
            }
            catch (MyException ex)
            {
                SC.Common.Logger.Instance.Error(ex, "Error removing license key: {0}", ex);
                throw WebServiceHelper.RaiseException("RemoveLicenseKey", ex.Message, ex.Number, ex.Source, WebServiceHelper.FaultCode.ServerFault);
            }
            catch (Exception ex)
            {
                SC.Common.Logger.Instance.Error(ex, "Error removing license key: {0}", ex);
                throw WebServiceHelper.RaiseException("RemoveLicenseKey", ex.Message, ex.Source, WebServiceHelper.FaultCode.ServerFault);
            }
        }

        /// <summary>
        /// Gets the system setting info.
        /// </summary>
        /// <param name="sessionID">The session id.</param>
        /// <returns>System setting</returns>
        [WebMethod]
        public SystemSettingInfo GetSystemSettingInfo(string sessionID)
        {
            try
            {
                string userName;
                string clientIP;
                AdminPermission perm;
                if (!DALRITRO.Server.WindowsService.Session.Current.ValidateSession(sessionID, out clientIP, out userName, out perm)) //sessionid timeout,have to go back to login page.
                {
                    throw new MyException(GlobalStrings.SessionTimeout_Message, (int)ServerErrorCodes.SessionIDExpired);
                }

                // The result is built in two parts, network then database, each filled from
                // current runtime and config values rather than from the client.
                SystemSettingInfo ssi = new SystemSettingInfo();

                #region Network Setting

                ssi.NetworkSetting = new NetworkSettingInfo();
                // Address and ports come from AppHelper as strings, and ForceClients comes from
                // the stored flag that SetNetworkSettingInfo writes.
                ssi.NetworkSetting.ServerAddress = AppHelper.GetServiceHost();
                ssi.NetworkSetting.ServerPort = AppHelper.GetServicePort();
                ssi.NetworkSetting.WebPort = AppHelper.GetWebPort();
                ssi.NetworkSetting.ForceClients = AppHelper.ForceClientsToUseNewServerAddress;

                #endregion Network Setting

                #region Database Setting

                // The stored "ScConnectionString" is parsed so its parts can be read; if that
                // entry is missing, the indexer returns null and the call fails in the general
                // handler.
                SqlConnectionStringBuilder scnsb = new SqlConnectionStringBuilder(ConfigurationManager.ConnectionStrings["ScConnectionString"].ConnectionString);

                ssi.DatabaseSetting = new DatabaseSettingInfo();
                // For the embedded database only the server address is filled in; the user name
                // and password are left unset.
                ssi.DatabaseSetting.UseEmbeddedDatabase = ConnectionStringHelper.IsEmbeddedDatabase(scnsb);
                ssi.DatabaseSetting.ServerAddress = scnsb.DataSource;
                if (!ssi.DatabaseSetting.UseEmbeddedDatabase)
                {
                    // The user name is returned to any valid session; the password is added only
                    // under the permission check below.
                    ssi.DatabaseSetting.SAUserName = scnsb.UserID;

                    // The database password goes only to an admin who may change the database settings.
                    if (string.Compare(userName, "Admin", true) == 0 || perm.HasPermission(FunctionEnum.DatabaseSettings))
                    {
                        // The stored connection string is decrypted first, so scnsb.Password holds
                        // the plain password before it is re-encrypted for transport.
                        scnsb = ConfigFileHelper.DecryptConnectionString(scnsb);


                        Hash hash = new Hash();

                        // The transport key is salted from the session ID. SetDatabaseSettingInfo
                        // derives the same salt from the same session ID to Decrypt the password
                        // the client sends back, so the round trip only works within one session.
                        byte[] salt = hash.SHA1AlgorithmWithSalt(sessionID);
                        AESEncryption encrypt = new AESEncryption();
                        string encPwd = encrypt.Encrypt(scnsb.Password, salt);
                        ssi.DatabaseSetting.SAPassword = encPwd;
                    }
                }
                #endregion Database Setting
                // The network part is always filled in; the database password part depends on the
                // embedded flag and the caller's permission.
                return ssi;
            }
            catch (MyException ex)
            {
                SC.Common.Logger.Instance.Error(ex, "Error getting system setting info: {0}", ex);
                throw WebServiceHelper.RaiseException("GetSystemSettingInfo", ex.Message, ex.Number, ex.Source, WebServiceHelper.FaultCode.ServerFault);
            }
            catch (Exception ex)
            {
                SC.Common.Logger.Instance.Error(ex, "Error getting system setting info: {0}", ex);
                throw WebServiceHelper.RaiseException("GetSystemSettingInfo", ex.Message, ex.Source, WebServiceHelper.FaultCode.ServerFault);
            }
        }

        /// <summary>
        /// Tests the server URL.
        /// </summary>
        /// <param name="serverUrl">The server URL.</param>
        /// <returns>true</returns>
        [WebMethod]
        public bool TestServerUrl(string serverUrl)
        {
            // Always returns true and never reads serverUrl; getting any response at all is the
            // only thing this call reports.
            return true;
        }

        /// <summary>
        /// Sets the network setting info.
        /// </summary>
        /// <param name="sessionID">The session id.</param>
        /// <param name="networkSetting">The network setting.</param>
        [WebMethod]
        public void SetNetworkSettingInfo(string sessionID, NetworkSettingInfo networkSetting)
        {
            try
            {
                string userName;
                string clientIP;
                AdminPermission perm;
                if (!DALRITRO.Server.WindowsService.Session.Current.ValidateSession(sessionID, out clientIP, out userName, out perm))
                {
                    throw new MyException(GlobalStrings.SessionTimeout_Message, (int)ServerErrorCodes.SessionIDExpired);
                }
                if (string.Compare(userName, "Admin", true) != 0)
                {
                    if (!perm.HasPermission(FunctionEnum.NetworkSettings))
                    {
                        throw new Exception(GlobalStrings.UnauthorizedAccess_Message);
                    }
                }

                // The three text fields are trimmed in place before any comparison, so surrounding
                // spaces never count as a change; a null field makes Trim throw and ends in the
                // general handler.
                networkSetting.ServerAddress = networkSetting.ServerAddress.Trim();
                networkSetting.ServerPort = networkSetting.ServerPort.Trim();
                networkSetting.WebPort = networkSetting.WebPort.Trim();

                // If address, service port and web port all match the current values, ignoring
                // case, the method returns early; no validation, audit entry, flag update or
                // process launch happens, even if ForceClients differs.
                string oldServerAddress = AppHelper.GetServiceHost();
                string oldServerPort = AppHelper.GetServicePort();
                string oldWebPort = AppHelper.GetWebPort();
                if (string.Compare(oldServerAddress, networkSetting.ServerAddress, true) == 0
                    && string.Compare(oldServerPort, networkSetting.ServerPort, true) == 0
                    && string.Compare(oldWebPort, networkSetting.WebPort, true) == 0)
                {
                    // no changes.
                    return;
                }

                // Validate new settings.

                if ((string.Compare(networkSetting.ServerAddress, "localhost", true) == 0)
                    || (networkSetting.ServerAddress == "127.0.0.1")
                    || (Utility.GetRealIPAddress(networkSetting.ServerAddress) != networkSetting.ServerAddress))
                {
                    throw new Exception(GlobalStrings.VerifyAddressFailed_Message);
                }

                // This machine's host name is sent as the server query value of the test page.
                string host = Dns.GetHostName();

                string protocol = AppHelper.GetProtocol();
                string ping = string.Format("{0}://{1}:{2}/active/reports/SummaryReport.aspx?server={3}",
                                protocol, networkSetting.ServerAddress, oldWebPort, host);

                //test if we can approach the new server by new address.
                string response = string.Empty;
                Guid guid = Guid.Empty;

                try
                {
                    // AddExcludeUrl registers the test URL with CertificateValidator and returns a
                    // Guid, which the finally block removes, so the exclusion lasts only for this
                    // download. If AddExcludeUrl itself throws, RemoveExcludeUrl is called with
                    // Guid.Empty.
                    guid = CertificateValidator.AddExcludeUrl(ping);
                    response = new WebClientWithDecompression().DownloadString(ping);
                }
                catch (Exception ex)
                {
                    // Download errors are logged and swallowed; response stays empty, which the
                    // check below treats as failing to connect.
                    SC.Common.Logger.Instance.Error(ex, "Error setting network setting info: {0}", ex);
                }
                finally
                {
                    CertificateValidator.RemoveExcludeUrl(guid);
                }
                // Without ForceClients the test page must answer exactly "0": an empty body means
                // no connection and any other text means the wrong server, and both reject the
                // change. With ForceClients the test result is ignored.
                if (!networkSetting.ForceClients)
                {
                    if (response.Length > 0)
                    {
                        if (response != "0")
                        {
                            SC.Common.Logger.Instance.Error("Able to connect to [{0}] but the response was not as expected. HTML Received: {1}{2}", ping, Environment.NewLine, response);
                            throw new Exception(GlobalStrings.VerifyAddressFailed_Message);
                        }
                    }
                    else
                    {
                        SC.Common.Logger.Instance.Error("Could not connect to [{0}]", ping);
                        throw new Exception(GlobalStrings.VerifyAddressFailed_Message);
                    }
                }
                else
                {
                    SC.Common.Logger.Instance.Info("Skipping server address check, ForceClients == true.");
                }

                // Empty ports are rejected only after the address test, so an unreachable address
                // is reported before any port problem.
                if (networkSetting.ServerPort.Length == 0)
                {
                    throw new Exception(string.Format(GlobalStrings.PortEmptyVerify_Message, "client communication"));
                }
                if (networkSetting.WebPort.Length == 0)
                {
                    throw new Exception(string.Format(GlobalStrings.PortEmptyVerify_Message, "server administration"));
                }

                int intServerPort;
                // Port text that is not a whole number, such as "80a", is reported with the range
                // message rather than a separate format message.
                if (!int.TryParse(networkSetting.ServerPort, out intServerPort))
                {
                    throw new Exception(string.Format(GlobalStrings.PortRangeVerify_Message, "client communication"));
                }

                int intWebPort;
                if (!int.TryParse(networkSetting.WebPort, out intWebPort))
                {
                    throw new Exception(string.Format(GlobalStrings.PortRangeVerify_Message, "server administration"));
                }

                // The two ports must differ, since both services cannot listen on one port.
                if (intServerPort == intWebPort)
                {
                    throw new Exception(GlobalStrings.PortNotMatch_Message);
                }
                //validate client communication port
                if (intServerPort > 0 && intServerPort <= 0xffff)
                {
                    if (oldServerPort != intServerPort.ToString())
                    {
                        // A port held by another process blocks the change, except for iisexpress,
                        // or "system" when the new client port equals the current web port. For
                        // example, swapping client 9000 with web 8080 makes the new client port
                        // 8080, which is accepted when 8080 is held by "system".
                        string processName = Utility.GetProcessNameByPort(intServerPort).ToLower();
                        if ((processName.Length > 0)
                             && (processName != "iisexpress"))
                        {
                            if (!(processName == "system" && intServerPort.ToString() == oldWebPort))
                            {
                                throw new Exception(string.Format(GlobalStrings.PortOccupied_Message, processName, "client communication"));
                            }
                        }
                        // Even a free port is refused if Utility.CheckPortIsRegistered reports it.
                        if (Utility.CheckPortIsRegistered(intServerPort))
                        {
                            throw new Exception(string.Format(GlobalStrings.PortRegistered_Message, "client communication"));
                        }
                    }
                }
                else
                {
                    throw new Exception(string.Format(GlobalStrings.PortRangeVerify_Message, "client communication"));
                }
                //validate server administration port
                if (intWebPort > 0 && intWebPort <= 0xffff)
                {
                    if (oldWebPort != intWebPort.ToString())
                    {
                        // The web port follows the same rules, but the tolerated owner is this
                        // service's own process name, and the "system" exception applies when the
                        // new web port equals the current client port.
                        string processName = Utility.GetProcessNameByPort(intWebPort).ToLower();
                        if ((processName.Length > 0)
                             && (processName != "dalritro.server.windowsservice"))
                        {
                            if (!(processName == "system" && intWebPort.ToString() == oldServerPort))
                            {
                                throw new Exception(string.Format(GlobalStrings.PortOccupied_Message, processName, "server administration"));
                            }
                        }
                        if (Utility.CheckPortIsRegistered(intWebPort))
                        {
                            throw new Exception(string.Format(GlobalStrings.PortRegistered_Message, "server administration"));
                        }
                    }
                }
                else
                {
                    throw new Exception(string.Format(GlobalStrings.PortRangeVerify_Message, "server administration"));
                }

                // The ForceClients flag and the audit entry are recorded before the helper is
                // launched, so they stay in place even if the launch fails.
                AppHelper.ForceClientsToUseNewServerAddress = networkSetting.ForceClients;
                BusinessFacade bf = new BusinessFacade(userName, clientIP);
                bf.LogAdminEvent(AdminEventCategoryEnum.LicenseConfiguration, AdminEventEnum.ChangeNetworkSetting, "Change server address setting.");
                //update config file and registry.
                ProcessStartInfo psi = new ProcessStartInfo();
                psi.FileName = Path.Combine(AppHelper.Path, "IPManagement.exe");
                // Arguments use the trimmed address and the parsed integer ports, each quoted; for
                // example, ports 9000 and 8080 give -server "address" "9000" "8080".
                psi.Arguments = "-server \"" + networkSetting.ServerAddress + "\" \"" + intServerPort.ToString() + "\" \"" + intWebPort.ToString() + "\"";
                psi.WindowStyle = ProcessWindowStyle.Hidden;
                Process p = new Process();
                p.StartInfo = psi;
                // The helper is started without waiting; Dispose only releases the Process handle
                // and does not stop it, so this method returns before the config and registry are
                // updated.
                p.Start();
                p.Dispose();
            }
            catch (MyException ex)
            {
                SC.Common.Logger.Instance.Error(ex, "Error setting network setting info: {0}", ex);
                throw WebServiceHelper.RaiseException("SetNetworkSettingInfo", ex.Message, ex.Number, ex.Source, WebServiceHelper.FaultCode.ServerFault);
            }
            catch (Exception ex)
            {
                SC.Common.Logger.Instance.Error(ex, "Error setting network setting info: {0}", ex);
                throw WebServiceHelper.RaiseException("SetNetworkSettingInfo", ex.Message, ex.Source, WebServiceHelper.FaultCode.ServerFault);
            }
        }

        /// <summary>
        /// Sets the database setting info.
        /// </summary>
        /// <param name="sessionID">The session id.</param>
        /// <param name="databaseSetting">The database setting.</param>
        [WebMethod]
        public void SetDatabaseSettingInfo(string sessionID, DatabaseSettingInfo databaseSetting)
        {
            try
            {
                string userName;
                string clientIP;
                AdminPermission perm;
                if (!DALRITRO.Server.WindowsService.Session.Current.ValidateSession(sessionID, out clientIP, out userName, out perm))
                {
                    throw new MyException(GlobalStrings.SessionTimeout_Message, (int)ServerErrorCodes.SessionIDExpired);
                }
                // As with the other setters, the "Admin" user in any letter case bypasses the
                // check; everyone else needs DatabaseSettings.
                if (string.Compare(userName, "Admin", true) != 0)
                {
                    if (!perm.HasPermission(FunctionEnum.DatabaseSettings))
                    {
                        throw new Exception(GlobalStrings.UnauthorizedAccess_Message);
                    }
                }
                // A null ServerAddress passes this check, as when the embedded database is chosen.
                // An empty address, or one with a space after its first character, is rejected; a
                // space at index 0 is not caught because IndexOf must be greater than 0.
                if (databaseSetting.ServerAddress != null
                    && (databaseSetting.ServerAddress.Length == 0 || databaseSetting.ServerAddress.IndexOf(' ') > 0))
                {
                    throw new Exception(GlobalStrings.DataBaseEmpty_Message);
                }
                //Prevent have tow process change config file.
                if (_isSynchronizingOU)
                {
                    // A running OU synchronization blocks the change. The flag is checked again
                    // after ValidateDatabase, so a synchronization that starts during validation
                    // still stops the config write.
                    throw new Exception(GlobalStrings.OUSynchronizing_Message);
                }
                #region Verify connection string

                // Three strings are built: strConnect is written to the config (pooled, timeout
                // 100), strNewConnect is used to validate and update the database (unpooled,
                // timeout 60), and strChangedConnect is only logged.
                string strConnect = string.Empty;

                string strNewConnect = string.Empty;
                string strChangedConnect = string.Empty;
                if (databaseSetting.UseEmbeddedDatabase)
                {

                    // The stored embedded string keeps the |DataDirectory| token, while the test
                    // string below uses the resolved AppHelper.GetDataDirectory() path; the logged
                    // string equals the test string because it holds no password.
                    strConnect = string.Format(@"Data Source={0};AttachDbFilename=|DataDirectory|\scdb.mdf;Integrated Security=True;User Instance=False;Pooling=True;Connection Timeout=100;Min Pool Size=10;Max Pool Size=100", ConfigurationManager.AppSettings["SqlInstanceName"]);

                    strNewConnect = string.Format(@"Data Source={0};AttachDbFilename={1}scdb.mdf;Integrated Security=True;User Instance=False;Pooling=False;Connection Timeout=60", ConfigurationManager.AppSettings["SqlInstanceName"], AppHelper.GetDataDirectory());

                    strChangedConnect = strNewConnect;
                }
                else
                {
                    AESEncryption encrypt = new AESEncryption();

                    Hash hash = new Hash();

                    // The same session-derived salt that GetSystemSettingInfo used to encrypt lets
                    // the client's password be decrypted here. It is then re-encrypted without a
                    // salt for storage, so the config holds only the encrypted form.
                    byte[] salt = hash.SHA1AlgorithmWithSalt(sessionID);
                    // Transfer password to web service server side
                    databaseSetting.SAPassword = encrypt.Decrypt(databaseSetting.SAPassword, salt);
                    //Encrypt database password
                    string encryptedPassword = encrypt.Encrypt(databaseSetting.SAPassword);


                    SqlConnectionStringBuilder scsb = new SqlConnectionStringBuilder();
                    scsb.DataSource = databaseSetting.ServerAddress;
                    scsb.InitialCatalog = "SCDB";
                    scsb.UserID = databaseSetting.SAUserName;
                    scsb.Password = encryptedPassword;
                    scsb.Pooling = true;
                    scsb.ConnectTimeout = 100;
                    scsb.MinPoolSize = 10;
                    scsb.MaxPoolSize = 100;
                    // This stored string carries the encrypted password, with pooling, 100-second
                    // timeout and pool sizes 10 to 100.
                    strConnect = scsb.ConnectionString;

                    scsb = new SqlConnectionStringBuilder();
                    scsb.DataSource = databaseSetting.ServerAddress;
                    scsb.InitialCatalog = "SCDB";
                    scsb.UserID = databaseSetting.SAUserName;
                    scsb.Password = databaseSetting.SAPassword;
                    scsb.Pooling = false;
                    scsb.ConnectTimeout = 60;
                    // The validation string carries the plain password and no pooling, so it can
                    // actually log in to the new server.
                    strNewConnect = scsb.ConnectionString;

                    scsb = new SqlConnectionStringBuilder();
                    scsb.DataSource = databaseSetting.ServerAddress;
                    scsb.InitialCatalog = "SCDB";
                    scsb.UserID = databaseSetting.SAUserName;
                    scsb.Password = "********";
                    scsb.Pooling = false;
                    scsb.ConnectTimeout = 60;
                    // The logged copy replaces the password with asterisks so the Info log below
                    // never shows it.
                    strChangedConnect = scsb.ConnectionString;
                }

                string currentConnectionString = ConfigurationManager.ConnectionStrings["ScConnectionString"].ConnectionString;
                // A saved string equal to the new one, ignoring case, means nothing changed, and
                // the method returns before any validation, audit entry or restart.
                if (currentConnectionString.Equals(strConnect, StringComparison.InvariantCultureIgnoreCase))
                {
                    // no changes.
                    return;
                }

                BusinessFacade bf = new BusinessFacade(userName, clientIP);
                // Only the masked strChangedConnect is logged.
                SC.Common.Logger.Instance.Info("The new connection string: {0}", strChangedConnect);

                if (databaseSetting.UseEmbeddedDatabase)
                {
                    // The embedded option needs the MSSQL$SQLEXPRESS service and its executable
                    // path. It is refused when CompareVersionAutoPadding of that file's version
                    // against "10.50.1600" is positive.
                    if (!Utility.ServiceExists("MSSQL$SQLEXPRESS"))
                    {
                        throw new Exception(GlobalStrings.EmbeddeDatabaseNotFound_Message);
                    }
                    var filePath = Utility.GetServiceExeFilePath("MSSQL$SQLEXPRESS");
                    if (String.IsNullOrEmpty(filePath))
                    {
                        throw new Exception(GlobalStrings.EmbeddeDatabaseNotFound_Message);
                    }
                    if (Utility.CompareVersionAutoPadding(Utility.GetProductVersion(filePath), "10.50.1600") > 0)
                    {
                        throw new Exception(GlobalStrings.UpgradeSQLVersion_Message);
                    }
                }

                string mdbVersion = ConfigurationManager.AppSettings[@"DatabaseVersion"];

                // Validation uses the unpooled strNewConnect with the DatabaseVersion app setting,
                // and the third argument is true only for an external server.
                bf.ValidateDatabase(strNewConnect, mdbVersion, !databaseSetting.UseEmbeddedDatabase);

                //while synchronizing OU the database connect string can't be changed.
                if (_isSynchronizingOU)
                {
                    throw new Exception(GlobalStrings.OUSynchronizing_Message);
                }

                if (!databaseSetting.UseEmbeddedDatabase)
                {
                    // Only an external database gets UpdateOtherDBMEEServerInfo, which receives
                    // this machine's FQDN.
                    bf.UpdateOtherDBMEEServerInfo(strNewConnect, Utility.GetFQDN());
                }

                // A case-insensitive match of "Initial Catalog" in the current string, past its
                // first character, triggers ResetMEEServerInfo before the switch.
                if (currentConnectionString.IndexOf("Initial Catalog", StringComparison.CurrentCultureIgnoreCase) > 0)
                {
                    bf.ResetMEEServerInfo();
                }

                bf.LogAdminEvent(AdminEventCategoryEnum.LicenseConfiguration, AdminEventEnum.ChangeDBSetting, "Change database connection setting.");
                // The new string is saved to the executable's own config, and RefreshSection makes
                // later ConfigurationManager reads in this process see it instead of the cached
                // section.
                Configuration config = ConfigurationManager.OpenExeConfiguration(ConfigurationUserLevel.None);
                config.ConnectionStrings.ConnectionStrings["ScConnectionString"].ConnectionString = strConnect;
                config.Save(ConfigurationSaveMode.Modified);

                System.Configuration.ConfigurationManager.RefreshSection("connectionStrings");

                ProcessStartInfo psi = new ProcessStartInfo();
                psi.FileName = Path.Combine(AppHelper.Path, "IPManagement.exe");
                // The helper is launched with -restartservice and not awaited, so the service
                // restart happens after this call has already returned.
                psi.Arguments = "-restartservice";
                psi.WindowStyle = ProcessWindowStyle.Hidden;
                Process p = new Process();
                p.StartInfo = psi;
                p.Start();
                p.Dispose();
                #endregion Verify connection string
            }
            catch (MyException ex)
            {
                SC.Common.Logger.Instance.Error(ex, "Error setting database setting info: {0}", ex);
                throw WebServiceHelper.RaiseException("SetDatabaseSettingInfo", ex.Message, ex.Number, ex.Source, WebServiceHelper.FaultCode.ServerFault);
            }
            catch (SqlException ex)
            {
                SC.Common.Logger.Instance.Error(ex, "Error setting database setting info: {0}", ex);
                // SQL errors from validation keep their SqlException number in the fault, just as
                // MyException keeps its own.
                throw WebServiceHelper.RaiseException("SetDatabaseSettingInfo", ex.Message, ex.Number, ex.Source, WebServiceHelper.FaultCode.ServerFault);
            }
            catch (Exception ex)
            {
                SC.Common.Logger.Instance.Error(ex, "Error setting database setting info: {0}", ex);
                throw WebServiceHelper.RaiseException("SetDatabaseSettingInfo", ex.Message, ex.Source, WebServiceHelper.FaultCode.ServerFault);
            }
        }
    }
}
