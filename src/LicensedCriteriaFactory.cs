/*
 * Builds ReportOptions from a license key and a server identifier. It validates the key through
 * the shared provider using fixed settings XML, then splits the license name into a hash prefix,
 * an expiration date and an optional count. It returns null for an invalid key or when the prefix
 * does not match the server identifier's bucket.
 */
using System;
using Oblatix.ManicTime.Server.Licensing;
using Oblatix.ManicTime.Shared.AppSettings;

internal class LicensedCriteriaFactory : CriteriaFactory
{
	private readonly string settingsXml = StringTable.ywo(22499);

	private readonly LicenseKeyProvider licenseProvider;

	private readonly GlobalAppSettings appSettings;

	public LicensedCriteriaFactory(LicenseKeyProvider licenseProvider, GlobalAppSettings appSettings)
	{
		this.licenseProvider = licenseProvider;
		this.appSettings = appSettings;
	}

	public override ReportOptions Create(string serverIdentifier, string licenseKey)
	{
		// When present and later than the license date, this date replaces it for the expiry test
		// only. If it is null, the lifted comparison is false, so the license's own date is used.
		DateOnly? daysBeforeSoftExpirationConfigurationOverride = appSettings.GetSnapshot().Get<DateOnly>(StringTable.ywo(22608));
		ProductLicense license = licenseProvider.ValidateLicenseKey(settingsXml, licenseKey);
		if (license == null)
		{
			return null;
		}
		LicenseInfo info = new LicenseInfo(license.LicenseName);
		// Left-pads the bucket to three characters, so "7" becomes "007" and can be compared with
		// the first three characters of the name.
		if (info.Hash != CryptoUtil.HashToBucket(serverIdentifier).PadLeft(3, '0'))
		{
			return null;
		}
		// Expired means the effective date is before today. The options still carry the license's
		// own expiration date.
		return new((DateOnly?)((info.ExpirationDate < daysBeforeSoftExpirationConfigurationOverride) ? daysBeforeSoftExpirationConfigurationOverride : info.ExpirationDate) < DateOnly.FromDateTime(DateTime.Today), info.ExpirationDate, info.LicenseCount, LicenseKeyHashGenerator.GenerateHash(licenseKey));
	}

	private class LicenseInfo
	{
		private readonly string hash;

		private readonly DateOnly expirationDate;

		private readonly int? licenseCount;

		public string Hash => hash;

		public DateOnly ExpirationDate => expirationDate;

		public int? LicenseCount => licenseCount;

		/// <summary>
		/// Reads fixed positions: characters 0 to 2 are the hash, and characters 3 to 5 are a day
		/// offset from January 1 of a base year. A count is read only when the name has one
		/// particular length.
		/// </summary>
		public LicenseInfo(string licenseName)
		{
			hash = licenseName.Substring(0, 3);
			expirationDate = new DateOnly(ConstantSource.ywu(22), 1, 1).AddDays(DecodeDays(licenseName.Substring(3, 3)));
			licenseCount = ((licenseName.Length != ConstantSource.ywu(23)) ? ((int?)null) : new int?(DecodeCount(licenseName.Substring(ConstantSource.ywu(24), ConstantSource.ywu(19)))));
		}

		/// <summary>
		/// Treats the three decoded bytes as digits of a base-b number. With bytes d0, d1, d2 the
		/// result is d0*b*b + d1*b + d2, so at least three bytes are needed.
		/// </summary>
		private static int DecodeDays(string text)
		{
			byte[] array = HexDecoder.DecodeString(text);
			return array[0] * ConstantSource.ywu(3) * ConstantSource.ywu(3) + array[1] * ConstantSource.ywu(3) + array[2];
		}

		private static int DecodeCount(string text)
		{
			byte[] array = HexDecoder.DecodeString(text);
			return array[0] * ConstantSource.ywu(3) * ConstantSource.ywu(3) * ConstantSource.ywu(3) + array[1] * ConstantSource.ywu(3) * ConstantSource.ywu(3) + array[2] * ConstantSource.ywu(3) + array[3];
		}
	}
}
