using System;
using SC.Common.SCHelper;

namespace DALRITRO.Server.Business.Licensing
{
    /// <summary>
    /// Maps the licence types to the product codes the licence server uses.
    /// </summary>
    public static class ProductSettings
    {
        /// <summary>
        /// Product code of the licence type; null or empty when there is none.
        /// </summary>
        public static string GetProductCode(LicenseTypeEnum licenseType)
        {
            throw new NotImplementedException("#16");
        }

        /// <summary>
        /// Licence type of the product code, or null when there is none.
        /// </summary>
        public static LicenseTypeEnum? GetLicenseTypeEnum(string productCode)
        {
            throw new NotImplementedException("#16");
        }
    }
}
