using System;
using System.Collections.Generic;
using System.IO;
using SC.Common.SCHelper;

namespace SC.Common.OldLicensing
{
    /// <summary>
    /// A licence of the product's old licensing scheme (its ID and key), as kept in an install's Validation.dat.
    /// </summary>
    public class LicensePair
    {
        public string ID { get; set; }
        public string Key { get; set; }
        public LicenseTypeEnum LicenseType { get; set; }
        public bool IsTrialLicense { get; set; }

        /// <summary>
        /// The old licences of an install folder; none when it has no Validation.dat.
        /// </summary>
        public static List<LicensePair> FromInstall(string installPath)
        {
            if (!File.Exists(Path.Combine(installPath, "Validation.dat")))
            {
                return new List<LicensePair>();
            }
            throw new NotImplementedException("#16");
        }
    }
}
