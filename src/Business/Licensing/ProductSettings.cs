using System;
using System.Collections.Generic;
using SC.Common.SCHelper;

namespace DALRITRO.Server.Business.Licensing
{
    /// <summary>
    /// Maps the licence types to the product codes the licence server uses.
    /// </summary>
    public static class ProductSettings
    {
        private static readonly Dictionary<LicenseTypeEnum, string> ProductCodes = new Dictionary<LicenseTypeEnum, string>
        {
            { LicenseTypeEnum.DrabeRia3, "draberia-am" },
            { LicenseTypeEnum.DrabeRiaAntiExploit, "draberia-ae" },
            { LicenseTypeEnum.DrabeRiaRAPID, "draberia-rapid" }
        };

        /// <summary>
        /// Product code of the licence type; null when there is none.
        /// </summary>
        public static string GetProductCode(LicenseTypeEnum licenseType)
        {
            string productCode;
            return ProductCodes.TryGetValue(licenseType, out productCode) ? productCode : null;
        }

        /// <summary>
        /// Licence type of the product code (case-insensitive), or null when there is none.
        /// </summary>
        public static LicenseTypeEnum? GetLicenseTypeEnum(string productCode)
        {
            foreach (KeyValuePair<LicenseTypeEnum, string> pair in ProductCodes)
            {
                if (string.Equals(pair.Value, productCode, StringComparison.OrdinalIgnoreCase))
                {
                    return pair.Key;
                }
            }
            return null;
        }
    }
}
