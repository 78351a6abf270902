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
        /// The old licences of an install folder; none when it has no Validation.dat. The file is text (UTF-8), one
        /// licence a line: "licence type,ID,key,trial" (type: a LicenseTypeEnum name or number; trial: true or
        /// false); blank lines are skipped. A line not in that form throws FormatException.
        /// </summary>
        public static List<LicensePair> FromInstall(string installPath)
        {
            var licenses = new List<LicensePair>();
            string file = Path.Combine(installPath, "Validation.dat");
            if (!File.Exists(file))
            {
                return licenses;
            }
            foreach (string line in File.ReadAllLines(file))
            {
                if (line.Trim().Length == 0)
                {
                    continue;
                }
                string[] fields = line.Split(',');
                LicenseTypeEnum licenseType;
                bool isTrial;
                if (fields.Length != 4 || !Enum.TryParse(fields[0].Trim(), true, out licenseType) || !bool.TryParse(fields[3].Trim(), out isTrial))
                {
                    throw new FormatException(string.Format("Not a licence line of {0}: {1}", file, line));
                }
                licenses.Add(new LicensePair { LicenseType = licenseType, ID = fields[1].Trim(), Key = fields[2].Trim(), IsTrialLicense = isTrial });
            }
            return licenses;
        }
    }
}
