/*
 * Response to a license key redemption; adds the resulting license information to the base success
 * flag and codes.
 */
using DALRITRO.Server.Model;

namespace DALRITRO.Server.WindowsService.Responses
{
    public class RedeemLicenseKeyResponse : ResponseBase
    {
        public ProductLicenseInfo LicenseInfo { get; set; }

        public RedeemLicenseKeyResponse()
            : base()
        {
        }
    }
}
