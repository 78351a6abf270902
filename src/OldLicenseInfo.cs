/*
 * Migrates licenses from an earlier format when none exist in the current license store. It reads
 * the old licenses from the install folder, drops the trial ones, and redeems each under its
 * product code with the key written as "ID:Key". The old Validation.dat file is deleted only if
 * every license converts. Each failure is logged rather than thrown, so the caller always
 * continues.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

using SC.Common;
using SC.Common.OldLicensing;
using DALRITRO.Server.Business;
using DALRITRO.Server.Business.Licensing;

namespace DALRITRO.Server.WindowsService
{
	internal static class OldLicenseInfo
	{
		internal static void UpgradeLicenses()
		{
			var licenseManager = LicenseManager.CreateObject();

			#region Check if we even need to do this
			// A failure to read the current licenses is logged, and the upgrade goes ahead as if
			// none existed.
			try
			{
				var currentLicenses = licenseManager.GetAllProductLicenseInfo();
				foreach (var licenseType in currentLicenses.Keys)
				{
					var licenseInfo = currentLicenses[licenseType];
					if (licenseInfo != null && licenseInfo.HasKeyInAnyState)
					{
						// One product with a key in any state is enough to skip the whole
						// migration.
						return;
					}
				}
			}
			catch (Exception ex)
			{
				Logger.Instance.Error(ex, "Could not get current license information: {0}", ex);
			}
			#endregion

			var installPath = AppHelper.Path;
			List<LicensePair> oldLicenses = null;
			try
			{
				oldLicenses = LicensePair.FromInstall(installPath);
				Logger.Instance.Info("Got {0} old license{1}", oldLicenses.Count, (oldLicenses.Count == 1 ? "" : "s"));
				// Trial licenses are never migrated.
				oldLicenses = new List<LicensePair>(oldLicenses.Where(lp => !lp.IsTrialLicense));
				Logger.Instance.Info("{0} real old license{1} (not trial)", oldLicenses.Count, (oldLicenses.Count == 1 ? "" : "s"));
			}
			catch (Exception ex)
			{
				Logger.Instance.Error(ex, "There was a problem reading the old license data: {0}", ex);
			}

			// oldLicenses stays null if reading failed, and then nothing is upgraded or deleted.
			if (oldLicenses != null && oldLicenses.Count > 0)
			{
				Logger.Instance.Info("There are no current licenses. Upgrading old licenses.");

				// we do this because if there was a problem upgrading any of the licenses, we should leave the partial information there so the user can recover
				bool success = true;
				foreach (var oldLicense in oldLicenses)
				{
					string productCode = null;
					try
					{
						productCode = ProductSettings.GetProductCode(oldLicense.LicenseType);
						Logger.Instance.Info("Got product code \"{0}\" for old license type {1}", productCode, oldLicense.LicenseType);
					}
					catch (Exception ex)
					{
						Logger.Instance.Error(ex, "Could not get product code for old license type {0}: {1}", oldLicense.LicenseType, ex);
					}

					// A license whose type maps to no product code is skipped. It also clears
					// success, so Validation.dat is kept.
					if (string.IsNullOrEmpty(productCode))
					{
						Logger.Instance.Warn("Skipping license for unknown product {0}", oldLicense.LicenseType);
						success = false;
						continue;
					}

					// For example, ID "12" and key "ABC" become "12:ABC".
					var convertedKey = string.Format("{0}:{1}", oldLicense.ID, oldLicense.Key);

					try
					{
						licenseManager.SaveKeyAndRedeemProduct(productCode, convertedKey);
					}
					catch (Exception ex)
					{
						Logger.Instance.Error("Failed to redeem converted key for product {0}: {1}", productCode, ex);
						success = false;
					}
				}

				if (success)
				{
					var validationPath = Path.Combine(installPath, "Validation.dat");

					try
					{
						// A failed delete is only warned about; the converted licenses remain
						// redeemed.
						File.Delete(validationPath);
					}
					catch (Exception ex)
					{
						Logger.Instance.Warn("Could not delete old license file {0}: {1}", validationPath, ex);
					}
				}
			}
		}
	}
}
