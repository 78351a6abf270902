/*
 * Holds constant collection endpoint addresses for client and license reporting.
 */
namespace DALRITRO.Server.WindowsService
{
    class AnalyticsUrl
    {
        public const string ClientUrl = "https://stats.example/v1/collection/client"; 
        public const string LicenseUrl = "https://stats.example/v1/collection/license";
    }
}
