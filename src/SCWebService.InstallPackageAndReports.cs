/*
 * Builds client installation packages from template files and serves the signature-configuration
 * and dashboard report web methods of the SOAP service. CreateClientInstallPackage writes
 * per-package settings into a temporary folder. It then returns a loose file list, embeds every
 * file as a resource in a setup executable, or unpacks, patches and repacks an MSI with the
 * msi2xml tools. The signature-config methods share AppHelper.SignatureConfigInfoCached: the
 * static GetSignatureConfigInfo fills it on first use, the web method refreshes version fields on
 * that same object, and ModifySignatureConfigInfo replaces it after saving. Each web method
 * validates the session, calls BusinessFacade and turns failures into SOAP faults with one
 * three-way catch.
 */
using System;
using System.Collections.Generic;
using System.Data.SqlClient;
using System.Diagnostics;
using System.Linq;
using System.Web;
using System.Web.Services;
using System.Web.Services.Protocols;
using System.Text;
using Microsoft.Web.Services3;
using System.IO;
using SC.Common;
using DALRITRO.Server.DataAccess;
using DALRITRO.Server.Business;
using DALRITRO.Server.Model;
using System.Security.Principal;
using SC.Common.SCHelper;
using System.Diagnostics.CodeAnalysis;
using DALRITRO.Server.WindowsService.Properties;
using System.Net.NetworkInformation;
using System.Text.RegularExpressions;

namespace DALRITRO.Server.WindowsService
{
    public partial class SCWebService : WebService
    {
        /// <summary>
        /// create client install packages of File (not automatically deploy it)
        /// </summary>
        /// <param name="isSingleExeFile">Is the install file a single exe file</param>
        /// <param name="isSingleMsiFile">Is the install file a single msi file</param>
        /// <param name="policy">the policy info need to deploy with client install package, if this parameter value is null, mean don't need to deploy policy</param>
        /// <param name="groupID">the group id of client that the client package need deploy</param>
        /// <param name="isNoStartMenuIcon">whether create the start menu icon for client</param>
        /// /// <param name="enableSOLSALIX">whether install Malware Removal component for client</param>
        /// /// <param name="enableMBAE">whether install Exploit Defense component for client</param>
        /// /// <param name="enableMELRETRO">whether install Supplementary Engine component for client</param>
        /// <returns>the temporary files for client package</returns>
        public string[] CreateClientInstallPackage(bool isSingleExeFile, bool isSingleMsiFile, PolicyInfo policy, Guid? groupID, bool isNoStartMenuIcon, bool enableSOLSALIX, bool enableMBAE, bool enableMELRETRO)
        {
            // Policy validation runs before the temporary folder is created, so if
            // ValidatePolicyDeployment throws, this method has written nothing to disk.
            if (policy != null)
            {
                ValidatePolicyDeployment(policy.PolicyContent.x_ID);
            }
            // All generated files land in this one folder. The exe and msi branches also copy the
            // template install files into it, because they read or patch them there, while the
            // loose-file branch points at the templates directly.
            var tempFolderPath = GetTempDirectoryName();
            // Directory.CreateDirectory does nothing when the folder already exists, so this call
            // does not fail on an existing path.
            Directory.CreateDirectory(tempFolderPath);

            // create Coreinst.xml
            var coreInstFilePath = Path.Combine(tempFolderPath, "coreinst.xml");
            // The template is copied with overwrite allowed and then edited through
            // ConfigFileHelper, so the edits go to the copy and not to the template under
            // PackageTemplatePath.
            File.Copy(Path.Combine(AppHelper.PackageTemplatePath, "coreinst.xml"), coreInstFilePath, true);
            var coreInstFile = new ConfigFileHelper(coreInstFilePath, true);
            // Each switch is stored as the string "1" or "0"; for example isNoStartMenuIcon = true
            // writes NoStartMenuIcon = "1".
            coreInstFile.SetAppSetting("NoStartMenuIcon", isNoStartMenuIcon ? "1" : "0");
            coreInstFile.SetAppSetting("EnableSOLSALIX", enableSOLSALIX ? "1" : "0");
            coreInstFile.SetAppSetting("EnableMBAE", enableMBAE ? "1" : "0");
            coreInstFile.SetAppSetting("EnableMELRETRO", enableMELRETRO ? "1" : "0");

            // Stays null when no policy is passed; the loose-file branch reads it only inside the
            // same policy check.
            string policyFilePath = null;
            if (policy != null)
            {
                // create Policy.xml
                policyFilePath = Path.Combine(tempFolderPath, "policy.xml");
                // Serializes just PolicyContent, the same object whose x_ID was validated above
                // and is written into SCComm.xml below.
                ParseObjectHelper.XMLSerializeObjectToFile(policy.PolicyContent, policyFilePath);
            }

            // create SCComm.xml
            var scCommFilePath = Path.Combine(tempFolderPath, "SCComm.xml");
            File.Copy(Path.Combine(AppHelper.PackageTemplatePath, "SCComm.xml"), scCommFilePath, true);
            var scCommFile = new ConfigFileHelper(scCommFilePath, true);
            // A missing group ID falls back to a fixed hard-coded group ID, so the Group setting
            // is written in every case.
            scCommFile.SetAppSetting("Group", groupID.HasValue ? groupID.ToString() : "484C2AD5-9588-44E8-9739-5EF5A515F95F");
            if (policy != null)
            {
                // Without a policy the Policy setting keeps whatever value the SCComm.xml template
                // already holds.
                scCommFile.SetAppSetting("Policy", policy.PolicyContent.x_ID.ToString());
            }

            // create database version info file
            var versionInfoPath = Path.Combine(tempFolderPath, "solsalix.check.database");
            // Stores the display form of the current signature database version as plain text, so
            // the package carries the version it was built against.
            File.WriteAllText(versionInfoPath, SCHelper.GetSignatureDisplayVersion(AppHelper.DatabaseVersion));

            // The twelve template files shared by all three package forms. ClientSetup.msi and
            // setup.exe are in this list, so the exe form embeds them as resources and the msi
            // form copies the MSI template into the temp folder before patching it.
            var allInstallFiles = new string[] { "Coreinst.exe", "Microsoft.Web.Services3.dll", "SC.Common.dll", "SC.WseBase.dll", "ClientVersion.txt", "rules.ref", "rules.ref.yaml", "setup.exe", "ClientSetup.msi", "SOLSALIXHelper.exe", "mbae-setup.exe", "melretro-setup.exe" };
            var allInstallFilesLength = allInstallFiles.Length;
            string[] packageFiles;
            // Branch choice: neither flag gives loose files, isSingleExeFile wins whenever it is
            // set (even when isSingleMsiFile is also true), and only isSingleMsiFile alone reaches
            // the MSI branch.
            if (!isSingleExeFile && !isSingleMsiFile)
            {
                // Generated files come first, then the template files: 16 paths with a policy and
                // 15 without.
                var packageFilesList = new List<string>();
                if (policy != null)
                {
                    packageFilesList.Add(policyFilePath);
                }
                packageFilesList.Add(scCommFilePath);
                packageFilesList.Add(coreInstFilePath);
                packageFilesList.Add(versionInfoPath);
                for (var i = 0; i < allInstallFilesLength; i++)
                {
                    // These are paths inside PackageTemplatePath itself, not copies, so the
                    // returned array mixes temporary files with template files.
                    packageFilesList.Add(Path.Combine(AppHelper.PackageTemplatePath, allInstallFiles[i]));
                }
                packageFiles = packageFilesList.ToArray();
            }
            else if (isSingleExeFile)
            {
                for (var i = 0; i < allInstallFilesLength; i++)
                {
                    // Copies every template file next to the generated settings files, because the
                    // resource loop below reads all its inputs from tempFolderPath.
                    File.Copy(Path.Combine(AppHelper.PackageTemplatePath, allInstallFiles[i]), Path.Combine(tempFolderPath, allInstallFiles[i]), true);
                }

                // create ClientSetup.exe
                var setupFilePath = Path.Combine(tempFolderPath, "ClientSetup.exe");
                // Unlike the other copies this one has no overwrite flag, so File.Copy throws if
                // ClientSetup.exe already exists in the temp folder.
                File.Copy(Path.Combine(AppHelper.PackageTemplatePath, "ClientSetup.exe"), setupFilePath);
                // Opens the copied executable for resource editing; false keeps the resources
                // already in the template instead of clearing them.
                var handler = BeginUpdateResource(setupFilePath, false);
                // Every file goes under this one custom resource type and is told apart only by
                // its resource name.
                var resourceType = new StringBuilder("CUSTOM");
                var newInstallFiles = allInstallFiles.ToList();
                if (policy != null)
                {
                    // Named as the files written above (file names are case-sensitive here); the
                    // resource names are upper-cased below either way.
                    newInstallFiles.Add("policy.xml");
                }
                // The generated files are appended after the twelve templates, giving 15 resources
                // without a policy and 16 with one.
                newInstallFiles.Add("SCComm.xml");
                newInstallFiles.Add("coreinst.xml");
                newInstallFiles.Add("solsalix.check.database");
                // The length variable is reused for the longer list; the loop below must use this
                // count and not the twelve of allInstallFiles.
                allInstallFilesLength = newInstallFiles.Count;
                for (var i = 0; i < allInstallFilesLength; i++)
                {
                    // The resource name is the upper-cased file name: "Coreinst.exe" becomes
                    // "COREINST.EXE" and "coreinst.xml" becomes "COREINST.XML", so the two still
                    // differ by extension.
                    var installFileName = new StringBuilder(newInstallFiles[i].ToUpper());
                    // Each file is read from tempFolderPath, so every copied and generated file
                    // must be there before this loop; a missing one throws before
                    // EndUpdateResource is reached.
                    var installFile = File.ReadAllBytes(Path.Combine(tempFolderPath, newInstallFiles[i]));
                    // Language ID 1033 is US English; the whole file content is passed as one
                    // resource blob together with its exact byte length.
                    UpdateResource(handler, resourceType, installFileName, 1033, installFile, installFile.Length);
                }

                // false commits all queued resource updates to ClientSetup.exe; only after this
                // call does the file hold the embedded package.
                EndUpdateResource(handler, false);
                // The exe form returns only the setup file; the copied and generated files stay in
                // the temp folder.
                packageFiles = new string[] { setupFilePath };
            }
            else
            {
                // Same copy as the exe branch; it also places ClientSetup.msi in the temp folder,
                // which is the file msi2xml unpacks below.
                for (var i = 0; i < allInstallFilesLength; i++)
                {
                    File.Copy(Path.Combine(AppHelper.PackageTemplatePath, allInstallFiles[i]), Path.Combine(tempFolderPath, allInstallFiles[i]), true);
                }

                // Maps the file keys used inside the unpacked MSI to the local files that replace
                // them. SOLSALIXHelper.exe, setup.exe and ClientSetup.msi have no entry, so this
                // branch does not replace those three.
                var MSIName = new Dictionary<string, string>
                {
                    { "_02433F6DC9A64CA6AA5581CB4C1C2C85", "SC.Common.dll" },
                    { "_07CF854145054B9AABD75FD996AAD3BA", "ClientVersion.txt" },
                    { "_08B99BA9480A4CF690952C763D9DF999", "SC.WseBase.dll" },
                    { "_117A5B7926404FF68C74FC7F7DF83738", "Coreinst.exe" },
                    { "_11DAC77EE17A40B5AA70B2C7E9257A2C", "rules.ref.yaml" },
                    { "_8E735250C5EB498196FF19529F7BF3F2", "solsalix.check.database" },
                    { "_99C2DF7C9EE6404A8B3806D4F3774DBF", "rules.ref" },
                    { "_AC60DE5211F24CDCBF74827E68EB4672", "policy.xml" },
                    { "_D3FC1778667340D8BE3DE31EE267767B", "SCComm.xml" },
                    { "_D411FF0A709F461290385753D190187C", "Microsoft.Web.Services3.dll" },
                    { "_DD152D40409E4F99B820C50FB39945D9", "coreinst.xml" },
                    { "_A31CF0BC023A4B1C88ADE6D1BF278744", "mbae-setup.exe" },
                    { "_EF88B27A7823451BA0EB88A0EF1B4C95", "melretro-setup.exe" }
                };

                // create ClientSetup.msi
                var packageFile = Path.Combine(tempFolderPath, "ClientSetup.msi");

                // The tool runs through a one-line batch file in the temp folder; both paths are
                // wrapped in quotes so folders containing spaces stay single arguments.
                var batchFilePath = Path.Combine(tempFolderPath, "msi2xml.bat");
                var batchFileContent = string.Format("\"{0}\" -c ClientInstallFiles \"{1}\"", Path.Combine(AppHelper.Path, @"Tools\msi2xml\msi2xml.exe"), packageFile);
                // Encoding.Default is the system ANSI code page, the encoding cmd uses when it
                // reads a batch file.
                File.WriteAllText(batchFilePath, batchFileContent, Encoding.Default);
                // Runs with tempFolderPath as the working directory, so the relative
                // ClientInstallFiles folder and ClientSetup.xml are expected there; the exit code
                // is only logged and the method continues either way.
                var processExitCode = SC.Common.Utility.ExecuteProgramWithExitCode(batchFilePath, null, tempFolderPath);
                Logger.Instance.Info(string.Format("msi2xml exit code: {0}", processExitCode));

                // Replace with the actual files
                foreach (var item in MSIName)
                {
                    // The source is the local file of that name: a template copy, or one of the
                    // settings files written earlier.
                    var source = Path.Combine(tempFolderPath, item.Value);
                    // The target is the file the unpacked MSI stores under its key inside
                    // ClientInstallFiles.
                    var target = Path.Combine(tempFolderPath, "ClientInstallFiles\\" + item.Key);
                    // Both files must exist: a missing source (policy.xml when no policy was
                    // given) or a key the MSI did not unpack is skipped instead of failing.
                    if (File.Exists(source) && File.Exists(target))
                    {
                        // For example the coreinst.xml built above overwrites the extracted file
                        // under its mapped key, so the rebuilt MSI carries this package's
                        // settings.
                        File.Copy(source, target, true);
                    }
                }

                var batchFilePath2 = Path.Combine(tempFolderPath, "xml2msi.bat");
                // Rebuilds from ClientSetup.xml, the description msi2xml left in the temp folder.
                // The returned path is the same ClientSetup.msi that was unpacked, so the result
                // depends on the rebuild writing back to that file.
                var batchFileContent2 = string.Format("\"{0}\" -m \"{1}\"", Path.Combine(AppHelper.Path, @"Tools\msi2xml\xml2msi.exe"), Path.Combine(tempFolderPath, "ClientSetup.xml"));
                File.WriteAllText(batchFilePath2, batchFileContent2, Encoding.Default);
                // As with msi2xml, the exit code is only logged and the returned path is the same
                // whatever it is.
                var processExitCode2 = SC.Common.Utility.ExecuteProgramWithExitCode(batchFilePath2, null, tempFolderPath);
                Logger.Instance.Info(string.Format("xml2msi exit code: {0}", processExitCode2));

                packageFiles = new string[] { packageFile };
            }

            // Each branch assigns packageFiles once. The temporary folder is not removed here, so
            // the caller owns its cleanup.
            return packageFiles;
        }

        #region Report
        /// <summary>
        /// get signature config information
        /// </summary>
        /// <param name="sessionID">session id</param>
        /// <returns>the SignatureConfigInfo object, contains the informations of signature config</returns>
        [WebMethod]
        public SignatureConfigInfo GetSignatureConfigInfo(string sessionID)
        {
            try
            {
                // The session check throws MyException inside the try, so an expired session
                // reaches the client as a fault carrying SessionIDExpired.
                if (!DALRITRO.Server.WindowsService.Session.Current.ValidateSession(sessionID))
                {
                    throw new MyException(GlobalStrings.SessionTimeout_Message, (int)ServerErrorCodes.SessionIDExpired);
                }

                // This is the cached instance itself, so the fields set below change the shared
                // cache. The next call then sees matching versions and skips this block.
                var result = GetSignatureConfigInfo();
                // Refreshes only when a database version is known and differs from the cached one;
                // otherwise the cached Version, LastUpdateTime and Timestamp are returned
                // unchanged.
                if (AppHelper.DatabaseVersion != null && result.Version != AppHelper.DatabaseVersion)
                {
                    result.Version = AppHelper.DatabaseVersion;
                    // The metadata file's write time is the fallback timestamp when no usable date
                    // line is found.
                    result.LastUpdateTime = new FileInfo(AppHelper.MetaFile).LastWriteTime;
                    var lines = File.ReadAllLines(AppHelper.MetaFile);
                    var length = lines.Length;
                    var lastUpdateTime = result.LastUpdateTime;
                    for (var i = 0; i < length; i++)
                    {
                        var line = lines[i].Trim();
                        // The prefix match ignores case, so "Date:" and "DATE:" both count;
                        // because the line was trimmed first, leading spaces do not block the
                        // match.
                        if (line.StartsWith("date:", StringComparison.InvariantCultureIgnoreCase))
                        {
                            // Only the prefix is removed; the rest of the line is parsed with the
                            // current culture's date formats.
                            line = line.Substring("date:".Length);
                            // Only the first "date:" line is used. If it does not parse, the file
                            // time stays.
                            if (!DateTime.TryParse(line, out lastUpdateTime))
                            {
                                // TryParse sets its out value to DateTime.MinValue on failure, so
                                // the file time has to be restored explicitly.
                                lastUpdateTime = result.LastUpdateTime;
                            }
                            // Stops at the first date line whether or not it parsed.
                            break;
                        }
                    }
                    // Timestamp is stored in ticks (100-nanosecond units). LastUpdateTime keeps
                    // the file time even when a date line was parsed, so the two can differ.
                    result.Timestamp = lastUpdateTime.Ticks;
                }

                return result;
            }
            catch (MyException e)
            {
                Logger.Instance.Error(e, "Error getting signature config info: {0}", e);
                // MyException keeps its own error number in the fault. C# requires this clause and
                // the SqlException clause before the general Exception clause.
                throw WebServiceHelper.RaiseException("GetSignatureConfigInfo", e.Message, e.Number, e.Source, WebServiceHelper.FaultCode.ServerFault);
            }
            catch (SqlException ex)
            {
                Logger.Instance.Error(ex, "Error getting signature config info: {0}", ex);
                // Five SQL error numbers that mean the database cannot be reached all become
                // SQLServerConnectionFailed, so the client sees one connection-failure code for
                // any of them.
                if (ex.Number == (int)ServerErrorCodes.CanntConnetToDB || ex.Number == (int)DBErrorCodes.SQLServer_ServerNotExist || ex.Number == (int)DBErrorCodes.SQLServer_AccessDenied || ex.Number == (int)DBErrorCodes.SQLServer_NetworkNotAccessible || ex.Number == (int)DBErrorCodes.SQLServer_NetworkPathNotFound)
                {
                    throw WebServiceHelper.RaiseException("GetSignatureConfigInfo", ex.Message, (int)DBErrorCodes.SQLServerConnectionFailed, ex.Source, WebServiceHelper.FaultCode.ServerFault);
                }
                else
                {
                    // Other SQL errors produce a fault without an error number.
                    throw WebServiceHelper.RaiseException("GetSignatureConfigInfo", ex.Message, ex.Source, WebServiceHelper.FaultCode.ServerFault);
                }
            }
            catch (Exception e)
            {
                Logger.Instance.Error(e, "Error getting signature config info: {0}", e);
                // Everything else, including ArgumentNullException and the plain Exception thrown
                // for validation, becomes a fault without an error number.
                throw WebServiceHelper.RaiseException("GetSignatureConfigInfo", e.Message, e.Source, WebServiceHelper.FaultCode.ServerFault);
            }
        }

        /// <summary>
        /// Get the signature config info
        /// </summary>
        /// <returns>the SignatureConfigInfo object, contains the informations of signature config</returns>
        public static SignatureConfigInfo GetSignatureConfigInfo()
        {
            // Returns the shared cached object when present; the database is read only when the
            // cache is empty.
            var signatureConfigInfo = AppHelper.SignatureConfigInfoCached;
            if (signatureConfigInfo == null)
            {
                // The facade gets the user name from WebServiceHelper, since this static method
                // takes no session.
                signatureConfigInfo = new BusinessFacade(WebServiceHelper.GetUserName()).GetSignatureConfigInfo();
                // Marks the time as neither local nor UTC, so the XML serializer writes it without
                // a time-zone offset and clients read the same wall-clock value.
                signatureConfigInfo.LastUpdateTime = DateTime.SpecifyKind(signatureConfigInfo.LastUpdateTime, DateTimeKind.Unspecified);
                // Cached before returning, so callers receive the same reference that later calls
                // read and that the web method refreshes in place.
                AppHelper.SignatureConfigInfoCached = signatureConfigInfo;
            }

            return signatureConfigInfo;
        }

        /// <summary>
        /// Modify signature config information
        /// </summary>
        /// <param name="sessionID">session id</param>
        /// <param name="signatureConfigInfo">the SignatureConfigInfo object contains the information of signature config after modify</param>
        [WebMethod]
        public void ModifySignatureConfigInfo(string sessionID, SignatureConfigInfo signatureConfigInfo)
        {
            var containsProxyConfig = false;
            // Checked before the try, so a null argument throws ArgumentNullException directly
            // instead of going through the fault conversion below.
            if (signatureConfigInfo == null)
            {
                throw new ArgumentNullException("signatureConfigInfo");
            }
            else
            {
                containsProxyConfig = signatureConfigInfo.ProxyServer != null;
            }

            // Logs only whether proxy settings are present, not their values.
            Logger.Instance.Debug("Entering ModifySignatureConfigInfo, proxy settings are set: {0}",
                containsProxyConfig.ToString());

            try
            {
                // validate session
                string clientIP, userName;
                AdminPermission permission;
                // This overload also returns the caller's IP, user name and permission set; they
                // drive the authorization check and the facade calls below.
                if (!DALRITRO.Server.WindowsService.Session.Current.ValidateSession(sessionID, out clientIP, out userName, out permission))
                {
                    throw new MyException(GlobalStrings.SessionTimeout_Message, (int)ServerErrorCodes.SessionIDExpired);
                }

                // A user named Admin (compared without case) passes regardless of permissions;
                // anyone else needs the PageConfigCustomFeature_FlowMonitor_Threats permission.
                if (string.Compare(userName, "Admin", true) != 0 && !permission.HasPermission(FunctionEnum.PageConfigCustomFeature_FlowMonitor_Threats))
                {
                    // A plain Exception carries no error number, so the client receives this
                    // refusal as a fault without a code.
                    throw new Exception(GlobalStrings.UnauthorizedAccess_Message);
                }

                // The port is checked only when a proxy is in use and a port was given; an empty
                // port, or any port while the proxy is off, passes through.
                if (containsProxyConfig && signatureConfigInfo.ProxyServer.IsUseProxyServer && !string.IsNullOrEmpty(signatureConfigInfo.ProxyServer.Port) && !SC.Common.Utility.IsInteger(signatureConfigInfo.ProxyServer.Port))
                {
                    throw new Exception(GlobalStrings.ServerPortInvalid_Message);
                }

                // Saves first; the admin event, cache update and service restart below run only
                // after this call returns without error.
                new BusinessFacade(userName, clientIP).ModifySignatureConfigInfo(signatureConfigInfo);
                if (containsProxyConfig && signatureConfigInfo.ProxyServer.IsUseProxyServer)
                {
                    // The admin event is written only when the proxy is enabled; saving with the
                    // proxy off leaves no such entry.
                    new BusinessFacade(userName, clientIP).LogAdminEvent(AdminEventCategoryEnum.AdminActiveMonitor, AdminEventEnum.WebProxySetting, string.Format("Changed proxy settings for server address : {0}", signatureConfigInfo.ProxyServer.Address));
                }

                // Replaces the cache with the caller's object, so later GetSignatureConfigInfo
                // calls return these values without reading the database.
                AppHelper.SignatureConfigInfoCached = signatureConfigInfo;

                // Starts IPManagement.exe with -restartservice in a hidden window and does not
                // wait for it. Dispose releases only this handle, and the started process keeps
                // running.
                var psi = new ProcessStartInfo();
                psi.FileName = Path.Combine(AppHelper.Path, "IPManagement.exe");
                psi.Arguments = "-restartservice";
                psi.WindowStyle = ProcessWindowStyle.Hidden;
                var process = new Process();
                process.StartInfo = psi;
                process.Start();
                process.Dispose();
            }
            catch (MyException e)
            {
                Logger.Instance.Error(e, "Error modifying signature config info: {0}", e);
                throw WebServiceHelper.RaiseException("ModifySignatureConfigInfo", e.Message, e.Number, e.Source, WebServiceHelper.FaultCode.ServerFault);
            }
            catch (SqlException ex)
            {
                Logger.Instance.Error(ex, "Error modifying signature config info: {0}", ex);
                if (ex.Number == (int)ServerErrorCodes.CanntConnetToDB || ex.Number == (int)DBErrorCodes.SQLServer_ServerNotExist || ex.Number == (int)DBErrorCodes.SQLServer_AccessDenied || ex.Number == (int)DBErrorCodes.SQLServer_NetworkNotAccessible || ex.Number == (int)DBErrorCodes.SQLServer_NetworkPathNotFound)
                {
                    throw WebServiceHelper.RaiseException("ModifySignatureConfigInfo", ex.Message, (int)DBErrorCodes.SQLServerConnectionFailed, ex.Source, WebServiceHelper.FaultCode.ServerFault);
                }
                else
                {
                    throw WebServiceHelper.RaiseException("ModifySignatureConfigInfo", ex.Message, ex.Source, WebServiceHelper.FaultCode.ServerFault);
                }
            }
            catch (Exception e)
            {
                Logger.Instance.Error(e, "Error modifying signature config info: {0}", e);
                throw WebServiceHelper.RaiseException("ModifySignatureConfigInfo", e.Message, e.Source, WebServiceHelper.FaultCode.ServerFault);
            }
        }

        /// <summary>
        /// get system health status of given day
        /// </summary>
        /// <param name="sessionID">session id</param>
        /// <param name="queryDate">the time of system health status</param>
        /// <param name="group">the group need to query</param>
        /// <param name="isContainsChild">if include the child for given group</param>
        /// <returns>the OverallSystemInfo object, contains the health status</returns>
        [WebMethod]
        public OverallSystemInfo GetOverallSystemStatus(string sessionID, DateTime queryDate, ClientGroupInfo group, bool isContainsChild, bool isManualAccess)
        {
            try
            {
                // Inside the try, so a null group becomes a fault through the general Exception
                // clause.
                if (group == null)
                {
                    throw new ArgumentNullException("group");
                }

                string clientIP, userName;
                // isManualAccess is passed to session validation unchanged; nothing else in this
                // method reads it.
                if (!DALRITRO.Server.WindowsService.Session.Current.ValidateSession(sessionID, isManualAccess, out clientIP, out userName))
                {
                    throw new MyException(GlobalStrings.SessionTimeout_Message, (int)ServerErrorCodes.SessionIDExpired);
                }

                // validate group
                var bo = new BusinessFacade(WebServiceHelper.GetUserName());
                // Guid.Empty skips the existence check and goes straight to the query with the
                // empty ID.
                if (group.ID != Guid.Empty && !bo.GroupExists(group.ID))
                {
                    // The message uses the GroupName the caller sent, because the ID was not
                    // found.
                    throw new MyException(string.Format(GlobalStrings.NotExistsClientGroup_Message, group.GroupName), (int)BusinessErrorCodes.ClientGroupNotExists);
                }

                string signatureVersion;
                // A null or empty version is passed on as it is; otherwise the stored database
                // version is converted by GetSignatureRealVersion before the query.
                if (string.IsNullOrEmpty(AppHelper.DatabaseVersion))
                {
                    signatureVersion = AppHelper.DatabaseVersion;
                }
                else
                {
                    signatureVersion = SCHelper.GetSignatureRealVersion(AppHelper.DatabaseVersion);
                }

                // Drops the time of day so the query and the comparison below work on whole days;
                // for example today at 15:30 becomes today at 00:00 and matches DateTime.Today.
                queryDate = queryDate.Date;
                // The database result is the base; for any day other than today it is returned
                // unchanged.
                var result = bo.GetOverallSystemInfo(queryDate, signatureVersion, group.ID, isContainsChild);

                // read from memory for most recent data as DB data maybe has latency
                if (queryDate == DateTime.Today)
                {
                    // DateTime.Today is the server's local date, so "today" follows the server
                    // clock. The fixed root group ID selects the global online count below.
                    var isRootGroup = group.ID == new Guid("00B9C1A1-41D3-4BD9-90CF-4F06498EF0C1");
                    // For today the four client counts are replaced by live values from
                    // ClientCache, computed over the group list returned here; every other field
                    // keeps its database value.
                    var groups = bo.GetChildGroupByGroupID(group.ID, isContainsChild);
                    result.TotalClient = ClientCache.Current.GetTotalClientCountByGroup(groups);
                    result.SOLSALIXClient = ClientCache.Current.GetSOLSALIXClientCountByGroup(groups);
                    result.MBAEClient = ClientCache.Current.GetMBAEClientCountByGroup(groups);
                    if (isRootGroup)
                    {
                        // For the root group the online count is the cache's global count, not a
                        // count over the returned groups.
                        result.OnlineClient = ClientCache.Current.GetAllOnlineClientCount();
                    }
                    else
                    {
                        result.OnlineClient = ClientCache.Current.GetOnlineClientCountByGroup(groups);
                    }
                }

                return result;
            }
            catch (MyException e)
            {
                Logger.Instance.Error(e, "Error getting overall system status: {0}", e);
                throw WebServiceHelper.RaiseException("GetOverallSystemStatus", e.Message, e.Number, e.Source, WebServiceHelper.FaultCode.ServerFault);
            }
            catch (SqlException ex)
            {
                Logger.Instance.Error(ex, "Error getting overall system status: {0}", ex);
                if (ex.Number == (int)ServerErrorCodes.CanntConnetToDB || ex.Number == (int)DBErrorCodes.SQLServer_ServerNotExist || ex.Number == (int)DBErrorCodes.SQLServer_AccessDenied || ex.Number == (int)DBErrorCodes.SQLServer_NetworkNotAccessible || ex.Number == (int)DBErrorCodes.SQLServer_NetworkPathNotFound)
                {
                    throw WebServiceHelper.RaiseException("GetOverallSystemStatus", ex.Message, (int)DBErrorCodes.SQLServerConnectionFailed, ex.Source, WebServiceHelper.FaultCode.ServerFault);
                }
                else
                {
                    throw WebServiceHelper.RaiseException("GetOverallSystemStatus", ex.Message, ex.Source, WebServiceHelper.FaultCode.ServerFault);
                }
            }
            catch (Exception e)
            {
                Logger.Instance.Error(e, "Error getting overall system status: {0}", e);
                throw WebServiceHelper.RaiseException("GetOverallSystemStatus", e.Message, e.Source, WebServiceHelper.FaultCode.ServerFault);
            }
        }

        /// <summary>
        /// get online client number for every time interval during last 24 hours
        /// </summary>
        /// <param name="sessionID">session id</param>
        /// <param name="Otime">end time</param>
        /// <param name="timeInterval">time interval, unit of minute</param>
        /// <param name="group">the group need to query</param>
        /// <param name="isContainsChild">if include the child for given group</param>
        /// <returns>the OnlineClientStatisticInfo object list, contains the online client number for every time interval during oTime-24</returns>
        [WebMethod]
        public List<OnlineClientStatisticInfo> GetOnlineClientNumberIn24Hours(string sessionID, DateTime Otime, int timeInterval, ClientGroupInfo group, bool isContainsChild, bool isManualAccess)
        {
            try
            {
                string clientIP, userName;
                // Same session validation as GetOverallSystemStatus, including the isManualAccess
                // flag.
                if (!DALRITRO.Server.WindowsService.Session.Current.ValidateSession(sessionID, isManualAccess, out clientIP, out userName))
                {
                    throw new MyException(GlobalStrings.SessionTimeout_Message, (int)ServerErrorCodes.SessionIDExpired);
                }

                // Unlike GetOverallSystemStatus there is no Guid.Empty exemption here; every group
                // ID goes through GroupExists.
                var validate = new BusinessFacade(WebServiceHelper.GetUserName());

                // validata group 
                if (!validate.GroupExists(group.ID))
                {
                    throw new MyException(string.Format(GlobalStrings.NotExistsClientGroup_Message, group.GroupName), (int)BusinessErrorCodes.ClientGroupNotExists);
                }

                // Otime, timeInterval and isContainsChild reach the facade unchanged; a second
                // facade is created for the query instead of reusing the validating one.
                return new BusinessFacade(WebServiceHelper.GetUserName()).GetOnlineClientNumberIn24Hours(Otime, timeInterval, group.ID, isContainsChild);
            }
            catch (MyException e)
            {
                Logger.Instance.Error(e, "Error getting the number of online clients in the past 24 hours: {0}", e);
                // Same three-way fault mapping as GetSignatureConfigInfo, reported under this
                // method's name.
                throw WebServiceHelper.RaiseException("GetOnlineClientNumberIn24Hours", e.Message, e.Number, e.Source, WebServiceHelper.FaultCode.ServerFault);
            }
            catch (SqlException ex)
            {
                Logger.Instance.Error(ex, "Error getting the number of online clients in the past 24 hours: {0}", ex);
                if (ex.Number == (int)ServerErrorCodes.CanntConnetToDB || ex.Number == (int)DBErrorCodes.SQLServer_ServerNotExist || ex.Number == (int)DBErrorCodes.SQLServer_AccessDenied || ex.Number == (int)DBErrorCodes.SQLServer_NetworkNotAccessible || ex.Number == (int)DBErrorCodes.SQLServer_NetworkPathNotFound)
                {
                    throw WebServiceHelper.RaiseException("GetOnlineClientNumberIn24Hours", ex.Message, (int)DBErrorCodes.SQLServerConnectionFailed, ex.Source, WebServiceHelper.FaultCode.ServerFault);
                }
                else
                {
                    throw WebServiceHelper.RaiseException("GetOnlineClientNumberIn24Hours", ex.Message, ex.Source, WebServiceHelper.FaultCode.ServerFault);
                }
            }
            catch (Exception e)
            {
                Logger.Instance.Error(e, "Error getting the number of online clients in the past 24 hours: {0}", e);
                throw WebServiceHelper.RaiseException("GetOnlineClientNumberIn24Hours", e.Message, e.Source, WebServiceHelper.FaultCode.ServerFault);
            }
        }

        /// <summary>
        /// get number of threats detected during last 24 hours
        /// </summary>
        /// <param name="sessionID">session id</param>
        /// <returns>the SimpleThreatStatisticInfo object, contains the threats number</returns>
        [WebMethod]
        public SimpleThreatStatisticInfo GetThreatDetectedIn24Hours(string sessionID)
        {
            try
            {
                string clientIP, userName;
                // Uses the overload without isManualAccess, and the method takes no group, so no
                // group check is made before the query.
                if (!DALRITRO.Server.WindowsService.Session.Current.ValidateSession(sessionID, out clientIP, out userName))
                {
                    throw new MyException(GlobalStrings.SessionTimeout_Message, (int)ServerErrorCodes.SessionIDExpired);
                }

                return new BusinessFacade(WebServiceHelper.GetUserName()).GetThreatDetectedIn24Hours();
            }
            catch (MyException e)
            {
                Logger.Instance.Error(e, "Error getting the number of threats detected in the past 24 hours: {0}", e);
                throw WebServiceHelper.RaiseException("GetThreatDetectedIn24Hours", e.Message, e.Number, e.Source, WebServiceHelper.FaultCode.ServerFault);
            }
            catch (SqlException ex)
            {
                Logger.Instance.Error(ex, "Error getting the number of threats detected in the past 24 hours: {0}", ex);
                if (ex.Number == (int)ServerErrorCodes.CanntConnetToDB || ex.Number == (int)DBErrorCodes.SQLServer_ServerNotExist || ex.Number == (int)DBErrorCodes.SQLServer_AccessDenied || ex.Number == (int)DBErrorCodes.SQLServer_NetworkNotAccessible || ex.Number == (int)DBErrorCodes.SQLServer_NetworkPathNotFound)
                {
                    throw WebServiceHelper.RaiseException("GetThreatDetectedIn24Hours", ex.Message, (int)DBErrorCodes.SQLServerConnectionFailed, ex.Source, WebServiceHelper.FaultCode.ServerFault);
                }
                else
                {
                    throw WebServiceHelper.RaiseException("GetThreatDetectedIn24Hours", ex.Message, ex.Source, WebServiceHelper.FaultCode.ServerFault);
                }
            }
            catch (Exception e)
            {
                Logger.Instance.Error(e, "Error getting the number of threats detected in the past 24 hours: {0}", e);
                throw WebServiceHelper.RaiseException("GetThreatDetectedIn24Hours", e.Message, e.Source, WebServiceHelper.FaultCode.ServerFault);
            }
        }

        /// <summary>
        /// get the top N Threats
        /// </summary>
        /// <param name="sessionID">session id</param>
        /// <param name="startTime">the start time for query</param>
        /// <param name="endTime">the end time for query</param>
        /// <param name="topNumber">the number need to query</param>
        /// <param name="group">the group need to query</param>
        /// <param name="isContainsChild">if include the child for given group</param>
        /// <returns>the ThreatStatisticInfo object list contains the top threats information</returns>
        [WebMethod]
        public List<ThreatStatisticInfo> GetTop10Threat(string sessionID, DateTime startTime, DateTime endTime, int topNumber, ClientGroupInfo group, bool isContainsChild, bool isManualAccess)
        {
            try
            {
                string clientIP, userName;
                if (!DALRITRO.Server.WindowsService.Session.Current.ValidateSession(sessionID, isManualAccess, out clientIP, out userName))
                {
                    throw new MyException(GlobalStrings.SessionTimeout_Message, (int)ServerErrorCodes.SessionIDExpired);
                }

                // The group is checked through GroupExists with no Guid.Empty exemption, as in
                // GetOnlineClientNumberIn24Hours.
                var validate = new BusinessFacade(WebServiceHelper.GetUserName());

                // validata group 
                if (!validate.GroupExists(group.ID))
                {
                    throw new MyException(string.Format(GlobalStrings.NotExistsClientGroup_Message, group.GroupName), (int)BusinessErrorCodes.ClientGroupNotExists);
                }

                // topNumber is passed unchanged; despite the method name nothing here limits the
                // result to ten.
                return new BusinessFacade(WebServiceHelper.GetUserName()).GetTop10Threat(startTime, endTime, topNumber, group.ID, isContainsChild);
            }
            catch (MyException e)
            {
                Logger.Instance.Error(e, "Error getting the top 10 threats: {0}", e);
                throw WebServiceHelper.RaiseException("GetTop10Threat", e.Message, e.Number, e.Source, WebServiceHelper.FaultCode.ServerFault);
            }
            catch (SqlException ex)
            {
                Logger.Instance.Error(ex, "Error getting the top 10 threats: {0}", ex);
                if (ex.Number == (int)ServerErrorCodes.CanntConnetToDB || ex.Number == (int)DBErrorCodes.SQLServer_ServerNotExist || ex.Number == (int)DBErrorCodes.SQLServer_AccessDenied || ex.Number == (int)DBErrorCodes.SQLServer_NetworkNotAccessible || ex.Number == (int)DBErrorCodes.SQLServer_NetworkPathNotFound)
                {
                    throw WebServiceHelper.RaiseException("GetTop10Threat", ex.Message, (int)DBErrorCodes.SQLServerConnectionFailed, ex.Source, WebServiceHelper.FaultCode.ServerFault);
                }
                else
                {
                    throw WebServiceHelper.RaiseException("GetTop10Threat", ex.Message, ex.Source, WebServiceHelper.FaultCode.ServerFault);
                }
            }
            catch (Exception e)
            {
                Logger.Instance.Error(e, "Error getting the top 10 threats: {0}", e);
                throw WebServiceHelper.RaiseException("GetTop10Threat", e.Message, e.Source, WebServiceHelper.FaultCode.ServerFault);
            }
        }

        /// <summary>
        /// get the top N Exploits
        /// </summary>
        /// <param name="sessionID">session id</param>
        /// <param name="startTime">the start time for query</param>
        /// <param name="endTime">the end time for query</param>
        /// <param name="topNumber">the number need to query</param>
        /// <param name="group">the group need to query</param>
        /// <param name="isContainsChild">if include the child for given group</param>
        /// <returns>the ThreatStatisticInfo object list contains the top exploits information</returns>
        [WebMethod]
        public List<ThreatStatisticInfo> GetTop10Exploits(string sessionID, DateTime startTime, DateTime endTime, int topNumber, ClientGroupInfo group, bool isContainsChild, bool isManualAccess)
        {
            try
            {
                string clientIP, userName;
                if (!DALRITRO.Server.WindowsService.Session.Current.ValidateSession(sessionID, isManualAccess, out clientIP, out userName))
                {
                    throw new MyException(GlobalStrings.SessionTimeout_Message, (int)ServerErrorCodes.SessionIDExpired);
                }

                var validate = new BusinessFacade(WebServiceHelper.GetUserName());

                // validate group 
                if (!validate.GroupExists(group.ID))
                {
                    throw new MyException(string.Format(GlobalStrings.NotExistsClientGroup_Message, group.GroupName), (int)BusinessErrorCodes.ClientGroupNotExists);
                }

                // Reuses the facade that checked the group, unlike GetTop10Threat, which builds a
                // second one.
                return validate.GetTop10Exploits(startTime, endTime, topNumber, group.ID, isContainsChild);
            }
            catch (MyException e)
            {
                Logger.Instance.Error(e, "Error getting the top 10 exploits: {0}", e);
                throw WebServiceHelper.RaiseException("GetTop10Exploits", e.Message, e.Number, e.Source, WebServiceHelper.FaultCode.ServerFault);
            }
            catch (SqlException ex)
            {
                Logger.Instance.Error(ex, "Error getting the top 10 exploits: {0}", ex);
                if (ex.Number == (int)ServerErrorCodes.CanntConnetToDB || ex.Number == (int)DBErrorCodes.SQLServer_ServerNotExist || ex.Number == (int)DBErrorCodes.SQLServer_AccessDenied || ex.Number == (int)DBErrorCodes.SQLServer_NetworkNotAccessible || ex.Number == (int)DBErrorCodes.SQLServer_NetworkPathNotFound)
                {
                    throw WebServiceHelper.RaiseException("GetTop10Exploits", ex.Message, (int)DBErrorCodes.SQLServerConnectionFailed, ex.Source, WebServiceHelper.FaultCode.ServerFault);
                }
                else
                {
                    throw WebServiceHelper.RaiseException("GetTop10Exploits", ex.Message, ex.Source, WebServiceHelper.FaultCode.ServerFault);
                }
            }
            catch (Exception e)
            {
                Logger.Instance.Error(e, "Error getting the top 10 exploits: {0}", e);
                throw WebServiceHelper.RaiseException("GetTop10Exploits", e.Message, e.Source, WebServiceHelper.FaultCode.ServerFault);
            }
        }

        /// <summary>
        /// get the top N Applications
        /// </summary>
        /// <param name="sessionID">session id</param>
        /// <param name="startTime">the start time for query</param>
        /// <param name="endTime">the end time for query</param>
        /// <param name="topNumber">the number need to query</param>
        /// <param name="group">the group need to query</param>
        /// <param name="isContainsChild">if include the child for given group</param>
        /// <returns>the SimpleStatisticInfo object list contains the top applications information</returns>
        [WebMethod]
        public List<SimpleStatisticInfo> GetTop10Application(string sessionID, DateTime startTime, DateTime endTime, int topNumber, ClientGroupInfo group, bool isContainsChild, bool isManualAccess)
        {
            try
            {
                string clientIP, userName;
                if (!DALRITRO.Server.WindowsService.Session.Current.ValidateSession(sessionID, isManualAccess, out clientIP, out userName))
                {
                    throw new MyException(GlobalStrings.SessionTimeout_Message, (int)ServerErrorCodes.SessionIDExpired);
                }

                var validate = new BusinessFacade(WebServiceHelper.GetUserName());

                // validate group 
                if (!validate.GroupExists(group.ID))
                {
                    throw new MyException(string.Format(GlobalStrings.NotExistsClientGroup_Message, group.GroupName), (int)BusinessErrorCodes.ClientGroupNotExists);
                }

                // topNumber, the time range and isContainsChild are passed through unchanged; no
                // limit of ten is applied here.
                return validate.GetTop10Application(startTime, endTime, topNumber, group.ID, isContainsChild);
            }
            catch (MyException e)
            {
                Logger.Instance.Error(e, "Error getting the top 10 applications: {0}", e);
                throw WebServiceHelper.RaiseException("GetTop10Application", e.Message, e.Number, e.Source, WebServiceHelper.FaultCode.ServerFault);
            }
            catch (SqlException ex)
            {
                Logger.Instance.Error(ex, "Error getting the top 10 applications: {0}", ex);
                if (ex.Number == (int)ServerErrorCodes.CanntConnetToDB || ex.Number == (int)DBErrorCodes.SQLServer_ServerNotExist || ex.Number == (int)DBErrorCodes.SQLServer_AccessDenied || ex.Number == (int)DBErrorCodes.SQLServer_NetworkNotAccessible || ex.Number == (int)DBErrorCodes.SQLServer_NetworkPathNotFound)
                {
                    throw WebServiceHelper.RaiseException("GetTop10Application", ex.Message, (int)DBErrorCodes.SQLServerConnectionFailed, ex.Source, WebServiceHelper.FaultCode.ServerFault);
                }
                else
                {
                    throw WebServiceHelper.RaiseException("GetTop10Application", ex.Message, ex.Source, WebServiceHelper.FaultCode.ServerFault);
                }
            }
            catch (Exception e)
            {
                Logger.Instance.Error(e, "Error getting the top 10 applications: {0}", e);
                throw WebServiceHelper.RaiseException("GetTop10Application", e.Message, e.Source, WebServiceHelper.FaultCode.ServerFault);
            }
        }

        /// <summary>
        /// get the top 10 clients with most alerts
        /// </summary>
        /// <param name="sessionID">session id</param>
        /// <param name="startTime">the start time for query</param>
        /// <param name="endTime">the end time for query</param>
        /// <param name="topNumber">the number need to query</param>
        /// <param name="group">the group need to query</param>
        /// <param name="isContainsChild">if include the child for given group</param>
        /// <returns>the ThreatStatisticInfo object list contains the top 10 clients with most alert information</returns>
        [WebMethod]
        public List<ThreatStatisticInfo> GetTop10ClientWithMostAlerts(string sessionID, DateTime startTime, DateTime endTime, int topNumber, ClientGroupInfo group, bool isContainsChild, bool isManualAccess)
        {
            try
            {
                string clientIP, userName;
                if (!DALRITRO.Server.WindowsService.Session.Current.ValidateSession(sessionID, isManualAccess, out clientIP, out userName))
                {
                    throw new MyException(GlobalStrings.SessionTimeout_Message, (int)ServerErrorCodes.SessionIDExpired);
                }

                var validate = new BusinessFacade(WebServiceHelper.GetUserName());

                // validate group
                if (!validate.GroupExists(group.ID))
                {
                    throw new MyException(string.Format(GlobalStrings.NotExistsClientGroup_Message, group.GroupName), (int)BusinessErrorCodes.ClientGroupNotExists);
                }

                // Same pattern as GetTop10Exploits: the validating facade also runs the query, and
                // topNumber is not capped here.
                return validate.GetTop10ClientWithMostAlerts(startTime, endTime, topNumber, group.ID, isContainsChild);
            }
            catch (MyException e)
            {
                Logger.Instance.Error(e, "Error getting the top 10 clients with the most alerts: {0}", e);
                // Same three-way fault mapping as the other report methods, so clients can handle
                // all of them with one error-code scheme.
                throw WebServiceHelper.RaiseException("GetTop10ClientWithMostAlerts", e.Message, e.Number, e.Source, WebServiceHelper.FaultCode.ServerFault);
            }
            catch (SqlException ex)
            {
                Logger.Instance.Error(ex, "Error getting the top 10 clients with the most alerts: {0}", ex);
                if (ex.Number == (int)ServerErrorCodes.CanntConnetToDB || ex.Number == (int)DBErrorCodes.SQLServer_ServerNotExist || ex.Number == (int)DBErrorCodes.SQLServer_AccessDenied || ex.Number == (int)DBErrorCodes.SQLServer_NetworkNotAccessible || ex.Number == (int)DBErrorCodes.SQLServer_NetworkPathNotFound)
                {
                    throw WebServiceHelper.RaiseException("GetTop10ClientWithMostAlerts", ex.Message, (int)DBErrorCodes.SQLServerConnectionFailed, ex.Source, WebServiceHelper.FaultCode.ServerFault);
                }
                else
                {
                    throw WebServiceHelper.RaiseException("GetTop10ClientWithMostAlerts", ex.Message, ex.Source, WebServiceHelper.FaultCode.ServerFault);
                }
            }
            catch (Exception e)
            {
                Logger.Instance.Error(e, "Error getting the top 10 clients with the most alerts: {0}", e);
                throw WebServiceHelper.RaiseException("GetTop10ClientWithMostAlerts", e.Message, e.Source, WebServiceHelper.FaultCode.ServerFault);
            }
        }
        #endregion
    }
}
