/*
 * Exposes the SOAP web methods that managed clients call to register, send periodic status
 * heartbeats, report command progress and scan results, upload system and security logs, fetch
 * their policy and download the signature database. Most web methods first check the client ID
 * against ClientCache. They then write changes through the BusinessFacade and copy them into the
 * cached ClientInfo, so that later heartbeats persist only values that differ from the cache.
 * Policy data comes from PolicyCache, and security log batches also queue a notification through
 * NotificationEngine. Flat domain names sent by clients are turned into DNS names through a static
 * map that all instances share under a lock, and the map is refreshed once it is more than a day
 * old. Failures are logged and rethrown as server faults built by WebServiceHelper.RaiseException.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Web;
using System.Web.Services;
using System.Web.Services.Protocols;
using System.DirectoryServices.ActiveDirectory;
using System.Data.Linq;

using DALRITRO.Server.Business;
using DALRITRO.Server.Model;
using SC.Common;
using SC.Common.SCHelper;
using DALRITRO.Server.WindowsService.Notification_;


/// <summary>
/// Service that Client Communications
/// </summary>
namespace DALRITRO.Server.WindowsService
{
    /// <summary>
    /// The class publishes SOAP operations under the service name SCClientService with a Basic
    /// Profile 1.1 binding. Per-call state lives in instance fields. The domain map, its timestamp,
    /// its lock and the server address are static, so every request and every instance shares them.
    /// </summary>
    [WebService(Namespace = "",
    Name = "SCClientService")]
    [WebServiceBinding(ConformsTo = WsiProfiles.BasicProfile1_1, EmitConformanceClaims = true,
    Name="SCClientServiceBinding")]
    public class SCClientService : WebService
    {
        //instance of the business facade
        private BusinessFacade businessFacade = new BusinessFacade(AppHelper.SystemUser);

        /// <summary>
        /// mapping of flat domain names to DNS domain names
        /// </summary>
        private static Dictionary<string, string> domainFlatToDnsMap = new Dictionary<string, string>();
        /// <summary>
        /// Records when the flat-to-DNS map was last refreshed. Starting at DateTime.MinValue means
        /// the first domain conversion always triggers a refresh, and ResetDomainMappingCache sets
        /// it back to this value to force another one.
        /// </summary>
        private static DateTime domainMapTimestamp = DateTime.MinValue;
        /// <summary>
        /// Guards the refresh check and the lookup in ConvertNetbiosToDns, so only one request at a
        /// time can rebuild or read domainFlatToDnsMap through that path.
        /// </summary>
        private static Object flatToDnsMapLock = new Object();

        /// <summary>
        /// Read once, when the type is first used, and returned to every client in
        /// MessageResponse.ServerAddress. A change to the host setting does not reach clients until
        /// the service restarts.
        /// </summary>
        private static readonly string _clientCommAddress = AppHelper.GetServiceHost();

        /// <summary>
        ///  WebService constructor method
        /// </summary>
        public SCClientService()
        {
            // No additional constructor logic needed
        }

        /// <summary>
        /// SendClientStatus will update the client info's status, version, lastseentime 
        /// based on the input parameter request. 
        /// Then the Service will exam the status of the client and send command to the 
        /// client based on client's status.
        /// This method raise a MyException.
        /// </summary>
        /// <param name="clientID">clientID</param>
        /// <param name="request">message request that contains info about clientstatus</param>
        /// <returns>MessageResponse</returns>
        [WebMethod]
        public MessageResponse SendClientStatus(Guid clientID, MessageRequest request)
        {
            // The response starts empty. When the client reports StatusEnum.Unknown, only the
            // status bookkeeping runs and this empty response is returned without policy, commands
            // or status.
            MessageResponse response = new MessageResponse();

            // Every failure inside this block, including faults raised by the Report*Version
            // helpers, reaches one of the two handlers below. The handler logs the serialized
            // request and raises a new server fault.
            try
            {
                // Check whether the client exists.
                ClientInfo cachedClientInfo = null;
                // The cache lookup is wrapped so that a missing client ID becomes a MyException
                // carrying ErrorCode.ClientNoExists and the caller's IP address, instead of
                // whatever the cache throws.
                try
                {
                    cachedClientInfo = ClientCache.Current.GetClientByID(clientID);
                }
                catch (Exception)
                {
                    // The IP address is taken from the incoming HTTP request, not from the message
                    // body, so the log shows where the unknown ID actually came from.
                    string clientIp = AppHelper.GetClientIP();
                    throw new MyException(
                        String.Format(GlobalStrings.ClientNoExists_Message, clientID, clientIp),
                        (int)ErrorCode.ClientNoExists);
                }

                // The status and logon user are recorded before any other field is checked. The
                // previous cached status returned here later decides what status the response
                // echoes back.
                StatusEnum oldStatus = UpdateClientStatus(clientID, request.ClientStatus, request.LogonUser);
                // Every field update, the policy summary and the command delivery below happen
                // only for a known status. A client reporting Unknown still has its status and
                // logon user recorded.
                if (request.ClientStatus != StatusEnum.Unknown)
                {
                    if (!String.IsNullOrEmpty(request.Domain))
                    {
                        // The raw domain is logged before conversion so the log holds what the
                        // client actually sent.
                        Logger.Instance.Info("Request domain: {0}", request.Domain);

                        // hostUUID stays null when the server is not in a domain or the directory
                        // lookup fails. A null value is then written as DomainHostUUID if the
                        // domain changed.
                        Guid? hostUUID = null;
                        // The original text is kept so that the log at the next step can tell
                        // whether conversion changed the name.
                        string requestDomain = request.Domain;
                        // The domain is replaced in the request object itself. Everything after
                        // this point, and the request XML logged on error, sees the converted DNS
                        // name. A failing map refresh throws from here and ends the call with a
                        // fault.
                        request.Domain = ConvertNetbiosToDns(request.HostName, request.Domain, request.IsDomainOrWorkgroup);
                        // Domain.GetComputerDomain throws when this server is not joined to a
                        // domain. The empty catch then leaves hostUUID null, so the heartbeat
                        // carries on without a directory GUID.
                        try
                        {
                            Domain.GetComputerDomain();
                            hostUUID = SC.Common.ADHelper.GetADGuidComputer(request.HostName,
                                Domain.GetComputerDomain().Name, true);
                        }
                        catch
                        {
                        }

                        // The comparison is an ordinal, case-sensitive string inequality against
                        // the cached domain. A change only in letter case therefore still causes a
                        // database write and a cache update.
                        if (request.Domain != cachedClientInfo.Domain)
                        {
                            // When the client states whether it is in a domain or a workgroup,
                            // that flag is written together with the domain. Older requests
                            // without the flag update only the domain and the host UUID.
                            if (request.IsDomainOrWorkgroup.HasValue)
                            {
                                // A log line is written only when the client is in a domain and
                                // conversion really changed the name, ignoring case. For example,
                                // a request domain that converts to a different dotted name is
                                // logged, while one already in dotted form is not.
                                if (request.IsDomainOrWorkgroup.Value && string.Compare(requestDomain, request.Domain, true) != 0)
                                {
                                    Logger.Instance.Info("The flat domain name from client has been converted to DNS "
                                        + "domain name, client ID: {0}, hostname: {1}, old flat name: {2}, new DNS name: {3}. "
                                        + "It is recommended to upgrade this client to v1.4.1 or later version for optimal performance.",
                                        clientID, request.HostName, requestDomain, request.Domain);
                                }

                                // The template carries the client ID, a null Domain and the
                                // negation of the reported flag. The delegate then writes the new
                                // domain, the host UUID and the flag as reported.
                                businessFacade.UpdateClientInfo(
                                    new ClientInfo
                                    {
                                        x_ID = clientID,
                                        Domain = null,
                                        IsDomainOrWorkgroup = !request.IsDomainOrWorkgroup.Value,
                                    },
                                    (ClientInfo client) =>
                                    {
                                        client.Domain = request.Domain;
                                        client.DomainHostUUID = hostUUID;
                                        client.IsDomainOrWorkgroup = request.IsDomainOrWorkgroup.Value;
                                    });

                                // The cached flag is updated only on this branch, because only
                                // here did the database receive a flag value.
                                cachedClientInfo.IsDomainOrWorkgroup = request.IsDomainOrWorkgroup.Value;
                            }
                            else
                            {
                                businessFacade.UpdateClientInfo(
                                    new ClientInfo { x_ID = clientID, Domain = null, },
                                    (ClientInfo client) =>
                                    {
                                        client.Domain = request.Domain;
                                        client.DomainHostUUID = hostUUID;
                                    });
                            }

                            // The cache is updated after the database write, so a failed write
                            // leaves the cache on the old domain and the next heartbeat tries
                            // again.
                            cachedClientInfo.Domain = request.Domain;
                            cachedClientInfo.DomainHostUUID = hostUUID;
                        }
                    }

                    // The server's group ID is sent back whenever the client reports no group or a
                    // different one. A matching group leaves response.GroupID unset. The .Value
                    // reads assume the cached client has a group.
                    if (!request.GroupID.HasValue
                        || request.GroupID.Value != cachedClientInfo.GroupID.Value)
                    {
                        response.GroupID = cachedClientInfo.GroupID;
                    }

                    // Each component version is stored only when the cache has no value or the
                    // padded comparison finds a difference. A heartbeat with an unchanged version
                    // therefore costs no database write.
                    if (request.ClientVersion != null)
                    {
                        string oldClientVersion = ClientCache.Current.GetClientVersion(clientID);
                        // CompareVersionAutoPadding is applied to both strings, and the full
                        // reported string is what gets stored. The existing comment explains why
                        // only part of it is compared.
                        if (oldClientVersion == null || 0 != Utility.CompareVersionAutoPadding(oldClientVersion, request.ClientVersion))
                        {
                            // Even though only check the major, minor, revision number, report the real full version.
                            ReportClientVersion(clientID, request.ClientVersion);

                            // Update client info in Client Cache
                            ClientCache.Current.SetClientVersion(clientID, request.ClientVersion);
                        }
                    }

                    // This follows the same pattern as the client version, for the MBAE component:
                    // report first, then cache, so a failed report leaves the cache unchanged and
                    // the next heartbeat retries.
                    if (request.MBAEVersion != null)
                    {
                        string oldMbaeVersion = ClientCache.Current.GetMBAEVersion(clientID);
                        if (oldMbaeVersion == null || 0 != Utility.CompareVersionAutoPadding(oldMbaeVersion, request.MBAEVersion))
                        {
                            // Even though only check the major, minor, revision number, report the real full version.
                            ReportMBAEVersion(clientID, request.MBAEVersion);

                            ClientCache.Current.SetMBAEVersion(clientID, request.MBAEVersion);
                        }
                    }

                    // This follows the same pattern again, for the MELRETRO component version.
                    if (request.MELRETROVersion != null)
                    {
                        string oldMELRETROVersion = ClientCache.Current.GetMELRETROVersion(clientID);
                        if (oldMELRETROVersion == null || 0 != Utility.CompareVersionAutoPadding(oldMELRETROVersion, request.MELRETROVersion))
                        {
                            // Even though only check the major, minor, revision number, report the real full version.
                            ReportMELRETROVersion(clientID, request.MELRETROVersion);

                            ClientCache.Current.SetMELRETROVersion(clientID, request.MELRETROVersion);
                        }
                    }

                    // Unlike the component versions, the signature version is stored only when
                    // CompareSignatureVersion ranks the reported value strictly higher than the
                    // cached one. An equal or lower version reported by a client is ignored.
                    if (!string.IsNullOrEmpty(request.SignatureVersion))
                    {
                        string oldSignatureVersion = ClientCache.Current.GetClientDatabaseVersion(clientID);
                        if (Utility.CompareSignatureVersion(request.SignatureVersion, oldSignatureVersion) > 0)
                        {
                            // The client's update date is passed as text. ReportDatabaseVersion
                            // falls back to today's date when the text does not parse.
                            ReportDatabaseVersion(clientID, request.SignatureVersion, request.SignatureUpdateDate);

                            // The cache is advanced only after the database accepted the new
                            // version.
                            ClientCache.Current.SetClientDatabaseVersion(clientID, request.SignatureVersion);
                        }
                    }

                    // This flag becomes true when any address field below had to be altered by
                    // DropIPv6Address. It triggers one error log of the whole request after all
                    // fields are processed.
                    bool isRequestContainsInvalidAddress = false;
                    // An empty host name is ignored rather than clearing the stored one. The same
                    // rule applies to MAC address, IP address, subnet mask, gateway and OS.
                    if (!String.IsNullOrEmpty(request.HostName) && request.HostName != cachedClientInfo.HostName)
                    {
                        // Each UpdateClientInfo call passes a template holding the client ID with
                        // the target field set to null, plus a delegate that assigns the new
                        // value. Only that field is touched.
                        businessFacade.UpdateClientInfo(
                            new ClientInfo { x_ID = clientID, HostName = null, },
                            (ClientInfo client) =>
                            {
                                client.HostName = request.HostName;
                            });

                        cachedClientInfo.HostName = request.HostName;
                    }

                    if (!String.IsNullOrEmpty(request.MacAddress) && request.MacAddress != cachedClientInfo.MacAddress)
                    {
                        businessFacade.UpdateClientInfo(
                            new ClientInfo { x_ID = clientID, MacAddress = null, },
                            (ClientInfo client) =>
                            {
                                client.MacAddress = request.MacAddress;
                            });
                        cachedClientInfo.MacAddress = request.MacAddress;
                    }

                    // The address is normalized first, and the normalized form is what gets
                    // compared and stored. When normalization alters the text, the request is
                    // flagged as carrying an invalid address.
                    if (!String.IsNullOrEmpty(request.IPAddress))
                    {
                        string newIPAddress = AppHelper.DropIPv6Address(request.IPAddress);
                        if (newIPAddress != request.IPAddress)
                        {
                            isRequestContainsInvalidAddress = true;
                        }

                        // This compares the normalized value, so a client that keeps sending the
                        // same unusable address does not cause repeated writes once the cleaned
                        // value is cached.
                        if (newIPAddress != cachedClientInfo.IPAddress)
                        {
                            businessFacade.UpdateClientInfo(
                                new ClientInfo { x_ID = clientID, IPAddress = null, },
                                (ClientInfo client) =>
                                {
                                    client.IPAddress = newIPAddress;
                                });

                            cachedClientInfo.IPAddress = newIPAddress;
                        }
                    }

                    // Handled exactly like the IP address: normalize, flag if altered, write only
                    // if it differs from the cache.
                    if (!String.IsNullOrEmpty(request.SubnetMask))
                    {
                        string newSubnetMask = AppHelper.DropIPv6Address(request.SubnetMask);
                        if (newSubnetMask != request.SubnetMask)
                        {
                            isRequestContainsInvalidAddress = true;
                        }

                        if (newSubnetMask != cachedClientInfo.SubnetMask)
                        {
                            businessFacade.UpdateClientInfo(
                                new ClientInfo { x_ID = clientID, SubnetMask = null, },
                                (ClientInfo client) =>
                                {
                                    client.SubnetMask = newSubnetMask;
                                });

                            cachedClientInfo.SubnetMask = newSubnetMask;
                        }
                    }

                    // Handled in the same way as the subnet mask.
                    if (!String.IsNullOrEmpty(request.DefaultGateway))
                    {
                        string newDefaultGateway = AppHelper.DropIPv6Address(request.DefaultGateway);
                        if (newDefaultGateway != request.DefaultGateway)
                        {
                            isRequestContainsInvalidAddress = true;
                        }

                        if (newDefaultGateway != cachedClientInfo.DefaultGateway)
                        {
                            businessFacade.UpdateClientInfo(
                                new ClientInfo { x_ID = clientID, DefaultGateway = null, },
                                (ClientInfo client) =>
                                {
                                    client.DefaultGateway = newDefaultGateway;
                                });

                            cachedClientInfo.DefaultGateway = newDefaultGateway;
                        }
                    }

                    // The DNS fields are tested only for null, not for empty. An empty string from
                    // the client is therefore processed and can replace a stored DNS server with
                    // whatever DropIPv6Address returns for it.
                    if (request.PreferredDNS != null)
                    {
                        string newPreferredDNS = AppHelper.DropIPv6Address(request.PreferredDNS);
                        if (newPreferredDNS != request.PreferredDNS)
                        {
                            isRequestContainsInvalidAddress = true;
                        }

                        if (newPreferredDNS != cachedClientInfo.PreferredDNS)
                        {
                            businessFacade.UpdateClientInfo(
                                new ClientInfo { x_ID = clientID, PreferredDNS = null, },
                                (ClientInfo client) =>
                                {
                                    client.PreferredDNS = newPreferredDNS;
                                });

                            cachedClientInfo.PreferredDNS = newPreferredDNS;
                        }

                    }

                    // Handled in the same way as the preferred DNS field, including the
                    // empty-string case.
                    if (request.AlternateDNS != null)
                    {
                        string newAlternateDNS = AppHelper.DropIPv6Address(request.AlternateDNS);
                        if (newAlternateDNS != request.AlternateDNS)
                        {
                            isRequestContainsInvalidAddress = true;
                        }

                        if (newAlternateDNS != cachedClientInfo.AlternateDNS)
                        {
                            businessFacade.UpdateClientInfo(
                                new ClientInfo { x_ID = clientID, AlternateDNS = null, },
                                (ClientInfo client) =>
                                {
                                    client.AlternateDNS = newAlternateDNS;
                                });

                            cachedClientInfo.AlternateDNS = newAlternateDNS;
                        }
                    }

                    // The OS string is compared as a whole, ordinally. Any difference in text
                    // replaces the stored value.
                    if (!String.IsNullOrEmpty(request.OS) && request.OS != cachedClientInfo.OS)
                    {
                        // OS info are changed
                        businessFacade.UpdateClientInfo(
                            new ClientInfo { x_ID = clientID, OS = null, },
                            (ClientInfo client) =>
                            {
                                client.OS = request.OS;
                            });

                        cachedClientInfo.OS = request.OS;
                    }

                    // A non-null but empty service pack is accepted, so a client can clear a
                    // previously stored service pack.
                    if (request.ServicePack != null && request.ServicePack != cachedClientInfo.ServicePack)
                    {
                        // ServicePack info are changed
                        businessFacade.UpdateClientInfo(
                            new ClientInfo { x_ID = clientID, ServicePack = null, },
                            (ClientInfo client) =>
                            {
                                client.ServicePack = request.ServicePack;
                            });

                        cachedClientInfo.ServicePack = request.ServicePack;
                    }

                    // A nullable flag is written when the request has a value and the cache either
                    // has none or holds the opposite value. A request without the flag leaves the
                    // stored value unchanged.
                    if (request.PMEnabled.HasValue
                        && (!cachedClientInfo.PMEnabled.HasValue
                            || request.PMEnabled.Value != cachedClientInfo.PMEnabled.Value))
                    {
                        businessFacade.UpdateClientInfo(
                            new ClientInfo { x_ID = clientID, PMEnabled = null },
                            (ClientInfo client) => { client.PMEnabled = request.PMEnabled; });

                        cachedClientInfo.PMEnabled = request.PMEnabled;
                    }

                    // Same nullable-flag rule, for IsMbaeActive.
                    if (request.IsMbaeActive.HasValue
                        && (!cachedClientInfo.IsMbaeActive.HasValue
                            || request.IsMbaeActive.Value != cachedClientInfo.IsMbaeActive.Value))
                    {
                        businessFacade.UpdateClientInfo(
                            new ClientInfo { x_ID = clientID, IsMbaeActive = null },
                            (ClientInfo client) => { client.IsMbaeActive = request.IsMbaeActive; });

                        cachedClientInfo.IsMbaeActive = request.IsMbaeActive;
                    }

                    // Same nullable-flag rule, for IsMelretroActive.
                    if (request.IsMelretroActive.HasValue
                        && (!cachedClientInfo.IsMelretroActive.HasValue
                            || request.IsMelretroActive.Value != cachedClientInfo.IsMelretroActive.Value))
                    {
                        businessFacade.UpdateClientInfo(
                            new ClientInfo { x_ID = clientID, IsMelretroActive = null },
                            (ClientInfo client) => { client.IsMelretroActive = request.IsMelretroActive; });

                        cachedClientInfo.IsMelretroActive = request.IsMelretroActive;
                    }

                    // Same change-only rule for the managed client version string. A non-null
                    // empty string counts as a change.
                    if (request.ManagedClientVersion != null
                        && request.ManagedClientVersion != cachedClientInfo.ManagedClientVersion)
                    {
                        businessFacade.UpdateClientInfo(
                            new ClientInfo { x_ID = clientID, ManagedClientVersion = null, },
                            delegate(ClientInfo client)
                            {
                                client.ManagedClientVersion = request.ManagedClientVersion;
                            });

                        cachedClientInfo.ManagedClientVersion = request.ManagedClientVersion;
                    }

                    // The request is serialized after all updates. The logged XML therefore shows
                    // the converted domain but the address fields exactly as the client sent them.
                    if (isRequestContainsInvalidAddress)
                    {
                        string requestInfo = ParseObjectHelper.XMLSerializeObject<MessageRequest>(request);
                        Logger.Instance.Error("Client contains invalid IPv4 address, client: {0}, request info: {1}",
                                request.HostName, requestInfo);
                    }

                    // The policy is resolved through PolicyCache for this client. Its updater
                    // settings decide the heartbeat interval sent back.
                    PolicyInfo policy = PolicyCache.Current.RequestPolicyByClientID(clientID);
                    int heartbeatInterval;
                    // With auto-check on, the interval comes from the number of clients currently
                    // online, so heartbeats adapt to server load. Otherwise the policy's
                    // CheckInterval is used.
                    if (policy.PolicyContent.Updater.IsAutoCheck)
                    {
                        heartbeatInterval = ClientCache.GetHeartbeatByClientNumber(ClientCache.Current.OnlineClientCount);
                    }
                    else
                    {
                        // The configured CheckInterval is multiplied by 60. For example, a
                        // CheckInterval of 5 yields 300 in the summary.
                        heartbeatInterval = policy.PolicyContent.Updater.CheckInterval * 60;
                    }

                    // The summary has the form policyID:version:interval, for instance
                    // "<id>:3:300". The client can compare it with the policy it holds to decide
                    // whether to call GetPolicyByClientID.
                    response.PolicySummary = String.Format("{0}:{1}:{2}",
                        policy.PolicyContent.x_ID, policy.PolicyContent.x_Version, heartbeatInterval);
                    response.ServerAddress = _clientCommAddress;
                    response.ForceClientsToUseUpdatedServerAddress = AppHelper.ForceClientsToUseNewServerAddress;

                    // Signature version and download path are filled in only when the policy makes
                    // this server the signature source. Otherwise both stay unset, and forced
                    // updates below get no version.
                    if (policy.PolicyContent.SignatureUpdater.IsFromMEEServer)
                    {
                        response.SignatureVersion = AppHelper.DatabaseVersion;
                        response.SignaturePath = AppHelper.ClientSignatureDownloadPath;
                    }

                    // Commands are fetched from the database only when the cache marks this client
                    // as having pending commands. Most heartbeats skip the query. RegisterClient
                    // sets this flag for clients that register again.
                    if (ClientCache.Current.GetCommandFlagFromClient(clientID))
                    {
                        List<ClientCommandInfo> ccinfos = businessFacade.GetNewCommandByClientID(clientID);
                        int loopto = ccinfos.Count;
                        for (int i = 0; i < loopto; i++)
                        {
                            // A forced database update has its data replaced by the server's
                            // current signature version, so the client targets the version it can
                            // download now. When the server is not the source, the stored command
                            // data is left as it is.
                            if (ccinfos[i].CommandType == CommandTypeEnum.DatabaseForceUpdate)
                            {
                                if (policy.PolicyContent.SignatureUpdater.IsFromMEEServer)
                                {
                                    ccinfos[i].CommandData = response.SignatureVersion;
                                }
                            }
                            else
                            {
                                // A null command payload becomes an empty string; existing
                                // payloads pass through unchanged.
                                ccinfos[i].CommandData = String.IsNullOrEmpty(ccinfos[i].CommandData) ? "" : ccinfos[i].CommandData;
                            }
                        }

                        response.CommandList = ccinfos;
                        // The flag is cleared only after the list has been placed in the response.
                        // A failure before this point leaves the flag set, and the commands are
                        // offered again on the next heartbeat.
                        ClientCache.Current.UnsetCommandFlagToClient(clientID);
                    }
                    // A client whose cached status was Unknown gets its reported status echoed
                    // back only if it also sent a logon user. Otherwise it is told Unknown. For
                    // example, Unknown plus an empty LogonUser answers Unknown even when the
                    // client reported another status.
                    if (oldStatus == StatusEnum.Unknown)
                    {
                        if (!String.IsNullOrEmpty(request.LogonUser))
                        {
                            response.ClientStatus = request.ClientStatus;
                        }
                        else
                        {
                            response.ClientStatus = oldStatus;
                        }
                    }
                    else
                    {
                        response.ClientStatus = request.ClientStatus;
                    }
                }
            }
            catch (MyException ex)
            {
                // A MyException keeps its numeric code in the fault through ex.Number, so the
                // client can tell cases such as ClientNoExists apart.
                Logger.Instance.Error(ex,
                "There was a problem processing the client status from {0}: {1}", clientID, ex);
                // The request is serialized for the log after processing. It may therefore show
                // the domain already converted by ConvertNetbiosToDns.
                string requestInfo = ParseObjectHelper.XMLSerializeObject<MessageRequest>(request);
                Logger.Instance.Error("Send client status failed, client: {0}, request info: {1}", request.HostName, requestInfo);

                throw WebServiceHelper.RaiseException("SendClientStatus", ex.Message, ex.Number, ex.Source,
                    WebServiceHelper.FaultCode.ServerFault);
            }
            catch (Exception ex)
            {
                // Any other exception, including faults rethrown by the Report*Version helpers, is
                // logged again and rethrown without a numeric code.
                Logger.Instance.Error(ex,
                "There was a problem processing the client status from {0}: {1}", clientID, ex);
                string requestInfo = ParseObjectHelper.XMLSerializeObject<MessageRequest>(request);
                Logger.Instance.Error("Send client status failed, client: {0}, request info: {1}", request.HostName, requestInfo);

                throw WebServiceHelper.RaiseException("SendClientStatus", ex.Message, ex.Source,
                    WebServiceHelper.FaultCode.ServerFault);
            }

            return response;
        }

        /// <summary>
        /// Update the client info's status in the CleintCache
        /// </summary>
        /// <param name="clientID">id of the client</param>
        /// <param name="newStatus">new status of the client</param>
        /// <param name="logonUser">if client protection is disabled, always get logon accout from client.</param>
        /// <returns>the old status of the client</returns>
        private StatusEnum UpdateClientStatus(Guid clientID, StatusEnum newStatus, string logonUser)
        {
            // The current status is read from the cache, not the database. Both the database write
            // and the cache update happen only when the status actually changed, so repeated
            // heartbeats with the same status cause no writes.
            StatusEnum oldStatus = ClientCache.Current.GetClientStatus(clientID);
            if (oldStatus != newStatus)
            {
                businessFacade.UpdateClientStatus(clientID, newStatus);

                // Update client status in Client Cache
                ClientCache.Current.SetClientStatus(clientID, newStatus);
            }
            // The logon user is written on every call that carries one, whether or not it changed,
            // because no cached copy is compared here.
            if (!String.IsNullOrEmpty(logonUser))
            {
                businessFacade.UpdateClientLogonUser(clientID, logonUser);
            }

            // The previous cached status is returned for SendClientStatus's response rules.
            return oldStatus;
        }

        /// <summary>
        /// RegisterClient, provide info about client.
        /// This method raise a MyException.
        /// </summary>
        /// <param name="clientInfo">related info about client</param>
        /// <param name="recommendedPolicyID">id of the recommned policy</param>
        /// <returns>ClientID</returns>
        [WebMethod]
        public Guid RegisterClient(ClientInfo clientInfo, Guid? recommendedPolicyID)
        {
            // Registers without an organizational unit by passing a null path to the shared
            // private overload. The handlers map column-size overflows to the upgrade-database
            // message and date overflows to a fixed message, and log the serialized client info
            // for any non-MyException failure.
            try
            {
                return RegisterClient(clientInfo, recommendedPolicyID, null);
            }
            catch (MyException ex)
            {
                Logger.Instance.Error(ex,
                    "There was a problem registering the client: {0}", ex);

                throw WebServiceHelper.RaiseException("RegisterClient", ex.Message, ex.Number, ex.Source,
                    WebServiceHelper.FaultCode.ServerFault);
            }
            catch (SqlExceedColumnSizeException ex)
            {
                Logger.Instance.Error(ex, "There was a problem registering the client: {0}", ex);
                string clientInformation = ParseObjectHelper.XMLSerializeObject<ClientInfo>(clientInfo);
                Logger.Instance.Error("Client info for that error: {0}", clientInformation);
                throw WebServiceHelper.RaiseException("RegisterClient",
                    GlobalStrings.UpgradeDatabase_Message, ex.Source, WebServiceHelper.FaultCode.ServerFault);
            }
            catch (SqlDateTimeOverflowException ex)
            {
                Logger.Instance.Error(ex, "There was a problem registering the client: {0}", ex);
                string clientInformation = ParseObjectHelper.XMLSerializeObject<ClientInfo>(clientInfo);
                Logger.Instance.Error("Client info for that error: {0}", clientInformation);
                throw WebServiceHelper.RaiseException("RegisterClient", "Date value is invalid.", ex.Source,
                    WebServiceHelper.FaultCode.ServerFault);
            }
            catch (Exception ex)
            {
                Logger.Instance.Error(ex, "There was a problem registering the client: {0}", ex);
                string clientInformation = ParseObjectHelper.XMLSerializeObject<ClientInfo>(clientInfo);
                Logger.Instance.Error("Client info for that error: {0}", clientInformation);
                throw WebServiceHelper.RaiseException("RegisterClient", ex.Message, ex.Source,
                    WebServiceHelper.FaultCode.ServerFault);
            }
        }

        /// <summary>
        /// RegisterClientEx, provide info about client and OU name.
        /// This method raise a MyException.
        /// </summary>
        /// <param name="clientInfo">Related information about client.</param>
        /// <param name="recommendedPolicyID">id of the recommned policy</param>
        /// <param name="ouFullPath">full path of the OU which client belongs to.</param>
        /// <returns>ClientID</returns>
        [WebMethod]
        public Guid RegisterClientEx(ClientInfo clientInfo, Guid? recommendedPolicyID, string ouFullPath)
        {
            // Identical to RegisterClient except that the client's OU path is forwarded to the
            // business layer and faults carry the name RegisterClientEx.
            try
            {
                return RegisterClient(clientInfo, recommendedPolicyID, ouFullPath);
            }
            catch (MyException ex)
            {
                Logger.Instance.Error(ex,
                    "There was a problem registering the client: {0}", ex);

                throw WebServiceHelper.RaiseException("RegisterClientEx", ex.Message, ex.Number, ex.Source,
                    WebServiceHelper.FaultCode.ServerFault);
            }
            catch (SqlExceedColumnSizeException ex)
            {
                Logger.Instance.Error(ex, "There was a problem registering the client: {0}", ex);
                string clientInformation = ParseObjectHelper.XMLSerializeObject<ClientInfo>(clientInfo);
                Logger.Instance.Error("Client info for that error: {0}", clientInformation);
                throw WebServiceHelper.RaiseException("RegisterClientEx",
                    GlobalStrings.UpgradeDatabase_Message, ex.Source, WebServiceHelper.FaultCode.ServerFault);
            }
            catch (SqlDateTimeOverflowException ex)
            {
                Logger.Instance.Error(ex, "There was a problem registering the client: {0}", ex);
                string clientInformation = ParseObjectHelper.XMLSerializeObject<ClientInfo>(clientInfo);
                Logger.Instance.Error("Client info for that error: {0}", clientInformation);
                throw WebServiceHelper.RaiseException("RegisterClientEx", "Date value is invalid.", ex.Source,
                    WebServiceHelper.FaultCode.ServerFault);
            }
            catch (Exception ex)
            {
                Logger.Instance.Error(ex, "There was a problem registering the client: {0}", ex);
                string clientInformation = ParseObjectHelper.XMLSerializeObject<ClientInfo>(clientInfo);
                Logger.Instance.Error("Client info for that error: {0}", clientInformation);
                throw WebServiceHelper.RaiseException("RegisterClientEx", ex.Message, ex.Source,
                    WebServiceHelper.FaultCode.ServerFault);
            }
        }

        /// <summary>
        /// Client Registration, if uninstalled recently, any custom policy/group will be different from default.
        /// if installed for the first time, they are same as the server's default policy and group.
        /// All policies and groups are read from cache.
        /// This method raise a MyException.
        /// </summary>
        /// <param name="clientInfo">related info about client</param>
        /// <param name="recommendedPolicyID">id of the recommned policy</param>
        /// <param name="ouFullPath">full path of the OU which client belongs to.</param>
        /// <returns>ClientID</returns>
        private Guid RegisterClient(ClientInfo clientInfo, Guid? recommendedPolicyID, string ouFullPath)
        {
            // A null client info fails at once. The public wrappers catch the
            // ArgumentNullException as a general exception and turn it into a server fault.
            if (clientInfo == null)
            {
                throw new ArgumentNullException("clientInfo");
            }

            Logger.Instance.Info("Registering client: {0}", clientInfo.HostName);
            Logger.Instance.Debug("Verify the recommendation of the Policy");
            bool isNewClient;

            // Policy selection: use the recommended policy if the cache knows it and it is
            // enabled. Otherwise ask PolicyCache for the best match. If both yield nothing, the
            // policy fields the client sent are kept unchanged.
            PolicyInfo matchingPolicy = null;
            if (recommendedPolicyID.HasValue)
            {
                matchingPolicy = PolicyCache.Current.GetPolicyByID(recommendedPolicyID.Value);
                if (matchingPolicy != null)
                {
                    Logger.Instance.Debug(
                        String.Format("Recommended policy for {0} is {1}", clientInfo.HostName,
                        matchingPolicy.PolicyContent.Name));
                }
                else
                {
                    Logger.Instance.Debug(
                        "Cannot find the recommended policy, will attempt to locate the best match");
                }
            }

            // A recommended policy that exists but is disabled is discarded here, so a disabled
            // policy is never assigned at registration.
            if (matchingPolicy == null
                || !matchingPolicy.PolicyContent.IsEnabled)
            {
                matchingPolicy = PolicyCache.Current.FindMatchPolicyForNewClient(clientInfo);
            }

            if (matchingPolicy != null)
            {
                clientInfo.x_PolicyID = matchingPolicy.PolicyContent.x_ID;
                clientInfo.x_PolicyName = matchingPolicy.PolicyContent.Name;
                clientInfo.x_PolicyVersion = matchingPolicy.PolicyContent.x_Version;
            }

            Logger.Instance.Debug("if IPv6 address format, return empty");
            // All five address fields are normalized. If any of them changed, the original client
            // info is logged once before the cleaned values replace the originals in the object
            // that will be registered.
            string ipAddress = AppHelper.DropIPv6Address(clientInfo.IPAddress);
            string subnetMask = AppHelper.DropIPv6Address(clientInfo.SubnetMask);
            string defaultGateway = AppHelper.DropIPv6Address(clientInfo.DefaultGateway);
            string preferredDNS = AppHelper.DropIPv6Address(clientInfo.PreferredDNS);
            string alternateDNS = AppHelper.DropIPv6Address(clientInfo.AlternateDNS);
            if (ipAddress != clientInfo.IPAddress
                || subnetMask != clientInfo.SubnetMask
                || defaultGateway != clientInfo.DefaultGateway
                || preferredDNS != clientInfo.PreferredDNS
                || alternateDNS != clientInfo.AlternateDNS)
            {
                string clientInformation = ParseObjectHelper.XMLSerializeObject<ClientInfo>(clientInfo);
                Logger.Instance.Info(string.Format("Client contains invalid IPv4 address, client: {0}, client info: {1}", clientInfo.HostName, clientInformation));
                clientInfo.IPAddress = ipAddress;
                clientInfo.SubnetMask = subnetMask;
                clientInfo.DefaultGateway = defaultGateway;
                clientInfo.PreferredDNS = preferredDNS;
                clientInfo.AlternateDNS = alternateDNS;
            }

            Logger.Instance.Debug("Client to register call the business layer");
            // The domain is converted with detailed logging enabled, so a successful flat-to-DNS
            // conversion is recorded at registration.
            clientInfo.Domain = ConvertNetbiosToDns(clientInfo.HostName, clientInfo.Domain, clientInfo.IsDomainOrWorkgroup, true);
            // The business layer reports through isNewClient whether a new record was created or
            // an existing one was reused. The returned object, not the input, supplies the ID and
            // cache contents from here on.
            ClientInfo registeredClient = businessFacade.RegisterClient(clientInfo, false, ouFullPath, out isNewClient);
            Logger.Instance.Debug("Client register call succeeded");

            // A client also counts as new for the cache when the database knew it but the cache
            // did not, so the cache always ends up holding the registered client.
            if (isNewClient || !ClientCache.Current.ClientExists(registeredClient.x_ID))
            {
                Logger.Instance.Debug("Client is new, add it to the cache");
                ClientCache.Current.AddClientToCache(registeredClient);
                
                if (matchingPolicy != null)
                {
                    Logger.Instance.Info("New client {0}'s policy is {1}", registeredClient.x_ID,
                        matchingPolicy.PolicyContent.Name);
                }
            }
            else
            {
                Logger.Instance.Debug("Client exists, update the cache");
                ClientCache.Current.UpdateClientInCache(registeredClient);

                // A returning client gets its command flag set, so its next heartbeat queries the
                // database for pending commands instead of relying on the cache.
                ClientCache.Current.SetCommandFlagToClient(registeredClient.x_ID);
                if (matchingPolicy != null)
                {
                    Logger.Instance.Info(String.Format("Client {0}'s policy is {1}", registeredClient.x_ID,
                        matchingPolicy.PolicyContent.Name));
                }
            }
            // The client uses this ID in every later call. An ID missing from the cache makes
            // those calls fail with ClientNoExists.
            return registeredClient.x_ID;
        }

        /// <summary>
        /// When client is starting the command, it will call this webmethod to 
        /// update the command start date.
        /// This method raise a MyException.
        /// </summary>
        /// <param name="clientID">clientID</param>
        /// <param name="commandType">command type</param>
        /// <param name="commandID">command Id</param>
        /// <param name="startTime">start time</param>
        [WebMethod]
        public void StartCommand(Guid clientID, CommandTypeEnum commandType,
            long commandID, DateTime startTime)
        {
            // Records that the client began a command, then marks it Updating in the cache only.
            // The database status is not changed here. The next heartbeat's UpdateClientStatus
            // compares against Updating and persists whatever status the client then reports.
            try
            {
                if (!ClientCache.Current.ClientExists(clientID))
                {
                    throw new MyException(
                        String.Format(GlobalStrings.ClientNotExist_Message, clientID),
                        (int)ErrorCode.ClientNoExists);
                }

                // The cache status is set only after the business call succeeds. A failed start
                // leaves the cached status unchanged.
                businessFacade.StartCommand(clientID, commandType, commandID, startTime);

                // Update client status in Client Cache
                ClientCache.Current.SetClientStatus(clientID, StatusEnum.Updating);

            }
            catch (MyException ex)
            {
                Logger.Instance.Error(ex,
                "There was an error in StartCommand from {0}: {1}", clientID, ex);

                throw WebServiceHelper.RaiseException("StartCommand", ex.Message, ex.Number, ex.Source,
                    WebServiceHelper.FaultCode.ServerFault);
            }
            catch (SqlDateTimeOverflowException ex)
            {
                Logger.Instance.Error(ex,
                    "There was an error in StartCommand from {0}: {1}", clientID, ex);

                throw WebServiceHelper.RaiseException("StartCommand", "Date value is invalid.", ex.Source,
                    WebServiceHelper.FaultCode.ServerFault);
            }
            catch (Exception ex)
            {
                Logger.Instance.Error(ex,
                    "There was an error in StartCommand from {0}: {1}", clientID, ex);

                throw WebServiceHelper.RaiseException("StartCommand", ex.Message, ex.Source,
                    WebServiceHelper.FaultCode.ServerFault);
            }
        }

        /// <summary>
        ///  When client is finishing the command, it will call this webmethod to 
        ///  update the command info: finish date, and pass or failed
        ///  This method raise a MyException.
        /// </summary>
        /// <param name="clientID">clientID</param>
        /// <param name="commandType">command type</param>
        /// <param name="commandID">command id</param>
        /// <param name="startTime">start time</param>
        /// <param name="finishTime">finish time</param>
        /// <param name="errorCode">errorCode, 0 is successful</param>
        /// <param name="errorMessage">error information</param>
        [WebMethod]
        public void FinishCommand(Guid clientID, CommandTypeEnum commandType,
            long commandID, DateTime startTime, DateTime finishTime, int errorCode, string errorMessage)
        {
            // Records the end of a command. For forced database updates, the error message field
            // carries the installed signature version, and that value is kept only when it is
            // newer than the cached one.
            try
            {
                if (!ClientCache.Current.ClientExists(clientID))
                {
                    throw new MyException(
                        String.Format(GlobalStrings.ClientNotExist_Message, clientID),
                        (int)ErrorCode.ClientNoExists);
                }

                bool isNewerVersion = false;

                // For a DatabaseForceUpdate, the text is trimmed and compared with the cached
                // signature version. For example, " 7 " becomes "7" before the comparison. Blank,
                // null, equal or older values are stored as an empty string.
                if (commandType == CommandTypeEnum.DatabaseForceUpdate)
                {
                    if (errorMessage != null)
                    {
                        errorMessage = errorMessage.Trim();

                        if (errorMessage.Length > 0)
                        {
                            if (Utility.CompareSignatureVersion(errorMessage, 
                                ClientCache.Current.GetClientDatabaseVersion(clientID)) > 0)
                            {
                                isNewerVersion = true;
                            }
                        }
                    }

                    if (!isNewerVersion)
                    {
                        errorMessage = String.Empty;
                    }
                }

                // The business layer receives the possibly cleared message. The cache is advanced
                // only after this call succeeds and only when a newer version was reported.
                businessFacade.FinishCommand(clientID, commandType,
                    commandID, startTime, finishTime, errorCode, errorMessage);

                // if install failed, we cannot get database version
                if (isNewerVersion)
                {
                    ClientCache.Current.SetClientDatabaseVersion(clientID, errorMessage);
                }
            }
            catch (MyException ex)
            {
                Logger.Instance.Error(ex,
                    "There was an error in FinishCommand from {0}: {1}", clientID, ex);

                throw WebServiceHelper.RaiseException("FinishCommand", ex.Message, ex.Number, ex.Source,
                    WebServiceHelper.FaultCode.ServerFault);
            }
            // just in case
            catch (ChangeConflictException ex)
            {
                // A concurrency conflict on the update is only logged. The client receives a
                // normal reply, and the cache update for a newer signature version is skipped.
                Logger.Instance.Error(ex,
                    "There was an error in FinishCommand from {0}: {1}", clientID, ex);
            }
            catch (SqlDateTimeOverflowException ex)
            {

                Logger.Instance.Error(ex,
                    "There was an error in FinishCommand from {0}: {1}", clientID, ex);

                throw WebServiceHelper.RaiseException("FinishCommand", "Date value is invalid.", ex.Source,
                    WebServiceHelper.FaultCode.ServerFault);
            }
            catch (Exception ex)
            {
                Logger.Instance.Error(ex,
                    "There was an error in FinishCommand from {0}: {1}", clientID, ex);

                throw WebServiceHelper.RaiseException("FinishCommand", ex.Message, ex.Source,
                    WebServiceHelper.FaultCode.ServerFault);
            }
        }

        /// <summary>
        /// Client will report scanresult to update ClientInfo.
        /// This method raise a MyException.
        /// </summary>
        /// <param name="clientID">clientID</param>
        /// <param name="scanTime">scanTime</param>
        /// <param name="scanResult">scanResult</param>
        [WebMethod]
        public void ReportScanResult(Guid clientID, DateTime scanTime, string scanResult)
        {
            // Persists the last scan time and result through the same template-plus-delegate
            // update used for heartbeats. The cached ClientInfo is not touched here.
            try
            {
                if (!ClientCache.Current.ClientExists(clientID))
                {
                    throw new MyException(
                        String.Format(GlobalStrings.ClientNotExist_Message, clientID),
                        (int)ErrorCode.ClientNoExists);
                }

                businessFacade.UpdateClientInfo(new ClientInfo { x_ID = clientID, x_LastScanTime = null, x_LastScanResult = null, },
                        delegate(ClientInfo client)
                        {
                            client.x_LastScanTime = scanTime;
                            client.x_LastScanResult = scanResult;
                        });

            }
            catch (MyException ex)
            {
                Logger.Instance.Error(ex,
                    "There was an error in reporting scan results for {0}: {1}", clientID, ex);

                throw WebServiceHelper.RaiseException("ReportScanResult", ex.Message, ex.Number, ex.Source,
                    WebServiceHelper.FaultCode.ServerFault);
            }
            //just incase
            catch (ChangeConflictException ex)
            {
                // As in FinishCommand, a change conflict is logged and then ignored, so the client
                // is not asked to retry.
                Logger.Instance.Error(ex,
                    "There was an error in reporting scan results for {0}: {1}", clientID, ex);
            }
            catch (SqlExceedColumnSizeException ex)
            {
                Logger.Instance.Error(ex,
                    "There was an error in reporting scan results for {0}: {1}", clientID, ex);

                throw WebServiceHelper.RaiseException("ReportScanResult",
                    GlobalStrings.UpgradeDatabase_Message, ex.Source, WebServiceHelper.FaultCode.ServerFault);
            }
            catch (SqlDateTimeOverflowException ex)
            {
                Logger.Instance.Error(ex,
                    "There was an error in reporting scan results for {0}: {1}", clientID, ex);

                throw WebServiceHelper.RaiseException("ReportScanResult", "Date value is invalid.", ex.Source,
                    WebServiceHelper.FaultCode.ServerFault);
            }
            catch (Exception ex)
            {
                Logger.Instance.Error(ex,
                    "There was an error in reporting scan results for {0}: {1}", clientID, ex);

                throw WebServiceHelper.RaiseException("ReportScanResult", ex.Message, ex.Source,
                    WebServiceHelper.FaultCode.ServerFault);
            }
        }

        /// <summary>
        /// AddSystemLog will call can save the system log to the database.
        /// </summary>
        /// <param name="clientID">clientID</param>
        /// <param name="clientSystemLogInfo">system log info: log type, log time, message, and ect.</param>
        [WebMethod]
        public void AddSystemLog(Guid clientID, ClientSystemLogInfo clientSystemLogInfo)
        {
            // A null log is ignored without error. The IP address is normalized before the
            // ownership check, so the fault message and the stored log both carry the cleaned
            // address.
            try
            {
                if (clientSystemLogInfo == null)
                {
                    return;
                }

                // Bad network adapter configs (IPv6, etc.) can cause requests to fail here, so just swallow errors like that.
                string ipAddress = AppHelper.DropIPv6Address(clientSystemLogInfo.IPAddress);
                if (ipAddress != clientSystemLogInfo.IPAddress)
                {
                    clientSystemLogInfo.IPAddress = ipAddress;
                    string systemLog = ParseObjectHelper.XMLSerializeObject<ClientSystemLogInfo>(clientSystemLogInfo);
                    Logger.Instance.Error("System log from client contains invalid IPv4 address, client: {0}, system log info: {1}", clientSystemLogInfo.HostName, systemLog);
                }

                // The log is rejected when the client is unknown or when the log's own ClientID
                // differs from the caller's ID, so a client cannot file a log under another
                // client.
                if (!ClientCache.Current.ClientExists(clientID)
                    || (clientSystemLogInfo.ClientID != clientID))
                {
                    throw new MyException(
                        String.Format(GlobalStrings.ClientNoExistsEx_Message, clientID, clientSystemLogInfo.HostName, clientSystemLogInfo.IPAddress),
                        (int)ErrorCode.ClientNoExists);
                }

                businessFacade.AddSystemLog(clientSystemLogInfo);
            }
            catch (MyException ex)
            {
                // The handlers can serialize the log safely because a null log returned earlier.
                // The logged XML shows the normalized IP address.
                Logger.Instance.Error(ex,
                    "There was an error adding the system log from client {0}: {1}", clientID, ex);
                string systemLog = ParseObjectHelper.XMLSerializeObject<ClientSystemLogInfo>(clientSystemLogInfo);
                Logger.Instance.Error("Add system log failed, client: {0}, system log info: {1}", clientSystemLogInfo.HostName, systemLog);

                throw WebServiceHelper.RaiseException("AddSystemLog", ex.Message, ex.Number, ex.Source,
                    WebServiceHelper.FaultCode.ServerFault);
            }
            catch (SqlExceedColumnSizeException ex)
            {
                Logger.Instance.Error(ex,
                    "There was an error adding the system log from client {0}: {1}", clientID, ex);
                string systemLog = ParseObjectHelper.XMLSerializeObject<ClientSystemLogInfo>(clientSystemLogInfo);
                Logger.Instance.Error("Add system log failed, client: {0}, system log info: {1}", clientSystemLogInfo.HostName, systemLog);

                throw WebServiceHelper.RaiseException("AddSystemLog",
                    GlobalStrings.UpgradeDatabase_Message, ex.Source, WebServiceHelper.FaultCode.ServerFault);
            }
            catch (SqlDateTimeOverflowException ex)
            {
                Logger.Instance.Error(ex,
                    "There was an error adding the system log from client {0}: {1}", clientID, ex);
                string systemLog = ParseObjectHelper.XMLSerializeObject<ClientSystemLogInfo>(clientSystemLogInfo);
                Logger.Instance.Error("Add system log failed, client: {0}, system log info: {1}", clientSystemLogInfo.HostName, systemLog);

                throw WebServiceHelper.RaiseException("AddSystemLog", "Date value is invalid.", ex.Source,
                    WebServiceHelper.FaultCode.ServerFault);
            }
            catch (Exception ex)
            {
                Logger.Instance.Error(ex,
                    "There was an error adding the system log from client {0}: {1}", clientID, ex);
                string systemLog = ParseObjectHelper.XMLSerializeObject<ClientSystemLogInfo>(clientSystemLogInfo);
                Logger.Instance.Error("Add system log failed, client: {0}, system log info: {1}", clientSystemLogInfo.HostName, systemLog);

                throw WebServiceHelper.RaiseException("AddSystemLog", ex.Message, ex.Source,
                    WebServiceHelper.FaultCode.ServerFault);
            }
        }

        /// <summary>
        /// BatchAddSystemLog will call can save the system logs to the database.
        /// </summary>
        /// <param name="clientID">clientID</param>
        /// <param name="clientSystemLogList">system log list.</param>
        [WebMethod]
        public void BatchAddSystemLog(Guid clientID, List<ClientSystemLogInfo> clientSystemLogList)
        {
            // A null or empty list returns at once. Every later reference to the first entry
            // relies on this guard, because the list has at least one element past it.
            try
            {
                if (clientSystemLogList == null || clientSystemLogList.Count == 0)
                {
                    return;
                }

                // Each entry's IP address is normalized in place and any altered entry is logged,
                // before the client check, so the fault message uses cleaned values.
                foreach (ClientSystemLogInfo clientSystemLogInfo in clientSystemLogList)
                {
                    // Bad network adapter configs (IPv6, etc.) can cause requests to fail here, so just swallow errors like that.
                    string ipAddress = AppHelper.DropIPv6Address(clientSystemLogInfo.IPAddress);
                    if (ipAddress != clientSystemLogInfo.IPAddress)
                    {
                        clientSystemLogInfo.IPAddress = ipAddress;
                        string systemLog = ParseObjectHelper.XMLSerializeObject<ClientSystemLogInfo>(clientSystemLogInfo);
                        Logger.Instance.Error("System log from client contains invalid IPv4 address, client: {0}, system log info: {1}", clientSystemLogInfo.HostName, systemLog);
                    }
                }

                // Only the caller's ID is checked. Unlike AddSystemLog, each entry's ClientID is
                // not compared with it. The fault message uses the first entry's host and address.
                if (!ClientCache.Current.ClientExists(clientID))
                {
                    throw new MyException(
                        String.Format(GlobalStrings.ClientNoExistsEx_Message, clientID,
                        clientSystemLogList[0].HostName, clientSystemLogList[0].IPAddress),
                        (int)ErrorCode.ClientNoExists);
                }

                businessFacade.BatchAddSystemLog(clientID, clientSystemLogList);
            }
            catch (MyException ex)
            {
                // The MyException handler does not log the list; the column-size and date handlers
                // do. The general handler below does not log it either.
                Logger.Instance.Error(ex,
                    "Error adding client system log batch from {0}: {1}", clientID, ex);

                throw WebServiceHelper.RaiseException("BatchAddSystemLog", ex.Message, ex.Number, ex.Source,
                    WebServiceHelper.FaultCode.ServerFault);
            }
            catch (SqlExceedColumnSizeException ex)
            {
                Logger.Instance.Error(ex,
                    "Error adding client system log batch from {0}: {1}", clientID, ex);
                string systemLog = ParseObjectHelper.XMLSerializeObject<List<ClientSystemLogInfo>>(clientSystemLogList);
                Logger.Instance.Error("Add system log failed, client: {0}, system log info: {1}", clientSystemLogList[0].HostName, systemLog);

                throw WebServiceHelper.RaiseException("BatchAddSystemLog",
                    GlobalStrings.UpgradeDatabase_Message, ex.Source, WebServiceHelper.FaultCode.ServerFault);
            }
            catch (SqlDateTimeOverflowException ex)
            {
                Logger.Instance.Error(ex,
                    "Error adding client system log batch from {0}: {1}", clientID, ex);
                string systemLog = ParseObjectHelper.XMLSerializeObject<List<ClientSystemLogInfo>>(clientSystemLogList);
                Logger.Instance.Error("Add system log failed, client: {0}, system log info: {1}", clientSystemLogList[0].HostName, systemLog);

                throw WebServiceHelper.RaiseException("BatchAddSystemLog", "Date value is invalid.", ex.Source,
                    WebServiceHelper.FaultCode.ServerFault);
            }
            catch (Exception ex)
            {
                Logger.Instance.Error(ex,
                    "Error adding client system log batch from {0}: {1}", clientID, ex);

                throw WebServiceHelper.RaiseException("BatchAddSystemLog", ex.Message, ex.Source,
                    WebServiceHelper.FaultCode.ServerFault);
            }
        }

        /// <summary>
        /// AddSecurityLog will call can save the security log to the database.
        /// </summary>
        /// <param name="clientID">clientID</param>
        /// <param name="clientSecurityLogInfo">security log info: log type, log time, message, and ect.</param>
        [WebMethod]
        public void AddSecurityLog(Guid clientID, ClientSecurityLogInfo clientSecurityLogInfo)
        {
            // Same checks as AddSystemLog: a null log is ignored, the IP is normalized, and
            // ownership is checked. The business call also receives the cached ClientInfo for this
            // client.
            try
            {
                if (clientSecurityLogInfo == null)
                {
                    return;
                }

                // Bad network adapter configs (IPv6, etc.) can cause requests to fail here, so just swallow errors like that.
                string ipAddress = AppHelper.DropIPv6Address(clientSecurityLogInfo.IPAddress);
                if (ipAddress != clientSecurityLogInfo.IPAddress)
                {
                    clientSecurityLogInfo.IPAddress = ipAddress;
                    string securityLog = ParseObjectHelper.XMLSerializeObject<ClientSecurityLogInfo>(clientSecurityLogInfo);
                    Logger.Instance.Error("Security log from client contains invalid IPv4 address, client: {0}, security log info: {1}", clientSecurityLogInfo.HostName, securityLog);
                }

                if (!ClientCache.Current.ClientExists(clientID)
                    || clientSecurityLogInfo.ClientID != clientID)
                {
                    throw new MyException(
                        String.Format(GlobalStrings.ClientNoExistsEx_Message, clientID, clientSecurityLogInfo.HostName, clientSecurityLogInfo.IPAddress),
                        (int)ErrorCode.ClientNoExists);
                }

                businessFacade.AddSecurityLog(clientSecurityLogInfo, ClientCache.Current.GetClientByID(clientID));

            }
            catch (MyException ex)
            {
                Logger.Instance.Error(ex,
                    "There was an error adding the client security log from {0}: {1}", clientID, ex);
                string securityLog = ParseObjectHelper.XMLSerializeObject<ClientSecurityLogInfo>(clientSecurityLogInfo);
                Logger.Instance.Error("Add security log failed, client: {0}, security log info: {1}", clientSecurityLogInfo.HostName, securityLog);

                throw WebServiceHelper.RaiseException("AddSecurityLog", ex.Message, ex.Number, ex.Source,
                    WebServiceHelper.FaultCode.ServerFault);
            }
            catch (SqlExceedColumnSizeException ex)
            {
                Logger.Instance.Error(ex,
                    "There was an error adding the client security log from {0}: {1}", clientID, ex);
                string securityLog = ParseObjectHelper.XMLSerializeObject<ClientSecurityLogInfo>(clientSecurityLogInfo);
                Logger.Instance.Error("Add security log failed, client: {0}, security log info: {1}", clientSecurityLogInfo.HostName, securityLog);

                throw WebServiceHelper.RaiseException("AddSecurityLog",
                    GlobalStrings.UpgradeDatabase_Message, ex.Source, WebServiceHelper.FaultCode.ServerFault);
            }
            catch (SqlDateTimeOverflowException ex)
            {
                Logger.Instance.Error(ex,
                    "There was an error adding the client security log from {0}: {1}", clientID, ex);
                string securityLog = ParseObjectHelper.XMLSerializeObject<ClientSecurityLogInfo>(clientSecurityLogInfo);
                Logger.Instance.Error("Add security log failed, client: {0}, security log info: {1}", clientSecurityLogInfo.HostName, securityLog);

                throw WebServiceHelper.RaiseException("AddSecurityLog", "Date value is invalid.", ex.Source,
                    WebServiceHelper.FaultCode.ServerFault);
            }
            catch (Exception ex)
            {
                Logger.Instance.Error(ex,
                    "There was an error adding the client security log from {0}: {1}", clientID, ex);
                string securityLog = ParseObjectHelper.XMLSerializeObject<ClientSecurityLogInfo>(clientSecurityLogInfo);
                Logger.Instance.Error("Add security log failed, client: {0}, security log info: {1}", clientSecurityLogInfo.HostName, securityLog);

                throw WebServiceHelper.RaiseException("AddSecurityLog", ex.Message, ex.Source,
                    WebServiceHelper.FaultCode.ServerFault);
            }
        }

        /// <summary>
        /// BatchAddSecurityLog will call can save the security logs to the database.
        /// </summary>
        /// <param name="clientID">clientID</param>
        /// <param name="clientSecurityLogList">security log list.</param>
        [WebMethod]
        public void BatchAddSecurityLog(Guid clientID, List<ClientSecurityLogInfo> clientSecurityLogList)
        {
            // A null or empty batch is ignored, which guarantees a first element for the fault
            // message and for the product lookup below.
            try
            {
                if (clientSecurityLogList == null || clientSecurityLogList.Count == 0)
                {
                    return;
                }

                foreach (ClientSecurityLogInfo clientSecurityLogInfo in clientSecurityLogList)
                {
                    // Bad network adapter configs (IPv6, etc.) can cause requests to fail here, so just swallow errors like that.
                    string ipAddress = AppHelper.DropIPv6Address(clientSecurityLogInfo.IPAddress);
                    if (ipAddress != clientSecurityLogInfo.IPAddress)
                    {
                        clientSecurityLogInfo.IPAddress = ipAddress;
                        string securityLog = ParseObjectHelper.XMLSerializeObject<ClientSecurityLogInfo>(clientSecurityLogInfo);
                        Logger.Instance.Error("Security log from client contains invalid IPv4 address, client: {0}, security log info: {1}", clientSecurityLogInfo.HostName, securityLog);
                    }
                }

                if (!ClientCache.Current.ClientExists(clientID))
                {
                    throw new MyException(
                        String.Format(GlobalStrings.ClientNoExistsEx_Message, clientID,
                        clientSecurityLogList[0].HostName, clientSecurityLogList[0].IPAddress),
                        (int)ErrorCode.ClientNoExists);
                }

                // The logs are stored before any notification is built. A storage failure
                // therefore leaves no notification queued.
                businessFacade.BatchAddSecurityLog(ClientCache.Current.GetClientByID(clientID), clientSecurityLogList);

                // The product is taken from the first entry's Source only, matched
                // case-insensitively against AlertProducts. The whole batch is assumed to come
                // from one product. On a failed parse, TryParse leaves the enum's default value.
                AlertProducts product = AlertProducts.Undefined;
                // source is the Product that generated the log
                Enum.TryParse<AlertProducts>(clientSecurityLogList[0].Source, /*ignore case */true, out product);
                NotificationItem newNotificationItem = null;
                // One notification item is built for the whole batch. An unrecognized source only
                // logs a warning, and the logs stay stored without an alert.
                switch (product)
                {
                    case AlertProducts.MBAE:
                        newNotificationItem = new MbaeThreatDetectedItem(NotificationEngine.Current, clientSecurityLogList);
                        break;
                    case AlertProducts.SOLSALIX:
                        newNotificationItem = new SolsalixThreatDetectedItem(NotificationEngine.Current, clientSecurityLogList);
                        break;
                    case AlertProducts.MELRETRO:
                        newNotificationItem = new MelretroThreatDetectedItem(NotificationEngine.Current, clientSecurityLogList);
                        break;
                    case AlertProducts.Undefined:
                    default:
                        Logger.Instance.Warn(string.Format("{0} is not a recognized product", clientSecurityLogList[0].Source));
                        break;
                }
                if (newNotificationItem != null)
                {
                    NotificationEngine.Current.AddNotificationItem(newNotificationItem);
                }
            }
            catch (MyException ex)
            {
                Logger.Instance.Error(ex,
                    "There was an error adding the client security log batch from {0}: {1}", clientID, ex);

                throw WebServiceHelper.RaiseException("BatchAddSecurityLog", ex.Message, ex.Number, ex.Source,
                    WebServiceHelper.FaultCode.ServerFault);
            }
            catch (SqlExceedColumnSizeException ex)
            {
                Logger.Instance.Error(ex,
                    "There was an error adding the client security log batch from {0}: {1}", clientID, ex);
                string securityLog = ParseObjectHelper.XMLSerializeObject<List<ClientSecurityLogInfo>>(clientSecurityLogList);
                Logger.Instance.Error("Add security log failed, client: {0}, security log info: {1}", clientSecurityLogList[0].HostName, securityLog);

                throw WebServiceHelper.RaiseException("BatchAddSecurityLog",
                    GlobalStrings.UpgradeDatabase_Message, ex.Source, WebServiceHelper.FaultCode.ServerFault);
            }
            catch (SqlDateTimeOverflowException ex)
            {
                Logger.Instance.Error(ex,
                    "There was an error adding the client security log batch from {0}: {1}", clientID, ex);
                string securityLog = ParseObjectHelper.XMLSerializeObject<List<ClientSecurityLogInfo>>(clientSecurityLogList);
                Logger.Instance.Error("Add security log failed, client: {0}, security log info: {1}", clientSecurityLogList[0].HostName, securityLog);

                throw WebServiceHelper.RaiseException("BatchAddSecurityLog", "Date value is invalid.", ex.Source,
                    WebServiceHelper.FaultCode.ServerFault);
            }
            catch (Exception ex)
            {
                Logger.Instance.Error(ex,
                    "There was an error adding the client security log batch from {0}: {1}", clientID, ex);

                throw WebServiceHelper.RaiseException("BatchAddSecurityLog", ex.Message, ex.Source,
                    WebServiceHelper.FaultCode.ServerFault);
            }
        }

        /// <summary>
        /// GetPolicyByClientID will get the policyID that the client's current policy.
        /// This method raise a MyException.
        /// </summary>
        /// <param name="clientID">clientID</param>
        /// <returns>current policyID</returns>
        [WebMethod]
        public PolicyContentInfo GetPolicyByClientID(Guid clientID)
        {
            // Returns the full policy content for the client. With auto-check on, CheckInterval is
            // overwritten with the load-based heartbeat value taken directly, without the ×60 step
            // used in SendClientStatus's summary.
            Logger.Instance.Debug(String.Format("Entering GetPolicyByClientID for {0}", clientID));
            try
            {
                if (!ClientCache.Current.ClientExists(clientID))
                {
                    throw new MyException(
                        String.Format(GlobalStrings.ClientNotExist_Message, clientID),
                        (int)ErrorCode.ClientNoExists);
                }
                ClientInfo cachedClientInfo = ClientCache.Current.GetClientByID(clientID);
                // A null policy ID converts to an empty string, which prints "NO POLICY". The
                // policy text is concatenated into the format string, with the host name as its
                // only placeholder.
                Logger.Instance.Debug(String.Format("I have the client: {0}. Policy: " + (String.IsNullOrEmpty(Convert.ToString(cachedClientInfo.x_PolicyID)) ? "NO POLICY" : cachedClientInfo.x_PolicyID.ToString()), cachedClientInfo.HostName));

                PolicyContentInfo policyContentInfo = PolicyCache.Current.RequestPolicyByClientID(clientID).PolicyContent;
                if (policyContentInfo.Updater.IsAutoCheck)
                {
                    // This assigns to the PolicyContentInfo obtained from PolicyCache. Whether
                    // that object is shared with other callers depends on PolicyCache.
                    policyContentInfo.Updater.CheckInterval = ClientCache.GetHeartbeatByClientNumber(
                        ClientCache.Current.OnlineClientCount);
                }

                Logger.Instance.Info(String.Format("client:{0}, policy: {1},{2},{3}", clientID, policyContentInfo.Name,
                    policyContentInfo.x_Version, policyContentInfo.Updater.CheckInterval));

                // The cache records the policy fetch for this client only after the policy has
                // been resolved and logged.
                ClientCache.Current.SetClientCommInterval(clientID);
                return policyContentInfo;
            }
            catch (MyException ex)
            {
                Logger.Instance.Error(ex,
                    "Error getting policy ID for client ID {0}: {1}", clientID, ex);

                throw WebServiceHelper.RaiseException("GetPolicyByClientID", ex.Message, ex.Number, ex.Source,
                    WebServiceHelper.FaultCode.ServerFault);
            }
            catch (Exception ex)
            {
                Logger.Instance.Error(ex,
                    "Error getting policy ID for client ID {0}: {1}", clientID, ex);

                throw WebServiceHelper.RaiseException("GetPolicyByClientID", ex.Message, ex.Source,
                    WebServiceHelper.FaultCode.ServerFault);
            }
        }

        /// <summary>
        /// Logs every MBAE technique in the policy and rewrites the entries in place. An advanced
        /// technique moves its enum value into AdvancedTechnique as an int and has Technique set to
        /// DontCheck. A non-advanced one gets AdvancedTechnique 0.
        /// </summary>
        private static void LogMBAETechniques(PolicyContentInfo returnPolicyContent)
        {
            foreach (MBAETechnique tech in returnPolicyContent.MBAESetting.Techniques.Techniques)
            {
                Logger.Instance.Debug(
                    String.Format("Writing MBAE technique: {0} ", tech.Technique.ToString()) +
                    String.Format("Browswer: {0}, ", tech.Browser) +
                    String.Format("Chrome: {0}, ", tech.ChromeBrowser) +
                    String.Format("Media Player: {0}, ", tech.MediaPlayer) +
                    String.Format("Office: {0}, ", tech.Office) +
                    String.Format("Other: {0}, ", tech.Other) +
                    String.Format("PDF Reader: {0}", tech.PdfReader)
                    );
                if (MBAETechnique.IsAdvancedTechnique(tech.Technique))
                {
                    Logger.Instance.Debug("This is an advanced technique");
                    tech.AdvancedTechnique = (int)tech.Technique;
                    tech.Technique = MbaeTechnique.DontCheck;
                }
                else
                {
                    Logger.Instance.Debug("This is not an advanced technique");
                    tech.AdvancedTechnique = 0;
                }
            }
        }

        /// <summary>
        /// DownloadSignatureDatabase will get meta and data file from signatures folder.
        /// </summary>
        /// <param name="clientID">clientID</param>
        /// <returns>SignatureDatabaseInfo</returns>
        [WebMethod]
        public SignatureDatabaseInfo DownloadSignatureDatabase(Guid clientID)
        {
            // Returns the server's current signature version together with the complete contents
            // of the meta file and the database file. Both are loaded fully into memory and sent
            // in one response.
            SignatureDatabaseInfo databaseInfo = new SignatureDatabaseInfo();
            try
            {
                if (!ClientCache.Current.ClientExists(clientID))
                {
                    throw new MyException(
                        String.Format(GlobalStrings.ClientNotExist_Message, clientID),
                        (int)ErrorCode.ClientNoExists);
                }

                databaseInfo.Version = AppHelper.DatabaseVersion;

                // Files are read from signature folder
                FileStream fs = null;
                // Each file is opened for shared read, so other readers can use it at the same
                // time. Each array is sized from the file's length and filled with a single Read
                // call.
                try
                {
                    fs = new FileStream(AppHelper.MetaFile, FileMode.Open, FileAccess.Read, FileShare.Read);
                    databaseInfo.Meta = new byte[fs.Length];
                    fs.Read(databaseInfo.Meta, 0, databaseInfo.Meta.Length);
                    // The first stream is closed before fs is reused for the second file. The
                    // finally block then closes whichever stream fs refers to last.
                    fs.Close();

                    fs = new FileStream(AppHelper.DatabaseFile, FileMode.Open, FileAccess.Read, FileShare.Read);
                    databaseInfo.Data = new byte[fs.Length];
                    fs.Read(databaseInfo.Data, 0, databaseInfo.Data.Length);
                }
                finally
                {
                    if (fs != null)
                    {
                        fs.Close();
                    }
                }
            }
            catch (MyException ex)
            {
                Logger.Instance.Error(ex,
                    "There was a problem getting signature database for {0}: {1}", clientID, ex);

                // Faults from this method are reported under the name DownloadSignatureDatabaseEx.
                throw WebServiceHelper.RaiseException("DownloadSignatureDatabaseEx", ex.Message, ex.Number, ex.Source,
                    WebServiceHelper.FaultCode.ServerFault);
            }
            catch (Exception ex)
            {
                Logger.Instance.Error(ex,
                    "There was a problem getting signature database for {0}: {1}", clientID, ex);

                throw WebServiceHelper.RaiseException("DownloadSignatureDatabaseEx", ex.Message, ex.Source,
                    WebServiceHelper.FaultCode.ServerFault);
            }

            return databaseInfo;
        }

        /// <summary>
        /// Returns the domain unchanged for workgroup clients, when the flag is missing, or when
        /// the name already contains a dot. Otherwise it looks the flat name up in the shared map
        /// and returns the DNS name, or the original name with a warning when no mapping exists.
        /// </summary>
        private string ConvertNetbiosToDns(string hostname, string domain, bool? isDomain, bool logDetails = false)
        {
            if (!isDomain.HasValue || !isDomain.Value)
            {
                return domain;
            }

            // A dotted name is treated as already in DNS form. For example, a name containing "."
            // returns unchanged, while a single label such as "SALES" goes to the map lookup.
            if (domain.Contains("."))
            {
                return domain;
            }

            string result;
            bool exists;
            // The age check, any refresh and the lookup all run under one lock, so no request
            // reads the map while this path is clearing and refilling it.
            lock (flatToDnsMapLock)
            {
                DateTime now = DateTime.Now;
                // The map is refreshed once the last refresh is more than a day old. With the
                // timestamp at MinValue, the first call always refreshes.
                if (now > domainMapTimestamp.AddDays(1))
                {
                    // Stamped first: a refresh that fails is not tried again by every call that day.
                    domainMapTimestamp = now;
                    RefreshDomainMappingCache();
                }

                // The map uses the default case-sensitive comparer, so the client's flat name must
                // match the stored key exactly. The local domain is stored upper-cased.
                exists = domainFlatToDnsMap.TryGetValue(domain, out result);
            }

            // A name with no mapping is returned as sent, so callers store the flat name rather
            // than failing.
            if (!exists)
            {
                Logger.Instance.Warn("Flat domain name \"{0}\" cannot be converted to DNS domain name, "
                    + "this computer may run an older version of client software. "
                    + "If you like to use OU feature with this client, please upgrade it to the v1.4.1 or later version. "
                    + "hostname: {1}, flat domain name: {0}", domain, hostname);

                return domain;
            }

            // Only registration asks for this log line. SendClientStatus writes its own conversion
            // log, which includes the client ID.
            if (logDetails)
            {
                Logger.Instance.Info("The flat domain name from client has been converted to DNS "
                + "domain name, hostname: {0}, old flat name: {1}, new DNS name: {2}. "
                + "It is recommended to upgrade this client to v1.4.1 or later version for optimal performance.",
                hostname, domain, result);
            }

            return result;
        }

        /// <summary>
        /// Sets the timestamp back to its initial value so that the next domain conversion rebuilds
        /// the map. The map itself is left in place until then.
        /// </summary>
        public static void ResetDomainMappingCache()
        {
            domainMapTimestamp = DateTime.MinValue;
        }

        /// <summary>
        /// Rebuilds the flat-to-DNS map from scratch. The local domain is added when the server is
        /// joined to a domain, and trusted domains are added through ADHelper when a query account
        /// and password are configured.
        /// </summary>
        public void RefreshDomainMappingCache()
        {
            // The local flat name is upper-cased before it is used as a key, so lookups match only
            // upper-case flat names from clients.
            string localFlatDomain = ClientHostInfo.GetNetBiosDomain().ToUpper();
            string localDnsDomain = ClientHostInfo.GetDomain();
            string queryName = AppHelper.DomainAdminName;
            string queryPassword = AppHelper.DomainAdminPassword;

            StringBuilder log = new StringBuilder();

            Logger.Instance.Info("Start to refresh DomainMappingCache.");

            // Clearing first means a refresh that throws partway leaves the map empty or partly
            // filled until the next refresh.
            domainFlatToDnsMap.Clear();  // note: not thread safe

            if (AppHelper.ServerIsInDomain)
            {
                domainFlatToDnsMap[localFlatDomain] = localDnsDomain;
                Logger.Instance.Info("Server is in domain, use local computer domain info, dns domain name: {0}, "
                    + "flat domain name: {1}", localDnsDomain, localFlatDomain);
            }

            // Without both a query name and a password, the map holds at most the local domain,
            // and trusted domains cannot be converted.
            if (string.IsNullOrEmpty(queryName) || string.IsNullOrEmpty(queryPassword))
            {
                Logger.Instance.Info("No domain query account, skip getting trust domain from LDAP, local domain: {0} ", localDnsDomain);
                return;
            }

            // The helper receives the shared dictionary and adds its entries to it directly. It is
            // disposed when the update finishes or throws.
            using ( ADHelper adHelper = new ADHelper(localDnsDomain, queryName, queryPassword))
            {
                adHelper.UpdateTrustedDomainNameMapping(domainFlatToDnsMap);
            }

            // Every mapping is written into one debug entry, with one line per flat name and DNS
            // pair.
            foreach (var entry in domainFlatToDnsMap)
            {
                log.AppendFormat("{0}Flat name: {1}, DNS name: {2}",
                    Environment.NewLine, entry.Key, entry.Value);
            }

            Logger.Instance.Debug(log.ToString());
            Logger.Instance.Info("DomainMappingCache was refreshed, total domains: {0}", domainFlatToDnsMap.Count.ToString());
        }

        /// <summary>
        /// ReportDatabaseVersion will update the client signature database version to database.
        /// </summary>
        /// <param name="clientID">client ID</param>
        /// <param name="databaseVersion">signature database version</param>
        /// <param name="updateDate">signature update date</param>
        private void ReportDatabaseVersion(Guid clientID, string databaseVersion, string updateDate)
        {
            // Stores the client's signature version with its update date. Faults raised here are
            // caught again by SendClientStatus's own handlers, so a failure is logged twice and
            // reaches the client as a generic server fault.
            try
            {
                DateTime updateDateTime;
                // An update date that is missing or does not parse is replaced by today's date at
                // midnight, server local time, so the version is still recorded.
                if (!DateTime.TryParse(updateDate, out updateDateTime))
                {
                    updateDateTime = DateTime.Today;
                }

                businessFacade.UpdateClientDatabase(clientID, databaseVersion, updateDateTime);
            }
            catch (MyException ex)
            {
                Logger.Instance.Error(ex,
                    "There was a problem reporting the database version from {0}: {1}", clientID, ex);

                throw WebServiceHelper.RaiseException("ReportDatabaseVersion", ex.Message, ex.Number, ex.Source,
                    WebServiceHelper.FaultCode.ServerFault);

            }
            catch (SqlExceedColumnSizeException ex)
            {
                Logger.Instance.Error(ex,
                    "There was a problem reporting the database version from {0}: {1}", clientID, ex);

                throw WebServiceHelper.RaiseException("ReportDatabaseVersion",
                    GlobalStrings.UpgradeDatabase_Message, ex.Source, WebServiceHelper.FaultCode.ServerFault);
            }
            catch (SqlDateTimeOverflowException ex)
            {
                Logger.Instance.Error(ex,
                    "There was a problem reporting the database version from {0}: {1}", clientID, ex);

                throw WebServiceHelper.RaiseException("ReportDatabaseVersion", "Date value is invalid.", ex.Source,
                    WebServiceHelper.FaultCode.ServerFault);
            }
            catch (Exception ex)
            {
                Logger.Instance.Error(ex,
                    "There was a problem reporting the database version from {0}: {1}", clientID, ex);

                throw WebServiceHelper.RaiseException("ReportDatabaseVersion", ex.Message, ex.Source,
                    WebServiceHelper.FaultCode.ServerFault);
            }
        }

        /// <summary>
        /// ReportClientVersion will update the client verson to database.
        /// </summary>
        /// <param name="clientID">client ID</param>
        /// <param name="clientVersion">client version</param>
        private void ReportClientVersion(Guid clientID, string clientVersion)
        {
            // Persists the full client version string. As with the other Report helpers, a failure
            // becomes a server fault that SendClientStatus logs again and rewraps, and the cached
            // version is not updated.
            try
            {
                businessFacade.UpdateClientVersion(clientID, clientVersion);
            }
            catch (MyException ex)
            {
                Logger.Instance.Error(ex,
                    "There was a problem reporting the client version from {0}: {1}", clientID, ex);

                throw WebServiceHelper.RaiseException("ReportClientVersion", ex.Message, ex.Number, ex.Source,
                    WebServiceHelper.FaultCode.ServerFault);
            }
            catch (SqlExceedColumnSizeException ex)
            {
                Logger.Instance.Error(ex,
                    "There was a problem reporting the client version from {0}: {1}", clientID, ex);

                throw WebServiceHelper.RaiseException("ReportClientVersion",
                    GlobalStrings.UpgradeDatabase_Message, ex.Source, WebServiceHelper.FaultCode.ServerFault);
            }
            catch (SqlDateTimeOverflowException ex)
            {
                Logger.Instance.Error(ex,
                    "There was a problem reporting the client version from {0}: {1}", clientID, ex);

                throw WebServiceHelper.RaiseException("ReportClientVersion", "Date value is invalid.", ex.Source,
                    WebServiceHelper.FaultCode.ServerFault);
            }
            catch (Exception ex)
            {
                Logger.Instance.Error(ex,
                    "There was a problem reporting the client version from {0}: {1}", clientID, ex);

                throw WebServiceHelper.RaiseException("ReportClientVersion", ex.Message, ex.Source,
                    WebServiceHelper.FaultCode.ServerFault);
            }
        }

        /// <summary>
        /// ReportMBAEVersion will update the MBAE verson to database.
        /// </summary>
        /// <param name="clientID">client ID</param>
        /// <param name="mbaeVersion">MBAE version</param>
        private void ReportMBAEVersion(Guid clientID, string mbaeVersion)
        {
            // Persists the MBAE version for the client, with the same fault handling as
            // ReportClientVersion.
            try
            {
                businessFacade.UpdateMBAEVersion(clientID, mbaeVersion);
            }
            catch (MyException ex)
            {
                Logger.Instance.Error(ex,
                    "There was a problem reporting the MBAE version from {0}: {1}", clientID, ex);

                throw WebServiceHelper.RaiseException("ReportMBAEVersion", ex.Message, ex.Number, ex.Source,
                    WebServiceHelper.FaultCode.ServerFault);
            }
            catch (SqlExceedColumnSizeException ex)
            {
                Logger.Instance.Error(ex,
                    "There was a problem reporting the MBAE version from {0}: {1}", clientID, ex);

                throw WebServiceHelper.RaiseException("ReportMBAEVersion",
                    GlobalStrings.UpgradeDatabase_Message, ex.Source, WebServiceHelper.FaultCode.ServerFault);
            }
            catch (SqlDateTimeOverflowException ex)
            {
                Logger.Instance.Error(ex,
                    "There was a problem reporting the MBAE version from {0}: {1}", clientID, ex);

                throw WebServiceHelper.RaiseException("ReportMBAEVersion", "Date value is invalid.", ex.Source,
                    WebServiceHelper.FaultCode.ServerFault);
            }
            catch (Exception ex)
            {
                Logger.Instance.Error(ex,
                    "There was a problem reporting the MBAE version from {0}: {1}", clientID, ex);

                throw WebServiceHelper.RaiseException("ReportMBAEVersion", ex.Message, ex.Source,
                    WebServiceHelper.FaultCode.ServerFault);
            }
        }

        /// <summary>
        /// ReportMELRETROVersion will update the MELRETRO verson to database.
        /// </summary>
        /// <param name="clientID">client ID</param>
        /// <param name="melretroVersion">melretro version</param>
        private void ReportMELRETROVersion(Guid clientID, string melretroVersion)
        {
            // Persists the MELRETRO version for the client, with the same fault handling as
            // ReportClientVersion.
            try
            {
                businessFacade.UpdateMELRETROVersion(clientID, melretroVersion);
            }
            catch (MyException ex)
            {
                Logger.Instance.Error(ex,
                    "There was a problem reporting the MELRETRO version from {0}: {1}", clientID, ex);

                throw WebServiceHelper.RaiseException("ReportMELRETROVersion", ex.Message, ex.Number, ex.Source,
                    WebServiceHelper.FaultCode.ServerFault);
            }
            catch (SqlExceedColumnSizeException ex)
            {
                Logger.Instance.Error(ex,
                    "There was a problem reporting the MELRETRO version from {0}: {1}", clientID, ex);

                throw WebServiceHelper.RaiseException("ReportMELRETROVersion",
                    GlobalStrings.UpgradeDatabase_Message, ex.Source, WebServiceHelper.FaultCode.ServerFault);
            }
            catch (SqlDateTimeOverflowException ex)
            {
                Logger.Instance.Error(ex,
                    "There was a problem reporting the MELRETRO version from {0}: {1}", clientID, ex);

                throw WebServiceHelper.RaiseException("ReportMELRETROVersion", "Date value is invalid.", ex.Source,
                    WebServiceHelper.FaultCode.ServerFault);
            }
            catch (Exception ex)
            {
                Logger.Instance.Error(ex,
                    "There was a problem reporting the MELRETRO version from {0}: {1}", clientID, ex);

                throw WebServiceHelper.RaiseException("ReportMELRETROVersion", ex.Message, ex.Source,
                    WebServiceHelper.FaultCode.ServerFault);
            }
        }
    }
}
