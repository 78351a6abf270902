using System;
using System.Configuration;
using System.IO;
using System.Net;
using System.Threading;
using Dapper;
using DALRITRO.Server.DataAccess;
using DALRITRO.Server.Model;
using SC.Common;
using SC.Common.Collections;
using SC.Common.SCHelper;

namespace DALRITRO.Server.Business.Licensing
{
    /// <summary>
    /// The product licences of this server: their keys and states (table "ProductLicense"), redeemed with the
    /// licence server (appSettings LicenseServerUrl), and the periodic licence check.
    /// A product counts as licensed (registered, in evaluation, in grace, active...) only through a key the licence
    /// server accepted. This build takes no acceptance (see RequestRedeem), so a stored key is only ever
    /// unredeemed or refused, and every licence check reads "not licensed".
    /// </summary>
    public class LicenseManager : IDisposable
    {
        /// <summary>Key saved; the licence server has not answered about it yet (it is asked again at each check).</summary>
        private const string Unredeemed = "Unredeemed";

        /// <summary>Key refused by the licence server as not valid.</summary>
        private const string Invalid = "Invalid";

        /// <summary>Key refused by the licence server as not known.</summary>
        private const string NotFound = "NotFound";

        private static readonly TimeSpan CheckInterval = TimeSpan.FromHours(1);

        private readonly string _serverUrl;
        private readonly object _syncRoot = new object();
        private Timer _checkTimer;

        /// <summary>
        /// Raised after each periodic licence check.
        /// </summary>
        public event Action LicenseCheckPerformed;

        /// <summary>
        /// Licence manager that asks the licence server at serverUrl.
        /// </summary>
        internal LicenseManager(string serverUrl)
        {
            _serverUrl = serverUrl;
        }

        /// <summary>
        /// Creates the licence manager (never null here); it starts no timer until BeginCheckTimerWork.
        /// </summary>
        public static LicenseManager CreateObject()
        {
            return new LicenseManager(ConfigurationManager.AppSettings["LicenseServerUrl"]);
        }

        /// <summary>
        /// Releases the products when the product is uninstalled: their stored keys are removed.
        /// </summary>
        public static void UnredeemProductsOnUninstall()
        {
            LicenseManager licenseManager = CreateObject();
            foreach (LicenseTypeEnum licenseType in Enum.GetValues(typeof(LicenseTypeEnum)))
            {
                licenseManager.UnredeemProduct(ProductSettings.GetProductCode(licenseType));
            }
        }

        /// <summary>
        /// Starts the periodic licence check (now, then hourly), which raises LicenseCheckPerformed after each check.
        /// </summary>
        public void BeginCheckTimerWork()
        {
            lock (_syncRoot)
            {
                if (_checkTimer == null)
                {
                    _checkTimer = new Timer(CheckTimerWork, null, TimeSpan.Zero, CheckInterval);
                }
            }
        }

        /// <summary>
        /// Stops the licence check.
        /// </summary>
        public void Dispose()
        {
            lock (_syncRoot)
            {
                if (_checkTimer != null)
                {
                    _checkTimer.Dispose();
                    _checkTimer = null;
                }
            }
        }

        /// <summary>
        /// Licence info of the product.
        /// </summary>
        public ProductLicenseInfo GetProductLicenseInfo(LicenseTypeEnum licenseType)
        {
            return GetProductLicenseInfo(ProductSettings.GetProductCode(licenseType), false);
        }

        /// <summary>
        /// Licence info of the product, from its stored key; an unknown product code throws ArgumentException.
        /// The callers pass false for option; its meaning is not known from the callers and it changes nothing.
        /// </summary>
        public ProductLicenseInfo GetProductLicenseInfo(string productCode, bool option)
        {
            string code = CheckProductCode(productCode);
            StoredKey stored;
            using (var connection = DataAccessHelper.OpenConnection())
            {
                stored = connection.QueryFirstOrDefault<StoredKey>(
                    "SELECT \"LicenseKey\", \"State\" FROM \"ProductLicense\" WHERE \"ProductCode\" = @code", new { code });
            }
            return new ProductLicenseInfo
            {
                ProductCode = code,
                LicenseKeyValue = stored == null ? null : stored.LicenseKey,
                LicenseInfo = stored == null ? null : new LicenseKeyInfo { LicenseKeyValue = stored.LicenseKey },
                MachineID = Environment.MachineName,
                HasKeyInAnyState = stored != null,
                // The licence server has given no answer about the key yet.
                IsLicenseDataStale = stored != null && stored.State == Unredeemed
            };
        }

        /// <summary>
        /// Licence info of every product (never null).
        /// </summary>
        public SerializableDictionary<LicenseTypeEnum, ProductLicenseInfo> GetAllProductLicenseInfo()
        {
            var infos = new SerializableDictionary<LicenseTypeEnum, ProductLicenseInfo>();
            foreach (LicenseTypeEnum licenseType in Enum.GetValues(typeof(LicenseTypeEnum)))
            {
                infos[licenseType] = GetProductLicenseInfo(licenseType);
            }
            return infos;
        }

        /// <summary>
        /// Checks the licence of the product for the seats used: a key the licence server has not answered about
        /// yet is redeemed again (a refusal is stored). Returns the product's licence info.
        /// </summary>
        public ProductLicenseInfo Check(string productCode, int seatsUsed)
        {
            string code = CheckProductCode(productCode);
            string licenseKey;
            using (var connection = DataAccessHelper.OpenConnection())
            {
                licenseKey = connection.QueryFirstOrDefault<string>(
                    "SELECT \"LicenseKey\" FROM \"ProductLicense\" WHERE \"ProductCode\" = @code AND \"State\" = @state",
                    new { code, state = Unredeemed });
            }
            if (licenseKey != null)
            {
                Exception reason = RequestRedeem(code, licenseKey, seatsUsed);
                Logger.Instance.Warn("The licence key of product {0} is not redeemed: {1}", code, reason.Message);
                StoreRefusal(code, reason);
            }
            return GetProductLicenseInfo(code, false);
        }

        /// <summary>
        /// Redeems the key for the product with the licence server. Throws LicenseInvalidException or
        /// LicenseKeyNotFoundException for a key it refuses, another exception when it cannot be reached.
        /// Nothing is stored.
        /// </summary>
        public ProductLicenseInfo RedeemProduct(string productCode, string licenseKey)
        {
            throw RequestRedeem(CheckProductCode(productCode), licenseKey, 0);
        }

        /// <summary>
        /// Saves the key for the product and redeems it; throws as RedeemProduct. The key stays stored, with the
        /// licence server's refusal as its state, or unredeemed when the server could not be reached.
        /// </summary>
        public void SaveKeyAndRedeemProduct(string productCode, string licenseKey)
        {
            string code = CheckProductCode(productCode);
            using (var connection = DataAccessHelper.OpenConnection())
            {
                connection.Execute(
                    "INSERT INTO \"ProductLicense\" (\"ProductCode\", \"LicenseKey\", \"State\", \"Updated\") " +
                    "VALUES (@code, @licenseKey, @state, now()) ON CONFLICT (\"ProductCode\") DO UPDATE SET " +
                    "\"LicenseKey\" = @licenseKey, \"State\" = @state, \"Updated\" = now()",
                    new { code, licenseKey, state = Unredeemed });
            }
            Exception reason = RequestRedeem(code, licenseKey, 0);
            StoreRefusal(code, reason);
            throw reason;
        }

        /// <summary>
        /// Removes the stored key of the product. No key of this build is redeemed with the licence server, so
        /// there is nothing to release there.
        /// </summary>
        public void UnredeemProduct(string productCode)
        {
            string code = CheckProductCode(productCode);
            using (var connection = DataAccessHelper.OpenConnection())
            {
                if (connection.Execute("DELETE FROM \"ProductLicense\" WHERE \"ProductCode\" = @code", new { code }) > 0)
                {
                    Logger.Instance.Info("The licence key of product {0} is removed.", code);
                }
            }
        }

        /// <summary>
        /// Whether the product is licensed.
        /// </summary>
        public bool GetIsProductLicensed(string productCode)
        {
            return GetProductLicenseInfo(productCode, false).IsLicensed;
        }

        /// <summary>
        /// Whether the product has a key the licence server accepted.
        /// </summary>
        public bool GetIsProductRegistered(string productCode)
        {
            return IsInAcceptedState(productCode);
        }

        /// <summary>
        /// Whether the product is in a legal evaluation (trial).
        /// </summary>
        public bool GetIsProductInLegalEvaluation(string productCode)
        {
            return GetProductLicenseInfo(productCode, false).IsEval;
        }

        /// <summary>
        /// Whether the product's term is a subscription.
        /// </summary>
        public bool GetProductTermIsInSubscription(string productCode)
        {
            return IsInAcceptedState(productCode);
        }

        /// <summary>
        /// Whether the product's entitlement has expired.
        /// </summary>
        public bool GetIsProductEntitlementIsExpired(string productCode)
        {
            return IsInAcceptedState(productCode);
        }

        /// <summary>
        /// Whether the product's entitlement is in grace.
        /// </summary>
        public bool GetIsProductEntitlementIsGrace(string productCode)
        {
            return GetProductLicenseInfo(productCode, false).IsGrace;
        }

        /// <summary>
        /// Whether the product's entitlement is active.
        /// </summary>
        public bool GetIsProductEntitlementActive(string productCode)
        {
            return IsInAcceptedState(productCode);
        }

        /// <summary>
        /// Whether the product's seats are used up.
        /// </summary>
        public bool GetIsProductVolumeMaxedOut(string productCode)
        {
            return IsInAcceptedState(productCode);
        }

        /// <summary>
        /// Whether the product's seat count is in grace.
        /// </summary>
        public bool GetIsProductVolumeInGrace(string productCode)
        {
            return IsInAcceptedState(productCode);
        }

        /// <summary>
        /// Whether the product's seat count is within legal use.
        /// </summary>
        public bool GetIsProductVolumeInLegalUsage(string productCode)
        {
            return IsInAcceptedState(productCode);
        }

        /// <summary>
        /// Whether the product's key is in the abused state.
        /// </summary>
        public bool GetIsInAbusedState(string productCode)
        {
            return IsInAcceptedState(productCode);
        }

        /// <summary>
        /// Whether the product's key is in the enabled state.
        /// </summary>
        public bool GetIsInEnabledState(string productCode)
        {
            return IsInAcceptedState(productCode);
        }

        /// <summary>
        /// Whether the product's key is still active (not abused or disabled).
        /// </summary>
        public bool GetIsKeyActive(string productCode)
        {
            return IsInAcceptedState(productCode);
        }

        /// <summary>
        /// The states above (registration, term, entitlement, volume, key state) are those of a key the licence
        /// server accepted; no stored key ever is (see the class), so each is false. Unknown product codes throw.
        /// </summary>
        private static bool IsInAcceptedState(string productCode)
        {
            CheckProductCode(productCode);
            return false;
        }

        /// <summary>
        /// The product code as ProductSettings has it; ArgumentException when it names no product.
        /// </summary>
        private static string CheckProductCode(string productCode)
        {
            LicenseTypeEnum? licenseType = ProductSettings.GetLicenseTypeEnum(productCode);
            if (!licenseType.HasValue)
            {
                throw new ArgumentException(string.Format("Unknown product code \"{0}\".", productCode), "productCode");
            }
            return ProductSettings.GetProductCode(licenseType.Value);
        }

        /// <summary>
        /// Asks the licence server to redeem the key of the product for this machine and returns why the key is not
        /// redeemed: LicenseKeyNotFoundException when the server does not know it (404), LicenseInvalidException
        /// when it refuses it as not valid (400, 403), another exception when there is no answer or another one.
        /// An accepting answer would carry the licence server's signed licence, which this build has no means to
        /// verify, so it is not taken either: no key is redeemed and nothing passes the licence checks.
        /// </summary>
        private Exception RequestRedeem(string productCode, string licenseKey, int seatsUsed)
        {
            if (string.IsNullOrEmpty(_serverUrl))
            {
                return new ConfigurationErrorsException("The licence server is not set (appSettings LicenseServerUrl).");
            }
            var helper = new HttpHelper(_serverUrl.TrimEnd('/') + "/redeem");
            helper.AddPostData("product", productCode);
            helper.AddPostData("key", licenseKey);
            helper.AddPostData("machine", Environment.MachineName);
            helper.AddPostData("seats", seatsUsed.ToString());
            try
            {
                using (HttpWebResponse response = helper.GetResponse())
                {
                    string answer = helper.GetHTMLString(response);
                    switch (response.StatusCode)
                    {
                        case HttpStatusCode.NotFound:
                            return new LicenseKeyNotFoundException(answer);
                        case HttpStatusCode.BadRequest:
                        case HttpStatusCode.Forbidden:
                            return new LicenseInvalidException(answer);
                        default:
                            return new InvalidDataException(string.Format(
                                "The licence server's answer ({0}) cannot be verified; the key is not redeemed.", (int)response.StatusCode));
                    }
                }
            }
            catch (Exception ex)
            {
                Logger.Instance.Error(ex, "Error reaching the licence server {0}: {1}", _serverUrl, ex);
                return ex;
            }
        }

        /// <summary>
        /// Stores the licence server's refusal as the state of the product's key; other reasons change nothing.
        /// </summary>
        private static void StoreRefusal(string productCode, Exception reason)
        {
            string state = reason is LicenseKeyNotFoundException ? NotFound : (reason is LicenseInvalidException ? Invalid : null);
            if (state != null)
            {
                using (var connection = DataAccessHelper.OpenConnection())
                {
                    connection.Execute("UPDATE \"ProductLicense\" SET \"State\" = @state, \"Updated\" = now() WHERE \"ProductCode\" = @productCode",
                        new { state, productCode });
                }
            }
        }

        /// <summary>
        /// The periodic check: every product's key is checked for the seats its clients use, then
        /// LicenseCheckPerformed is raised.
        /// </summary>
        private void CheckTimerWork(object state)
        {
            try
            {
                Check(ProductSettings.GetProductCode(LicenseTypeEnum.DrabeRia3), ClientCache.Current.GetSOLSALIXClientCount());
                Check(ProductSettings.GetProductCode(LicenseTypeEnum.DrabeRiaAntiExploit), ClientCache.Current.GetMBAEClientCount());
                Check(ProductSettings.GetProductCode(LicenseTypeEnum.DrabeRiaRAPID), ClientCache.Current.GetMELRETROClientCount());
                Logger.Instance.Info("Licence check performed.");
                Action handler = LicenseCheckPerformed;
                if (handler != null)
                {
                    handler();
                }
            }
            catch (Exception ex)
            {
                Logger.Instance.Error(ex, "Error doing the licence check: {0}", ex);
            }
        }

        /// <summary>
        /// A row of "ProductLicense".
        /// </summary>
        private class StoredKey
        {
            public string LicenseKey { get; set; }
            public string State { get; set; }
        }
    }
}
