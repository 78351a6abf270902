/*
 * Exposes SOAP web methods for refreshing the client installation package from the internet,
 * polling session notifications, reading and clearing the admin log, and starting network computer
 * scans. Most methods follow one pattern: validate the session, check the user's permission (a
 * user named Admin, in any letter case, passes every check), call into a business facade or a
 * static helper, and turn any exception into a server fault through the web service helper. The
 * package download path reads the installed version from the client version file, fetches the
 * version file online, downloads and unzips the package into a temporary folder, checks its
 * contents, and copies it over the package template. A shared downloading flag keeps the check and
 * download paths from overlapping.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.ServiceProcess;
using System.Text;
using System.Web.Services.Protocols;
using SC.Common;
using SC.Common.SCHelper;
using DALRITRO.Server.Business;
using DALRITRO.Server.Model;
using DALRITRO.Server.WindowsService.Properties;
using System.Web.Services;
using Microsoft.Web.Services3;
using DALRITRO.Server.DataAccess;

namespace DALRITRO.Server.WindowsService
{
	public partial class SCWebService : WebService
	{
		#region CheckClientPackageFromInternet

		/// <summary>
		/// Check update client package.
		/// </summary>
		/// <param name="sessionID">The session ID.</param>
		/// <returns>true: package updated; false: no package updated.</returns>
		[WebMethod]
		public bool CheckClientPackageFromInternet(String sessionID)
		{
			// Declared outside the try so the WebException handler can read the proxy settings; it
			// is still null if the failure happens before the settings are loaded.
			SignatureConfigInfo setting = null;
			try
			{
				String clientIP, userName;
				AdminPermission adminPermission;
				// Validation also returns the caller's IP, user name and permissions, which the
				// permission check below uses.
				if(!DALRITRO.Server.WindowsService.Session.Current.ValidateSession(sessionID, out clientIP, out userName, out adminPermission))
				{
					throw new MyException(GlobalStrings.SessionTimeout_Message, (int)ServerErrorCodes.SessionIDExpired);
				}

				// The comparison ignores case, so "admin" and "ADMIN" also skip the UpdateSettings
				// permission check.
				if(String.Compare(userName, "Admin", true) != 0 && !adminPermission.HasPermission(FunctionEnum.UpdateSettings))
				{
					throw new Exception(GlobalStrings.UnauthorizedAccess_Message);
				}

				// The signature settings supply the proxy configuration that the static check uses
				// for its web request.
				setting = GetSignatureConfigInfo();

				return CheckClientPackageFromInternet(setting);
			}
			catch(MyException me)
			{
				Logger.Instance.Error(me, "Error checking client package from internet: {0}", me);
				// MyException keeps its own error number in the fault, so a session timeout
				// reaches the client as SessionIDExpired.
				throw WebServiceHelper.RaiseException("CheckClientPackageFromInternet", me.Message, me.Number, me.Source, WebServiceHelper.FaultCode.ServerFault);
			}
			catch(UriFormatException ue)
			{
				Logger.Instance.Error(ue, "Error checking client package from internet: {0}", ue);
				// A malformed package URL is reported to the client as the same "unable to
				// connect" fault as a network failure.
				throw WebServiceHelper.RaiseException("CheckClientPackageFromInternet", GlobalStrings.ServerUnableConnect_Message, ue.Source, WebServiceHelper.FaultCode.ServerFault);
			}
			catch(WebException we)
			{
				var data = we.Response as HttpWebResponse;
				// An HTTP 404 for the version file means nothing is published yet, so it is logged
				// as information and reported as "no update" instead of as a connection error.
				if(data != null && data.StatusCode == HttpStatusCode.NotFound)
				{
					Logger.Instance.Info(GlobalStrings.NoUpdate_Message, "client package template");
					throw WebServiceHelper.RaiseException("CheckClientPackageFromInternet", string.Format(GlobalStrings.NoUpdate_Message, "client package template"), we.Source, WebServiceHelper.FaultCode.ServerFault);
				}

				// The proxy address goes into the log only for non-404 failures, to help diagnose
				// connection problems through a configured proxy.
				if(setting.ProxyServer != null && setting.ProxyServer.IsUseProxyServer && setting.ProxyServer.Address != null) Logger.Instance.Info("Use proxy server: {0}", setting.ProxyServer.Address);
				Logger.Instance.Error(we, "Error checking client package from internet: {0}", we);
				throw WebServiceHelper.RaiseException("CheckClientPackageFromInternet", GlobalStrings.ServerUnableConnect_Message, we.Source, WebServiceHelper.FaultCode.ServerFault);
			}
			catch(System.Data.SqlClient.SqlException se)
			{
				Logger.Instance.Error(se, "Error checking client package from internet: {0}", se);
				// These SQL error numbers all indicate that the database cannot be reached, so
				// they collapse into one SQLServerConnectionFailed code; any other SQL error keeps
				// its own message without a number.
				if(se.Number == (int)ServerErrorCodes.CanntConnetToDB || se.Number == (int)DBErrorCodes.SQLServer_ServerNotExist || se.Number == (int)DBErrorCodes.SQLServer_AccessDenied || se.Number == (int)DBErrorCodes.SQLServer_NetworkNotAccessible || se.Number == (int)DBErrorCodes.SQLServer_NetworkPathNotFound)
				{
					throw WebServiceHelper.RaiseException("CheckClientPackageFromInternet", se.Message, (int)DBErrorCodes.SQLServerConnectionFailed, se.Source, WebServiceHelper.FaultCode.ServerFault);
				}
				else
				{
					throw WebServiceHelper.RaiseException("CheckClientPackageFromInternet", se.Message, se.Source, WebServiceHelper.FaultCode.ServerFault);
				}
			}
			catch(Exception e)
			{
				Logger.Instance.Error(e, "Error checking client package from internet: {0}", e);
				throw WebServiceHelper.RaiseException("CheckClientPackageFromInternet", e.Message, e.Source, WebServiceHelper.FaultCode.ServerFault);
			}
		}

		/// <summary>
		/// Convenience overload that respects the downloading flag and discards the remote version
		/// and timestamp, returning only whether a newer version exists.
		/// </summary>
		public static bool CheckClientPackageFromInternet(SignatureConfigInfo setting)
		{
			string newVersion; DateTime lastModifiedTime;
			return CheckClientPackageFromInternet(setting, false, out newVersion, out lastModifiedTime);
		}
		/// <summary>
		/// Check update client package.
		/// </summary>
		/// <param name="setting">Signature configuration.</param>
		/// <param name="skipCheck">The check.</param>
		/// <returns>true: package updated; false: no package updated.</returns>
		public static bool CheckClientPackageFromInternet(SignatureConfigInfo setting, bool skipCheck, out string newVersion, out DateTime lastModifiedTime)
		{
			// With skipCheck false, a check made while a download is running fails at once; the
			// download path passes true because it has set the flag itself.
			if(!skipCheck && _isDownloadingClientPackage)
			{
				throw new Exception(GlobalStrings.DownloadingClient_Message);
			}

			string currentVersion = string.Empty;
			// Only the first line of the version file is read; the download path writes the
			// version on that line and the creation time on the second.
			using(var fs = new FileStream(AppHelper.ClientVersionFile, FileMode.Open, FileAccess.Read, FileShare.Read))
			{
				using(var sr = new StreamReader(fs))
				{
					currentVersion = sr.ReadLine();
				}
			}

			newVersion = string.Empty;
			// The WebClient is kept open after reading so that its ResponseHeaders still hold the
			// Last-Modified header of the version file request.
			using(var client = new WebClient())
			{
				if(setting.ProxyServer != null && setting.ProxyServer.IsUseProxyServer)
				{
					// A configured proxy is used only when the settings turn it on; otherwise an
					// empty WebProxy sends the request directly without the system default proxy.
					client.Proxy = GetProxyBySignatureConfigInfo(setting);
				}
				else
				{
					client.Proxy = new WebProxy();
				}
				// Encoding.Default is the system ANSI code page, which the client uses for string
				// operations.
				client.Encoding = Encoding.Default;
				using(Stream stream = client.OpenRead(AppHelper.InternetClientPackageCheckFileUrl))
				{
					using(var sr = new StreamReader(stream))
					{
						// Only the first line of the remote file is taken as the new version.
						newVersion = sr.ReadLine();
					}
				}
				string modifiedTimeInRFC1123 = string.Empty;
				// Servers may omit Last-Modified, so its presence is checked before reading it.
				if(client.ResponseHeaders.AllKeys.Contains("Last-Modified"))
				{
					modifiedTimeInRFC1123 = client.ResponseHeaders["Last-Modified"];
				}
				Logger.Instance.Info("Client package update time: {0}", modifiedTimeInRFC1123);
				// Without a header the current UTC time is used as the package creation time.
				if(modifiedTimeInRFC1123.Length == 0)
				{
					lastModifiedTime = DateTime.UtcNow;
				}
				else
				{
					// The text is upper-cased and any "UTC" suffix becomes "GMT", the zone token
					// RFC 1123 dates use and that the parser accepts.
					modifiedTimeInRFC1123 = modifiedTimeInRFC1123.ToUpper().Replace("UTC", "GMT");
					DateTime outTime;
					// The en-US culture is fixed so English month and day names parse whatever the
					// server's locale is.
					if(DateTime.TryParse(
						modifiedTimeInRFC1123,
						CultureInfo.GetCultureInfo("en-US"),
						DateTimeStyles.None, out outTime))
					{
						// A string with a GMT suffix parses to a local time, so converting back to
						// universal time gives the original UTC instant.
						lastModifiedTime = outTime.ToUniversalTime();
					}
					else
					{
						Logger.Instance.Error("Client package update time parse failed.");
						// A header that will not parse is logged and replaced by the current UTC
						// time, so the method never fails on a bad date.
						lastModifiedTime = DateTime.UtcNow;
					}
				}
			}
			// An empty first line in the remote file is treated as "no update available" and
			// raised as an error instead of returning false.
			if(newVersion.Length == 0)
			{
				throw new Exception(string.Format(GlobalStrings.NoUpdate_Message, "client package template"));
			}

			// Versions compare as culture-aware text, not as numbers: a remote "2.1" against a
			// local "2.0" returns true, and equal strings return false.
			return (string.Compare(newVersion, currentVersion) > 0);
		}

		#endregion CheckClientPackageFromInternet

		#region DownloadClientPackageFromInternet

		/// <summary>
		/// Download and update client package.
		/// </summary>
		/// <param name="sessionID">The session ID.</param>
		/// <returns>Client version info.</returns>
		[WebMethod]
		public ClientPackageInfo DownloadClientPackageFromInternet(String sessionID)
		{
			// Kept outside the try for the same reason as in the check method: the WebException
			// handler logs the proxy in use.
			SignatureConfigInfo setting = null;
			try
			{
				String clientIP, userName;
				AdminPermission adminPermission;
				if(!DALRITRO.Server.WindowsService.Session.Current.ValidateSession(sessionID, out clientIP, out userName, out adminPermission))
				{
					throw new MyException(GlobalStrings.SessionTimeout_Message, (int)ServerErrorCodes.SessionIDExpired);
				}

				if(String.Compare(userName, "Admin", true) != 0 && !adminPermission.HasPermission(FunctionEnum.UpdateSettings))
				{
					throw new Exception(GlobalStrings.UnauthorizedAccess_Message);
				}

				setting = GetSignatureConfigInfo();

				// The download runs before any audit entry is written, so a failed download leaves
				// no admin event.
				var info = DownloadClientPackageFromInternet(setting);

				BusinessFacade businessFacade = new BusinessFacade(userName, clientIP);
				// The admin event records the caller's user name and IP as given by session
				// validation.
				businessFacade.LogAdminEvent(AdminEventCategoryEnum.Upgrade, AdminEventEnum.DownloadClientPackageFromInternet, "Download client package from Internet.");
				// Marks the caller's session so that its next GetNotifyDataType call reports that
				// the client package must be refreshed.
				DALRITRO.Server.WindowsService.Session.Current.SetNotifyDataType(sessionID, NotifyDataTypeEnum.RefreshClientPackage);

				return info;
			}
			catch(MyException me)
			{
				Logger.Instance.Error(me, "Error downloading client package from internet: {0}", me);
				throw WebServiceHelper.RaiseException("DownloadClientPackageFromInternet", me.Message, me.Number, me.Source, WebServiceHelper.FaultCode.ServerFault);
			}
			catch(UriFormatException ue)
			{
				Logger.Instance.Error(ue, "Error downloading client package from internet: {0}", ue);
				throw WebServiceHelper.RaiseException("DownloadClientPackageFromInternet", GlobalStrings.ServerUnableConnect_Message, ue.Source, WebServiceHelper.FaultCode.ServerFault);
			}
			catch(WebException we)
			{
				var data = we.Response as HttpWebResponse;
				if(data != null && data.StatusCode == HttpStatusCode.NotFound)
				{
					Logger.Instance.Info(GlobalStrings.NoUpdate_Message, "client package template");
					throw WebServiceHelper.RaiseException("DownloadClientPackageFromInternet", string.Format(GlobalStrings.NoUpdate_Message, "client package template"), we.Source, WebServiceHelper.FaultCode.ServerFault);
				}

				if(setting.ProxyServer != null && setting.ProxyServer.IsUseProxyServer && setting.ProxyServer.Address != null) Logger.Instance.Info("Use proxy server: {0}", setting.ProxyServer.Address);
				Logger.Instance.Error(we, "Error downloading client package from internet: {0}", we);
				throw WebServiceHelper.RaiseException("DownloadClientPackageFromInternet", GlobalStrings.ServerUnableConnect_Message, we.Source, WebServiceHelper.FaultCode.ServerFault);
			}
			catch(System.Data.SqlClient.SqlException se)
			{
				Logger.Instance.Error(se, "Error downloading client package from internet: {0}", se);
				if(se.Number == (int)ServerErrorCodes.CanntConnetToDB || se.Number == (int)DBErrorCodes.SQLServer_ServerNotExist || se.Number == (int)DBErrorCodes.SQLServer_AccessDenied || se.Number == (int)DBErrorCodes.SQLServer_NetworkNotAccessible || se.Number == (int)DBErrorCodes.SQLServer_NetworkPathNotFound)
				{
					throw WebServiceHelper.RaiseException("DownloadClientPackageFromInternet", se.Message, (int)DBErrorCodes.SQLServerConnectionFailed, se.Source, WebServiceHelper.FaultCode.ServerFault);
				}
				else
				{
					throw WebServiceHelper.RaiseException("DownloadClientPackageFromInternet", se.Message, se.Source, WebServiceHelper.FaultCode.ServerFault);
				}
			}
			catch(Exception e)
			{
				Logger.Instance.Error(e, "Error downloading client package from internet: {0}", e);
				throw WebServiceHelper.RaiseException("DownloadClientPackageFromInternet", e.Message, e.Source, WebServiceHelper.FaultCode.ServerFault);
			}
		}

		/// <summary>
		/// Download and update client package.
		/// </summary>
		/// <param name="setting">Signature configuration.</param>
		/// <returns>Client version info.</returns>
		public ClientPackageInfo DownloadClientPackageFromInternet(SignatureConfigInfo setting)
		{
			// Testing and setting the flag inside the lock means only one caller can start a
			// download; a second caller gets the "downloading" error.
			lock(_syncObject)
			{
				if(_isDownloadingClientPackage)
				{
					// This throw happens before the try block, so the finally below does not clear
					// the flag that the running download owns.
					throw new Exception(GlobalStrings.DownloadingClient_Message);
				}
				_isDownloadingClientPackage = true;
			}

			try
			{
				_isDownloadingClientPackage = true;

				string newVersion; DateTime createTime;
				var info = new ClientPackageInfo();
				// skipCheck is true because this method has already set the downloading flag,
				// which would otherwise make the check reject its own call.
				if(!CheckClientPackageFromInternet(setting, true, out newVersion, out createTime))
				{
					// When no newer version exists, nothing is downloaded and the returned info
					// describes the remote version with the template folder's last write time as
					// the import time.
					info.Version = newVersion;
					info.CreateTime = createTime;
					// SpecifyKind marks the local folder time as Unspecified, so later
					// serialization does not apply a time zone offset.
					info.ImportTime = DateTime.SpecifyKind(new DirectoryInfo(AppHelper.PackageTemplatePath).LastWriteTime, DateTimeKind.Unspecified);
					return info;
				}

				using(var client = new WebClient())
				{
					// Proxy selection matches the check method, so both requests take the same
					// network route.
					if(setting.ProxyServer != null && setting.ProxyServer.IsUseProxyServer)
					{
						client.Proxy = GetProxyBySignatureConfigInfo(setting);
					}
					else
					{
						client.Proxy = new WebProxy();
					}
					client.Encoding = Encoding.Default;
					// The zip goes to a temporary file first, so a broken download never touches
					// the live package template.
					var fileName = GetTempFileName("zip");
					client.DownloadFile(AppHelper.InternetClientPackageFileUrl, fileName);
					var tempPath = GetTempDirectoryName();
					// Once decompressed, the zip is no longer needed and is deleted, ignoring any
					// failure.
					WinZip.Decompress(fileName, tempPath);
					Utility.DeleteFileWithNoException(fileName);

					bool isInvalidInstallationPackage = false;
					// The package must contain exactly these nine files at top level and nothing
					// else.
					string[] standardFiles = new[] {
						"coreinst.exe", "Microsoft.Web.Services3.dll", "SC.Common.dll", "SC.WseBase.dll", 
						"setup.exe", "ClientSetup.msi", "SOLSALIXHelper.exe", "mbae-setup.exe", "melretro-setup.exe"};
					var files = Directory.GetFiles(tempPath);
					var directories = Directory.GetDirectories(tempPath);
					// The count must equal the list's length and there must be no subfolders; only
					// then is each file name checked against the list with FileNameComparer.
					if(files.Length == standardFiles.Length && directories.Length == 0)
					{
						foreach(var file in files)
						{
							// Since the counts match, an unknown name means a required file is
							// missing, so the first mismatch marks the package invalid.
							if(!standardFiles.Contains(new FileInfo(file).Name, new FileNameComparer()))
							{
								isInvalidInstallationPackage = true;
								break;
							}
						}
					}
					else
					{
						// A wrong file count or any subdirectory rejects the package before names
						// are checked.
						isInvalidInstallationPackage = true;
					}

					if(isInvalidInstallationPackage)
					{
						// A rejected package's temporary folder is removed before the error is
						// raised, and the template is left unchanged.
						Utility.DeleteDirectoryWithNoException(tempPath);
						throw new Exception(GlobalStrings.InstallationPackageInvalid_Message);
					}

					// The checked files are copied over the template path, and the temporary
					// folder is deleted afterwards.
					Utility.CopyDirectory(tempPath, AppHelper.PackageTemplatePath);
					Utility.DeleteDirectoryWithNoException(tempPath);
					// The version file is rewritten only after the copy succeeds, so if the copy
					// fails the old version stays recorded and the next check still reports an
					// update.
					using(var fs = new StreamWriter(AppHelper.ClientVersionFile, false, Encoding.ASCII))
					{
						fs.WriteLine(newVersion);
						// The second line stores the creation time in the universal sortable "u"
						// pattern, with en-US culture for a fixed format.
						fs.WriteLine(createTime.ToString("u", CultureInfo.GetCultureInfo("en-US")));
						fs.Close();
					}
				}

				info.Version = newVersion;
				info.CreateTime = createTime;
				// After a real download, the import time is the current local time, not the folder
				// timestamp used on the no-update path.
				info.ImportTime = DateTime.Now;
				return info;
			}
			finally
			{
				// Clears the flag on success and on any error, so a failed download does not block
				// later checks or downloads.
				_isDownloadingClientPackage = false;
			}
		}
		#endregion DownloadClientPackageFromInternet

		[WebMethod]
		public bool TestService(String sessionID)
		{
			try
			{
				// A null or empty session ID returns false without consulting the session store.
				if(string.IsNullOrEmpty(sessionID))
				{
					return false;
				}
				else
				{
					// This overload takes only the ID and simply reports whether the session is
					// valid, without loading user details.
					return DALRITRO.Server.WindowsService.Session.Current.ValidateSession(sessionID);
				}
			}
			catch(Exception e)
			{
				Logger.Instance.Error(e, "Error in TestService: {0}", e);
				throw WebServiceHelper.RaiseException("TestService", e.Message, e.Source, WebServiceHelper.FaultCode.ServerFault);
			}
		}

		[WebMethod]
		public NotifyDataTypeEnum GetNotifyDataType(String sessionID)
		{
			try
			{
				// This validation overload takes an extra false argument, unlike the other methods
				// here, and fails with the session timeout error.
				if(!DALRITRO.Server.WindowsService.Session.Current.ValidateSession(sessionID, false))
				{
					throw new MyException(GlobalStrings.SessionTimeout_Message, (int)ServerErrorCodes.SessionIDExpired);
				}
				// Returns the notification type stored for this session, such as the
				// RefreshClientPackage value set after a package download.
				return DALRITRO.Server.WindowsService.Session.Current.GetNotifyDataType(sessionID);
			}
			catch(MyException me)
			{
				Logger.Instance.Error(me, "Error getting notify data type: {0}", me);
				throw WebServiceHelper.RaiseException("GetNotifyDataType", me.Message, me.Number, me.Source, WebServiceHelper.FaultCode.ServerFault);
			}
			catch(Exception e)
			{
				Logger.Instance.Error(e, "Error getting notify data type: {0}", e);
				throw WebServiceHelper.RaiseException("GetNotifyDataType", e.Message, e.Source, WebServiceHelper.FaultCode.ServerFault);
			}
		}

		#region AdminLog

		[WebMethod]
		public List<AdminLogInfo> GetAdminLogList(String sessionID, AdminLogSearchFilter filter)
		{
			try
			{
				if(!DALRITRO.Server.WindowsService.Session.Current.ValidateSession(sessionID))
				{
					throw new MyException(GlobalStrings.SessionTimeout_Message, (int)ServerErrorCodes.SessionIDExpired);
				}

				// The user name comes from the web service helper, not from session validation,
				// and no permission check is made before reading the log.
				BusinessFacade businessFacade = new BusinessFacade(WebServiceHelper.GetUserName());
				// The empty string and two zeros are passed through unchanged, with the search
				// filter as the only caller-controlled input.
				return businessFacade.GetAdminLogList(filter, "", 0, 0);
			}
			catch(MyException me)
			{
				Logger.Instance.Error(me, "Error getting admin log list: {0}", me);
				throw WebServiceHelper.RaiseException("GetAdminLogList", me.Message, me.Number, me.Source, WebServiceHelper.FaultCode.ServerFault);
			}
			catch(System.Data.SqlClient.SqlException se)
			{
				Logger.Instance.Error(se, "Error getting admin log list: {0}", se);
				if(se.Number == (int)ServerErrorCodes.CanntConnetToDB || se.Number == (int)DBErrorCodes.SQLServer_ServerNotExist || se.Number == (int)DBErrorCodes.SQLServer_AccessDenied || se.Number == (int)DBErrorCodes.SQLServer_NetworkNotAccessible || se.Number == (int)DBErrorCodes.SQLServer_NetworkPathNotFound)
				{
					throw WebServiceHelper.RaiseException("GetAdminLogList", se.Message, (int)DBErrorCodes.SQLServerConnectionFailed, se.Source, WebServiceHelper.FaultCode.ServerFault);
				}
				else
				{
					throw WebServiceHelper.RaiseException("GetAdminLogList", se.Message, se.Source, WebServiceHelper.FaultCode.ServerFault);
				}
			}
			catch(Exception e)
			{
				Logger.Instance.Error(e, "Error getting admin log list: {0}", e);
				throw WebServiceHelper.RaiseException("GetAdminLogList", e.Message, e.Source, WebServiceHelper.FaultCode.ServerFault);
			}
		}

		[WebMethod]
		public int GetAdminLogCount(String sessionID, AdminLogSearchFilter filter)
		{
			try
			{
				if(!DALRITRO.Server.WindowsService.Session.Current.ValidateSession(sessionID))
				{
					throw new MyException(GlobalStrings.SessionTimeout_Message, (int)ServerErrorCodes.SessionIDExpired);
				}

				BusinessFacade businessFacade = new BusinessFacade(WebServiceHelper.GetUserName());
				// Counting uses the same filter type as the list method, so a caller can page the
				// list against this total.
				return businessFacade.GetAdminLogCount(filter);
			}
			catch(MyException me)
			{
				Logger.Instance.Error(me, "Error getting admin log count: {0}", me);
				throw WebServiceHelper.RaiseException("GetAdminLogCount", me.Message, me.Number, me.Source, WebServiceHelper.FaultCode.ServerFault);
			}
			catch(System.Data.SqlClient.SqlException se)
			{
				Logger.Instance.Error(se, "Error getting admin log count: {0}", se);
				if(se.Number == (int)ServerErrorCodes.CanntConnetToDB || se.Number == (int)DBErrorCodes.SQLServer_ServerNotExist || se.Number == (int)DBErrorCodes.SQLServer_AccessDenied || se.Number == (int)DBErrorCodes.SQLServer_NetworkNotAccessible || se.Number == (int)DBErrorCodes.SQLServer_NetworkPathNotFound)
				{
					throw WebServiceHelper.RaiseException("GetAdminLogCount", se.Message, (int)DBErrorCodes.SQLServerConnectionFailed, se.Source, WebServiceHelper.FaultCode.ServerFault);
				}
				else
				{
					throw WebServiceHelper.RaiseException("GetAdminLogCount", se.Message, se.Source, WebServiceHelper.FaultCode.ServerFault);
				}
			}
			catch(Exception e)
			{
				Logger.Instance.Error(e, "Error getting admin log count: {0}", e);
				throw WebServiceHelper.RaiseException("GetAdminLogCount", e.Message, e.Source, WebServiceHelper.FaultCode.ServerFault);
			}
		}

		[WebMethod]
		public void ClearAdminLog(String sessionID)
		{
			try
			{
				String clientIP, userName;
				AdminPermission adminPermission;
				if(!DALRITRO.Server.WindowsService.Session.Current.ValidateSession(sessionID, out clientIP, out userName, out adminPermission))
				{
					throw new MyException(GlobalStrings.SessionTimeout_Message, (int)ServerErrorCodes.SessionIDExpired);
				}

				// Clearing the log is granted by the ViewSystemLogs permission, or to the Admin
				// user in any letter case.
				if(String.Compare(userName, "Admin", true) != 0 && !adminPermission.HasPermission(FunctionEnum.ViewSystemLogs))
				{
					throw new Exception(GlobalStrings.UnauthorizedAccess_Message);
				}

				BusinessFacade businessFacade = new BusinessFacade(userName, clientIP);
				// The facade gets the caller's user name and IP; the clearing itself is done
				// inside it.
				businessFacade.ClearAdminLog();
			}
			catch(MyException me)
			{
				Logger.Instance.Error(me, "Error clearing admin log: {0}", me);
				throw WebServiceHelper.RaiseException("ClearAdminLog", me.Message, me.Number, me.Source, WebServiceHelper.FaultCode.ServerFault);
			}
			catch(System.Data.SqlClient.SqlException se)
			{
				Logger.Instance.Error(se, "Error clearing admin log: {0}", se);
				if(se.Number == (int)ServerErrorCodes.CanntConnetToDB || se.Number == (int)DBErrorCodes.SQLServer_ServerNotExist || se.Number == (int)DBErrorCodes.SQLServer_AccessDenied || se.Number == (int)DBErrorCodes.SQLServer_NetworkNotAccessible || se.Number == (int)DBErrorCodes.SQLServer_NetworkPathNotFound)
				{
					throw WebServiceHelper.RaiseException("ClearAdminLog", se.Message, (int)DBErrorCodes.SQLServerConnectionFailed, se.Source, WebServiceHelper.FaultCode.ServerFault);
				}
				else
				{
					throw WebServiceHelper.RaiseException("ClearAdminLog", se.Message, se.Source, WebServiceHelper.FaultCode.ServerFault);
				}
			}
			catch(Exception e)
			{
				Logger.Instance.Error(e, "Error clearing admin log: {0}", e);
				throw WebServiceHelper.RaiseException("ClearAdminLog", e.Message, e.Source, WebServiceHelper.FaultCode.ServerFault);
			}
		}

		#endregion AdminLog

		#region Computer

		[WebMethod]
		public void ExecuteComputerScan(String sessionID, String startIP, String endIP, bool isDeepScan, String adminName, String adminPassword, bool useWMI, bool skipScan)
		{
			try
			{
				String clientIP, userName;
				AdminPermission adminPermission;
				if(!DALRITRO.Server.WindowsService.Session.Current.ValidateSession(sessionID, out clientIP, out userName, out adminPermission))
				{
					throw new MyException(GlobalStrings.SessionTimeout_Message, (int)ServerErrorCodes.SessionIDExpired);
				}

				if(String.Compare(userName, "Admin", true) != 0 && !adminPermission.HasPermission(FunctionEnum.ExecuteComputerScan))
				{
					throw new Exception(GlobalStrings.UnauthorizedAccess_Message);
				}

				// The range is rejected with an argument error when Utility.CompareIP returns a
				// negative value for the start and end addresses.
				if(Utility.CompareIP(startIP, endIP) < 0)
				{
					throw new ArgumentException(GlobalStrings.IPIncorrect_Message);
				}
				int ipCount;
				// The range is split into ranges based on the configured scan thread number;
				// ipCount receives the total number of addresses for the task record.
				IPAddressRangeEx[] addressRanges = IPAddressRangeEx.CutIPAddress(startIP, endIP, AppHelper.GetComputerScanThreadNumber(), out ipCount);
				// If no ranges come back, the call returns quietly: no scan starts and no task is
				// recorded.
				if(addressRanges == null || addressRanges.Length == 0)
				{
					return;
				}

				// The operation text for the scan log names the range and adds notes for WMI and,
				// for deep scans only, serial client IP detection.
				string operation;
				if(isDeepScan)
				{
					operation = string.Format("Scan remote computer with credential provided. IP range: {0} - {1}.{2}{3}", startIP, endIP, useWMI ? " Enable WMI." : "", skipScan ? " Enable Serial Client IP Detection." : "");
				}
				else
				{
					operation = string.Format("Scan remote computer. IP range: {0} - {1}. {2}", startIP, endIP, useWMI ? "Enable WMI." : "");
				}
				// The detail text reports one thread per range, e.g. four ranges give "Start 4
				// threads to scan".
				string detail = string.Format("Start {0} threads to scan: {1} - {2}", addressRanges.Length, startIP, endIP);
				// The admin password arrives as Base64 of UTF-8 bytes and is decoded here; bad
				// Base64 raises a FormatException that the general handler reports as a fault.
				if(ExecuteComputerScan(addressRanges, isDeepScan, adminName.Trim(), Encoding.UTF8.GetString(Convert.FromBase64String(adminPassword)), userName, clientIP, useWMI, skipScan, operation, detail))
				{
					// The shared task record is filled and saved only when the scan actually
					// starts, that is, when the helper returns true.
					ComputerScanTaskInfo.StartTaskTime = DateTime.Now;
					ComputerScanTaskInfo.StartIP = startIP;
					ComputerScanTaskInfo.EndIP = endIP;
					ComputerScanTaskInfo.IPCount = ipCount;
					ComputerScanTaskInfo.ScanMode = ComputerScanModeEnum.IPRange;
					BusinessFacade businessFacade = new BusinessFacade(userName, clientIP);
					businessFacade.UpdateComputerScanTask(ComputerScanTaskInfo);
				}
			}
			catch(MyException me)
			{
				Logger.Instance.Error(me, "Error executing computer scan: {0}", me);
				throw WebServiceHelper.RaiseException("ExecuteComputerScan", me.Message, me.Number, me.Source, WebServiceHelper.FaultCode.ServerFault);
			}
			catch(System.Data.SqlClient.SqlException se)
			{
				Logger.Instance.Error(se, "Error executing computer scan: {0}", se);
				if(se.Number == (int)ServerErrorCodes.CanntConnetToDB || se.Number == (int)DBErrorCodes.SQLServer_ServerNotExist || se.Number == (int)DBErrorCodes.SQLServer_AccessDenied || se.Number == (int)DBErrorCodes.SQLServer_NetworkNotAccessible || se.Number == (int)DBErrorCodes.SQLServer_NetworkPathNotFound)
				{
					throw WebServiceHelper.RaiseException("ExecuteComputerScan", se.Message, (int)DBErrorCodes.SQLServerConnectionFailed, se.Source, WebServiceHelper.FaultCode.ServerFault);
				}
				else
				{
					throw WebServiceHelper.RaiseException("ExecuteComputerScan", se.Message, se.Source, WebServiceHelper.FaultCode.ServerFault);
				}
			}
			catch(Exception e)
			{
				Logger.Instance.Error(e, "Error executing computer scan: {0}", e);
				throw WebServiceHelper.RaiseException("ExecuteComputerScan", e.Message, e.Source, WebServiceHelper.FaultCode.ServerFault);
			}
		}

		[WebMethod]
		public void ExecuteComputerScanByList(String sessionID, String file, List<String> ipList, bool isDeepScan, String adminName, String adminPassword, bool useWMI, bool skipScan)
		{
			try
			{
				String clientIP, userName;
				AdminPermission adminPermission;
				if(!DALRITRO.Server.WindowsService.Session.Current.ValidateSession(sessionID, out clientIP, out userName, out adminPermission))
				{
					throw new MyException(GlobalStrings.SessionTimeout_Message, (int)ServerErrorCodes.SessionIDExpired);
				}

				if(String.Compare(userName, "Admin", true) != 0 && !adminPermission.HasPermission(FunctionEnum.ExecuteComputerScan))
				{
					throw new Exception(GlobalStrings.UnauthorizedAccess_Message);
				}

				// A null or empty list is rejected before splitting, unlike the range method,
				// which returns quietly when no ranges come back.
				if(ipList == null || ipList.Count == 0)
				{
					throw new ArgumentException(GlobalStrings.IPAddressEmpty_Message);
				}

				// The list overload of CutIPAddress takes the addresses and the thread number and
				// provides no separate address count.
				IPAddressRangeEx[] addressRanges = IPAddressRangeEx.CutIPAddress(ipList, AppHelper.GetComputerScanThreadNumber());
				if(addressRanges == null || addressRanges.Length == 0)
				{
					return;
				}

				string operation;
				if(isDeepScan)
				{
					operation = string.Format("Scan remote computer with credential provided. IP addresses file: {0}.{1}{2}", file, useWMI ? " Enable WMI." : "", skipScan ? " Enable Serial Client IP Detection." : "");
				}
				else
				{
					operation = string.Format("Scan remote computer. IP addresses file: {0}. {1}", file, useWMI ? "Enable WMI." : "");
				}
				// The file name stands in for the IP range in both log texts, since a list has no
				// start and end.
				string detail = string.Format("Start {0} threads to scan: {1}", addressRanges.Length, file);
				if(ExecuteComputerScan(addressRanges, isDeepScan, adminName.Trim(), Encoding.UTF8.GetString(Convert.FromBase64String(adminPassword)), userName, clientIP, useWMI, skipScan, operation, detail))
				{
					ComputerScanTaskInfo.StartTaskTime = DateTime.Now;
					ComputerScanTaskInfo.FileName = file;
					// The address count is the list's length as sent, so any repeated addresses
					// are counted each time they appear.
					ComputerScanTaskInfo.IPCount = ipList.Count;
					ComputerScanTaskInfo.ScanMode = ComputerScanModeEnum.IPList;
					BusinessFacade businessFacade = new BusinessFacade(userName, clientIP);
					businessFacade.UpdateComputerScanTask(ComputerScanTaskInfo);
				}
			}
			catch(MyException me)
			{
				Logger.Instance.Error(me, "Error executing computer scan by list: {0}", me);
				throw WebServiceHelper.RaiseException("ExecuteComputerScanByList", me.Message, me.Number, me.Source, WebServiceHelper.FaultCode.ServerFault);
			}
			catch(System.Data.SqlClient.SqlException se)
			{
				Logger.Instance.Error(se, "Error executing computer scan by list: {0}", se);
				if(se.Number == (int)ServerErrorCodes.CanntConnetToDB || se.Number == (int)DBErrorCodes.SQLServer_ServerNotExist || se.Number == (int)DBErrorCodes.SQLServer_AccessDenied || se.Number == (int)DBErrorCodes.SQLServer_NetworkNotAccessible || se.Number == (int)DBErrorCodes.SQLServer_NetworkPathNotFound)
				{
					throw WebServiceHelper.RaiseException("ExecuteComputerScanByList", se.Message, (int)DBErrorCodes.SQLServerConnectionFailed, se.Source, WebServiceHelper.FaultCode.ServerFault);
				}
				else
				{
					throw WebServiceHelper.RaiseException("ExecuteComputerScanByList", se.Message, se.Source, WebServiceHelper.FaultCode.ServerFault);
				}
			}
			catch(Exception e)
			{
				Logger.Instance.Error(e, "Error executing computer scan by list: {0}", e);
				throw WebServiceHelper.RaiseException("ExecuteComputerScanByList", e.Message, e.Source, WebServiceHelper.FaultCode.ServerFault);
			}
		}
		#endregion Computer
	}
}
