namespace DALRITRO.Server.Model
{
    /// <summary>
    /// The licence state of one product.
    /// </summary>
    public class ProductLicenseInfo
    {
        /// <summary>Product code.</summary>
        public string ProductCode { get; set; }

        /// <summary>The licence key.</summary>
        public string LicenseKeyValue { get; set; }

        /// <summary>Licence details from the licence service; cleared before it goes to the console.</summary>
        public LicenseKeyInfo LicenseInfo { get; set; }

        /// <summary>This machine's ID at the licence service.</summary>
        public string MachineID { get; set; }

        /// <summary>Seats used by this server's clients.</summary>
        public int LocalSeatCount { get; set; }

        /// <summary>Licensed.</summary>
        public bool IsLicensed { get; set; }

        /// <summary>On evaluation.</summary>
        public bool IsEval { get; set; }

        /// <summary>In the grace period.</summary>
        public bool IsGrace { get; set; }

        /// <summary>The licence data has not been refreshed for too long.</summary>
        public bool IsLicenseDataStale { get; set; }

        /// <summary>A key is stored, whatever its state.</summary>
        public bool HasKeyInAnyState { get; set; }
    }

    /// <summary>
    /// Licence details from the licence service.
    /// </summary>
    public class LicenseKeyInfo
    {
        /// <summary>The licence key.</summary>
        public string LicenseKeyValue { get; set; }
    }
}
