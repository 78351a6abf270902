namespace SC.Common.SCHelper
{
    /// <summary>
    /// The licensed products. Also a SOAP parameter and the key of the licence dictionaries.
    /// </summary>
    public enum LicenseTypeEnum
    {
        /// <summary>
        /// The anti-malware product (SOLSALIX agents).
        /// </summary>
        DrabeRia3 = 0,

        /// <summary>
        /// The anti-exploit product (MBAE agents).
        /// </summary>
        DrabeRiaAntiExploit = 1,

        /// <summary>
        /// The RAPID product (MELRETRO agents).
        /// </summary>
        DrabeRiaRAPID = 2
    }
}
