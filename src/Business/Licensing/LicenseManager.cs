using System;
using DALRITRO.Server.Model;
using SC.Common.Collections;
using SC.Common.SCHelper;

namespace DALRITRO.Server.Business.Licensing
{
    /// <summary>
    /// The product licences of this server: their keys and states, redeemed with the licence server, and
    /// the periodic licence check.
    /// </summary>
    public class LicenseManager : IDisposable
    {
        /// <summary>
        /// Raised after each periodic licence check.
        /// </summary>
        public event Action LicenseCheckPerformed;

        /// <summary>
        /// Creates the licence manager; may return null.
        /// </summary>
        public static LicenseManager CreateObject()
        {
            throw new NotImplementedException("#16");
        }

        /// <summary>
        /// Releases the redeemed products with the licence server when the product is uninstalled.
        /// </summary>
        public static void UnredeemProductsOnUninstall()
        {
            throw new NotImplementedException("#16");
        }

        /// <summary>
        /// Starts the periodic licence check, which raises LicenseCheckPerformed after each check.
        /// </summary>
        public void BeginCheckTimerWork()
        {
            throw new NotImplementedException("#16");
        }

        /// <summary>
        /// Stops the licence check.
        /// </summary>
        public void Dispose()
        {
            throw new NotImplementedException("#16");
        }

        /// <summary>
        /// Licence info of the product.
        /// </summary>
        public ProductLicenseInfo GetProductLicenseInfo(LicenseTypeEnum licenseType)
        {
            throw new NotImplementedException("#16");
        }

        /// <summary>
        /// Licence info of the product. The callers pass false for option; its meaning is not known from the
        /// callers.
        /// </summary>
        public ProductLicenseInfo GetProductLicenseInfo(string productCode, bool option)
        {
            throw new NotImplementedException("#16");
        }

        /// <summary>
        /// Licence info of every product (never null).
        /// </summary>
        public SerializableDictionary<LicenseTypeEnum, ProductLicenseInfo> GetAllProductLicenseInfo()
        {
            throw new NotImplementedException("#16");
        }

        /// <summary>
        /// Checks the licence of the product for the seats used.
        /// </summary>
        public ProductLicenseInfo Check(string productCode, int seatsUsed)
        {
            throw new NotImplementedException("#16");
        }

        /// <summary>
        /// Redeems the key for the product with the licence server. Throws LicenseInvalidException or
        /// LicenseKeyNotFoundException for a bad key.
        /// </summary>
        public ProductLicenseInfo RedeemProduct(string productCode, string licenseKey)
        {
            throw new NotImplementedException("#16");
        }

        /// <summary>
        /// Saves the key for the product and redeems it; throws on failure.
        /// </summary>
        public void SaveKeyAndRedeemProduct(string productCode, string licenseKey)
        {
            throw new NotImplementedException("#16");
        }

        /// <summary>
        /// Removes the key of the product.
        /// </summary>
        public void UnredeemProduct(string productCode)
        {
            throw new NotImplementedException("#16");
        }

        /// <summary>
        /// Whether the product is licensed.
        /// </summary>
        public bool GetIsProductLicensed(string productCode)
        {
            throw new NotImplementedException("#16");
        }

        /// <summary>
        /// Whether the product has a registered key.
        /// </summary>
        public bool GetIsProductRegistered(string productCode)
        {
            throw new NotImplementedException("#16");
        }

        /// <summary>
        /// Whether the product is in a legal evaluation (trial).
        /// </summary>
        public bool GetIsProductInLegalEvaluation(string productCode)
        {
            throw new NotImplementedException("#16");
        }

        /// <summary>
        /// Whether the product's term is a subscription.
        /// </summary>
        public bool GetProductTermIsInSubscription(string productCode)
        {
            throw new NotImplementedException("#16");
        }

        /// <summary>
        /// Whether the product's entitlement has expired.
        /// </summary>
        public bool GetIsProductEntitlementIsExpired(string productCode)
        {
            throw new NotImplementedException("#16");
        }

        /// <summary>
        /// Whether the product's entitlement is in grace.
        /// </summary>
        public bool GetIsProductEntitlementIsGrace(string productCode)
        {
            throw new NotImplementedException("#16");
        }

        /// <summary>
        /// Whether the product's entitlement is active.
        /// </summary>
        public bool GetIsProductEntitlementActive(string productCode)
        {
            throw new NotImplementedException("#16");
        }

        /// <summary>
        /// Whether the product's seats are used up.
        /// </summary>
        public bool GetIsProductVolumeMaxedOut(string productCode)
        {
            throw new NotImplementedException("#16");
        }

        /// <summary>
        /// Whether the product's seat count is in grace.
        /// </summary>
        public bool GetIsProductVolumeInGrace(string productCode)
        {
            throw new NotImplementedException("#16");
        }

        /// <summary>
        /// Whether the product's seat count is within legal use.
        /// </summary>
        public bool GetIsProductVolumeInLegalUsage(string productCode)
        {
            throw new NotImplementedException("#16");
        }

        /// <summary>
        /// Whether the product's key is in the abused state.
        /// </summary>
        public bool GetIsInAbusedState(string productCode)
        {
            throw new NotImplementedException("#16");
        }

        /// <summary>
        /// Whether the product's key is in the enabled state.
        /// </summary>
        public bool GetIsInEnabledState(string productCode)
        {
            throw new NotImplementedException("#16");
        }

        /// <summary>
        /// Whether the product's key is still active (not abused or disabled).
        /// </summary>
        public bool GetIsKeyActive(string productCode)
        {
            throw new NotImplementedException("#16");
        }
    }
}
