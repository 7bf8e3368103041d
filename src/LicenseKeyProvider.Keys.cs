using System;
using System.ComponentModel;
using System.Security.Cryptography;
using System.Text;
using Oblatix.ManicTime.Server.Controllers.WebSite.Admin.Settings.License.Infralution;

/// <summary>
/// A licence key is the base-32 text of the key data followed by its RSA signature. The key data is
/// the variant (two bytes, little-endian) and the user data (UTF-8); the signature covers the
/// product key bytes followed by the key data, so a key checks only against its own settings.
/// </summary>
internal partial class LicenseKeyProvider
{
    internal static byte[] DeriveKeyBytes(string notes, int priority)
    {
        return SHA256.HashData(Encoding.UTF8.GetBytes(notes))[..priority];
    }

    protected virtual string ComposeLicenseKey(ReportSettings settings, byte[] keyBytes, byte[] userData, int variant)
    {
        byte[] data = [.. BitConverter.GetBytes(checked((ushort)variant)), .. userData];
        byte[] signature = CryptoUtil.SignData(settings.SigningProvider, [.. keyBytes, .. data]);
        return CryptoUtil.EncodeBytes([.. data, .. signature], EncodingKind.Base32);
    }

    protected virtual ProductLicense ParseLicenseKey(string licenseKey, LicenseContext context, Type type)
    {
        return ParseLicenseKey(licenseKey, context.UsageMode, designTime: false, out _);
    }

    /// <summary>
    /// Null for a key that does not check against the current settings; the usage key is the key's
    /// user data in clear text.
    /// </summary>
    protected virtual ProductLicense ParseLicenseKey(string licenseKey, LicenseUsageMode usageMode, bool designTime, out string clearTextUsageKey)
    {
        clearTextUsageKey = null;
        ReportSettings settings = currentSettings;
        if (string.IsNullOrWhiteSpace(licenseKey) || settings?.SigningProvider == null || settings.Notes == null || settings.PrimaryKey == null)
        {
            return null;
        }
        licenseKey = licenseKey.Trim();
        int signatureLength = settings.SigningProvider.KeySize / 8;
        byte[] keyData;
        try
        {
            keyData = CryptoUtil.DecodeText(licenseKey, EncodingKind.Base32);
        }
        catch (IndexOutOfRangeException)
        {
            // Fewer than two key characters.
            return null;
        }
        // Only the canonical text of the key data is accepted, so no character can change unseen.
        if (keyData.Length < signatureLength + 2 || CryptoUtil.EncodeBytes(keyData, EncodingKind.Base32) != licenseKey)
        {
            return null;
        }
        byte[] keyBytes = DeriveKeyBytes(settings.Notes, settings.Priority);
        byte[] data = keyData[..^signatureLength];
        try
        {
            if (!CryptoUtil.VerifySignature(settings.SigningProvider, PadKey(keyBytes), settings.PrimaryKey)
                || !CryptoUtil.VerifySignature(settings.SigningProvider, [.. keyBytes, .. data], keyData[^signatureLength..]))
            {
                return null;
            }
        }
        catch (CryptographicException ex)
        {
            throw new SHA1EncryptionNotSupportedException(ex.Message, ex);
        }
        clearTextUsageKey = Encoding.UTF8.GetString(data, 2, data.Length - 2);
        return new ProductLicense(licenseKey, BitConverter.ToUInt16(data, 0), clearTextUsageKey);
    }
}
