using System;
using System.Globalization;
using System.IO;
using System.Security.Cryptography;
using System.Xml;

/// <summary>
/// The settings of a product's licence keys: its name, the notes and priority that the product key
/// bytes are derived from, the signatures of those bytes, and the RSA key that signs licence keys
/// (its public part alone verifies them).
/// </summary>
internal class ReportSettings
{
    public string Name { get; set; }

    public string Notes { get; set; }

    public int Priority { get; set; }

    public byte[] PrimaryKey { get; set; }

    public byte[] SecondaryKey { get; set; }

    public RSACryptoServiceProvider SigningProvider { get; set; }

    /// <summary>
    /// Reads &lt;ReportSettings&gt; with Name, Notes, Priority, PrimaryKey, SecondaryKey (base 64)
    /// and the RSA key as SigningKey. A text that does not load is traced, as a key file that
    /// cannot be read is, and leaves no signing key, so no licence key checks against it.
    /// </summary>
    public void LoadFromXml(string settingsXml)
    {
        try
        {
            using var reader = XmlReader.Create(new StringReader(settingsXml));
            reader.ReadStartElement("ReportSettings");
            Name = reader.ReadElementString("Name");
            Notes = reader.ReadElementString("Notes");
            Priority = int.Parse(reader.ReadElementString("Priority"), CultureInfo.InvariantCulture);
            PrimaryKey = CryptoUtil.ReadNamedBase64Element(reader, "PrimaryKey");
            SecondaryKey = CryptoUtil.ReadNamedBase64Element(reader, "SecondaryKey");
            var signingProvider = CryptoUtil.CreateRsaProvider();
            CryptoUtil.ReadRsaKey(signingProvider, reader, "SigningKey");
            SigningProvider = signingProvider;
        }
        catch (Exception ex) when (ex is XmlException or FormatException or CryptographicException or InvalidOperationException)
        {
            if (!CryptoUtil.TraceErrors)
                throw;
            string message = string.Format(LogMessages.ReadErrorFormat, ex.Message, nameof(ReportSettings));
            CryptoUtil.LogTrace(string.Format(LogMessages.ReadErrorTitle, Name ?? LogMessages.UnknownProduct), message);
        }
    }
}
