using System;
using Dapper;
using DALRITRO.Server.DataAccess;
using DALRITRO.Server.Model;
using SC.Common;

namespace DALRITRO.Server.Business
{
    /// <summary>
    /// Signature update settings.
    /// </summary>
    public partial class BusinessFacade
    {
        /// <summary>
        /// The stored signature update settings (never null; ProxyServer never null).
        /// </summary>
        public SignatureConfigInfo GetSignatureConfigInfo()
        {
            using (var connection = DataAccessHelper.OpenConnection())
            {
                // QuerySingle throws when row x_ID 1 is missing or duplicated. Neither method here
                // inserts it, so it must already exist.
                var row = connection.QuerySingle(
                    "SELECT \"Version\", \"Timestamp\", \"LastUpdateTime\", \"AutoDownloadInterval\", \"IsUseProxyServer\", " +
                    "\"Address\", \"Port\", \"IsNeedAuthentication\", \"UserName\", \"Password\" FROM \"SignatureConfigInfo\" WHERE \"x_ID\" = 1");
                // AutoDownloadInterval goes through int? so a NULL column stays a null interval
                // instead of failing the enum cast.
                return new SignatureConfigInfo
                {
                    Version = row.Version,
                    Timestamp = row.Timestamp,
                    LastUpdateTime = row.LastUpdateTime,
                    AutoDownloadInterval = (UpdateIntervalEnum?)(int?)row.AutoDownloadInterval,
                    ProxyServer = new ProxyServerInfo
                    {
                        IsUseProxyServer = row.IsUseProxyServer,
                        Address = row.Address,
                        Port = row.Port,
                        IsNeedAuthentication = row.IsNeedAuthentication,
                        UserName = row.UserName,
                        // The proxy password is stored encrypted with AESEncryption's own key.
                        Password = new AESEncryption().Decrypt((string)row.Password)
                    }
                };
            }
        }

        /// <summary>
        /// Stores the signature update settings: the schedule and the proxy (no proxy when ProxyServer is null).
        /// </summary>
        public void ModifySignatureConfigInfo(SignatureConfigInfo signatureConfigInfo)
        {
            // With no ProxyServer, a default ProxyServerInfo is written, so the stored proxy
            // fields take its default values.
            ProxyServerInfo proxy = signatureConfigInfo.ProxyServer ?? new ProxyServerInfo();
            using (var connection = DataAccessHelper.OpenConnection())
            {
                // UPDATE only: with no row 1 nothing is written. Version, Timestamp and
                // LastUpdateTime are left to ModifySignatureVersionInfo.
                connection.Execute(
                    "UPDATE \"SignatureConfigInfo\" SET \"AutoDownloadInterval\" = @interval, \"IsUseProxyServer\" = @IsUseProxyServer, " +
                    "\"Address\" = @Address, \"Port\" = @Port, \"IsNeedAuthentication\" = @IsNeedAuthentication, \"UserName\" = @UserName, " +
                    "\"Password\" = @password WHERE \"x_ID\" = 1",
                    new
                    {
                        interval = (int?)signatureConfigInfo.AutoDownloadInterval,
                        proxy.IsUseProxyServer,
                        proxy.Address,
                        proxy.Port,
                        proxy.IsNeedAuthentication,
                        proxy.UserName,
                        password = new AESEncryption().Encrypt(proxy.Password)
                    });
            }
        }

        /// <summary>
        /// Stores the signature Version, Timestamp and LastUpdateTime.
        /// </summary>
        public void ModifySignatureVersionInfo(SignatureConfigInfo signatureConfigInfo)
        {
            using (var connection = DataAccessHelper.OpenConnection())
            {
                // Only the three version columns change, so the schedule and proxy settings are
                // kept.
                connection.Execute(
                    "UPDATE \"SignatureConfigInfo\" SET \"Version\" = @Version, \"Timestamp\" = @Timestamp, \"LastUpdateTime\" = @LastUpdateTime " +
                    "WHERE \"x_ID\" = 1",
                    new { signatureConfigInfo.Version, signatureConfigInfo.Timestamp, signatureConfigInfo.LastUpdateTime });
            }
        }
    }
}
