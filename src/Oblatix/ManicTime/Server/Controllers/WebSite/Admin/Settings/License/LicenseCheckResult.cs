/*
 * Outcome of checking a license name and key: an error code, or on success the free-upgrade
 * expiration date and quantity. The static instances cover the fixed error outcomes.
 */
using System;

namespace Oblatix.ManicTime.Server.Controllers.WebSite.Admin.Settings.License
{
	public class LicenseCheckResult
	{
		public string ErrorMessage { get; }

		public DateTime? FreeUpgradeExpirationDate { get; }

		public int? Quantity { get; }

		public LicenseCheckResult(string errorMessage, DateTime? freeUpgradeExpirationDate, int? quantity)
		{
			ErrorMessage = errorMessage;
			FreeUpgradeExpirationDate = freeUpgradeExpirationDate;
			Quantity = quantity;
		}

		/// <summary>
		/// Null has no error and no data. The controller returns it when the caller lacks the
		/// EditSettings operation.
		/// </summary>
		public static LicenseCheckResult Null = new LicenseCheckResult(null, null, null);
		public static LicenseCheckResult InvalidLicenseKey = new LicenseCheckResult("Invalid", null, null);
		public static LicenseCheckResult Expired = new LicenseCheckResult("Expired", null, null);
		public static LicenseCheckResult SHA1NotSupported = new LicenseCheckResult("SHA1NotSupported", null, null);
	}
}
