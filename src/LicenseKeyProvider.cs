/*
 * Finds, checks, stores and deletes product license keys, building on the framework's
 * LicenseProvider. A single static ReportSettings is shared by every instance: LoadSettings or
 * CurrentSettings replace it, error reporting reads it, and the overloads that take settings XML
 * load it before they validate. GetLicense looks first at the key saved in the license context and
 * falls back to a one-line key file under a license directory, passing each candidate to
 * ParseLicenseKey. Byte payloads are DES-encrypted and encoded to text through CryptoUtil, and
 * DecryptString reverses that.
 */
using System;
using System.ComponentModel;
using System.IO;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using Microsoft.Extensions.Logging;

internal partial class LicenseKeyProvider : LicenseProvider
{
	private const string KeyAlphabet = "23456789ABCDEFGHJKLMNPQRSTUVWXYZ";

	/// <summary>
	/// EncryptBytes, DecryptString and GenerateSigningKeys all use this key, so text encrypted with
	/// one key value cannot be decrypted with another.
	/// </summary>
	private static byte[] desKey = new byte[8] { 1, 2, 3, 4, 5, 6, 7, 8 };

	private static byte[] desIV = new byte[8] { 8, 7, 6, 5, 4, 3, 2, 1 };

	/// <summary>
	/// Static, so a LoadSettings call through any instance changes what every other instance sees.
	/// </summary>
	private static ReportSettings currentSettings;

	private readonly ILogger logger;

	public static ReportSettings CurrentSettings
	{
		get
		{
			return currentSettings;
		}
		set
		{
			currentSettings = value;
		}
	}

	public LicenseKeyProvider(ILoggerFactory loggerFactory)
	{
		logger = loggerFactory.CreateLogger(StringTable.ywo(22140));
	}

	/// <summary>
	/// The settings are assigned only after LoadFromXml returns, so if parsing throws, the previous
	/// settings stay in place.
	/// </summary>
	public static void LoadSettings(string settingsXml)
	{
		ReportSettings settings = new ReportSettings();
		settings.LoadFromXml(settingsXml);
		currentSettings = settings;
	}

	/// <summary>
	/// A null userData becomes empty and adds zero bytes. The key bytes come from Notes and
	/// Priority, which is why Notes must not be null.
	/// </summary>
	public virtual string GenerateLicenseKey(ReportSettings settings, string userData, int variant)
	{
		if (settings == null)
		{
			throw new ArgumentNullException(StringTable.ywo(22157));
		}
		if (settings.Notes == null)
		{
			throw new InvalidOperationException(StringTable.ywo(22146));
		}
		if (userData == null)
		{
			userData = "";
		}
		byte[] array = DeriveKeyBytes(settings.Notes, settings.Priority);
		byte[] bytes = Encoding.UTF8.GetBytes(userData);
		return ComposeLicenseKey(settings, array, bytes, variant);
	}

	/// <summary>
	/// Always parses in Runtime mode, whatever the current context is, and returns only the
	/// clear-text usage key, not the license.
	/// </summary>
	public virtual string GetUsageKey(string licenseKey)
	{
		string clearTextUsageKey = null;
		ParseLicenseKey(licenseKey, LicenseUsageMode.Runtime, designTime: false, out clearTextUsageKey);
		return clearTextUsageKey;
	}

	public virtual void SaveLicense(Type type, ProductLicense license)
	{
		if (license == null)
		{
			throw new ArgumentNullException(StringTable.ywo(22230));
		}
		string licenseKeyPath = GetLicenseFilePath(LicenseManager.CurrentContext, type);
		WriteKeyFile(licenseKeyPath, license.LicenseKey);
	}

	/// <summary>
	/// Writes the key file only when validation returns a license, so an invalid key writes nothing
	/// and gives null.
	/// </summary>
	public virtual ProductLicense SaveLicense(Type type, string licenseKey)
	{
		ProductLicense license = ValidateLicenseKey(licenseKey);
		if (license != null)
		{
			SaveLicense(type, license);
		}
		return license;
	}

	/// <summary>
	/// The file name is joined to the directory that is resolved with a null type, not to a
	/// per-type path.
	/// </summary>
	public virtual void SaveLicense(string fileName, ProductLicense license)
	{
		if (license == null)
		{
			throw new ArgumentNullException(StringTable.ywo(22222));
		}
		string text = GetLicenseDirectory(LicenseManager.CurrentContext, (Type)null);
		string licenseKeyPath = Path.Combine(text, fileName);
		WriteKeyFile(licenseKeyPath, license.LicenseKey);
	}

	public virtual ProductLicense SaveLicense(string fileName, string licenseKey)
	{
		ProductLicense license = ValidateLicenseKey(licenseKey);
		if (license != null)
		{
			SaveLicense(fileName, license);
		}
		return license;
	}

	/// <summary>
	/// Resolves the same path as SaveLicense(Type, ...), so it removes exactly the file that call
	/// wrote.
	/// </summary>
	public virtual void DeleteLicense(Type type)
	{
		string key = GetLicenseFilePath(LicenseManager.CurrentContext, type);
		CryptoUtil.DeleteFileQuietly(key);
	}

	public virtual void DeleteLicense(string fileName)
	{
		string text = GetLicenseDirectory(LicenseManager.CurrentContext, (Type)null);
		string key = Path.Combine(text, fileName);
		CryptoUtil.DeleteFileQuietly(key);
	}

	/// <summary>
	/// Parses under the usage mode of the current license context.
	/// </summary>
	public ProductLicense ValidateLicenseKey(string licenseKey)
	{
		string clearTextUsageKey = null;
		return ParseLicenseKey(licenseKey, LicenseManager.CurrentContext.UsageMode, designTime: false, out clearTextUsageKey);
	}

	/// <summary>
	/// Replaces the shared static settings before it validates, which affects later calls on every
	/// instance.
	/// </summary>
	public ProductLicense ValidateLicenseKey(string settingsXml, string licenseKey)
	{
		LoadSettings(settingsXml);
		return ValidateLicenseKey(licenseKey);
	}

	public virtual ProductLicense GetLicense(string fileName)
	{
		string text = GetLicenseDirectory(LicenseManager.CurrentContext, (Type)null);
		string path = Path.Combine(text, fileName);
		string licenseKey = ReadKeyFile(path);
		return ValidateLicenseKey(licenseKey);
	}

	public ProductLicense GetLicense(string settingsXml, string fileName)
	{
		LoadSettings(settingsXml);
		return GetLicense(fileName);
	}

	/// <summary>
	/// In design-time mode the saved key is skipped. Any exception from looking up or parsing the
	/// saved key is swallowed, so the key file is still tried. LicenseException is raised only when
	/// both sources fail and allowExceptions is true.
	/// </summary>
	public override License GetLicense(LicenseContext context, Type type, object instance, bool allowExceptions)
	{
		ProductLicense license = null;
		if (context.UsageMode != LicenseUsageMode.Designtime)
		{
			try
			{
				string savedLicenseKey = context.GetSavedLicenseKey(type, null);
				license = ParseLicenseKey(savedLicenseKey, context, type);
			}
			catch
			{
			}
		}
		if (license == null)
		{
			string licenseKey = ReadKeyFile(GetLicenseFilePath(context, type));
			license = ParseLicenseKey(licenseKey, context, type);
		}
		if (license == null && allowExceptions)
		{
			throw new LicenseException(type, instance, StringTable.ywo(22214));
		}
		return license;
	}

	[Obsolete("LicenseUtilities.GetSavedLicenseKey is obsolete on .net 5")]
	public virtual ProductLicense GetLicense(LicenseContext context, Assembly assembly, Type type)
	{
		if (assembly == null)
		{
			return null;
		}
		string licenseKey = CryptoUtil.LookupEmbeddedSetting(assembly, type);
		return ParseLicenseKey(licenseKey, context, type);
	}

	/// <summary>
	/// DES.Create defaults to CBC mode with PKCS7 padding, so the output is rounded up to whole
	/// 8-byte blocks. For example, 10 input bytes give 16 encrypted bytes before encoding.
	/// </summary>
	protected internal virtual string EncryptBytes(byte[] data, EncodingKind encoding)
	{
		DES dES = DES.Create();
		dES.Key = desKey;
		dES.IV = desIV;
		byte[] encrypted = dES.CreateEncryptor().TransformFinalBlock(data, 0, data.Length);
		return CryptoUtil.EncodeBytes(encrypted, encoding);
	}

	/// <summary>
	/// The encoding kind must match the one passed to EncryptBytes, or the decoded bytes will not
	/// decrypt.
	/// </summary>
	protected internal virtual byte[] DecryptString(string text, EncodingKind encoding)
	{
		byte[] array = CryptoUtil.DecodeText(text, encoding);
		DES dES = DES.Create();
		dES.Key = desKey;
		dES.IV = desIV;
		return dES.CreateDecryptor().TransformFinalBlock(array, 0, array.Length);
	}

	/// <summary>
	/// Only an array of exactly 7 bytes is widened: it is copied to the front of a new zero-filled
	/// array. Any other length is returned as the same array.
	/// </summary>
	private static byte[] PadKey(byte[] key)
	{
		if (key.Length == 7)
		{
			byte[] array = new byte[CryptoUtil.PassThrough(8)];
			Array.Copy(key, 0, array, 0, key.Length);
			return array;
		}
		return key;
	}

	/// <summary>
	/// Signs the padded key bytes as PrimaryKey. It then uses their first 7 bytes as the IV,
	/// encrypts them with desKey, keeps the first Priority bytes, pads those and signs them as
	/// SecondaryKey. The derived bytes must be at least 7 long, and Priority must not exceed the
	/// encrypted length.
	/// </summary>
	internal static void GenerateSigningKeys(ReportSettings settings)
	{
		byte[] array = PadKey(DeriveKeyBytes(settings.Notes, settings.Priority));
		settings.PrimaryKey = CryptoUtil.SignData(settings.SigningProvider, array);
		byte[] iV = new byte[CryptoUtil.PassThrough(8)];
		Array.Copy(array, 0, iV, 0, 7);
		DES dES = DES.Create();
		dES.Key = desKey;
		dES.IV = iV;
		byte[] array3 = dES.CreateEncryptor().TransformFinalBlock(array, 0, array.Length);
		byte[] array4 = new byte[CryptoUtil.PassThrough(settings.Priority)];
		Array.Copy(array3, 0, array4, 0, settings.Priority);
		array4 = PadKey(array4);
		settings.SecondaryKey = CryptoUtil.SignData(settings.SigningProvider, array4);
	}

	/// <summary>
	/// Returns only the first line of the file, or null if the file does not exist. When
	/// TraceErrors is set, a failure is reported and null is returned; otherwise the exception is
	/// rethrown.
	/// </summary>
	protected virtual string ReadKeyFile(string path)
	{
		StreamReader streamReader = null;
		string result = null;
		try
		{
			if (File.Exists(path))
			{
				Stream stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read);
				streamReader = new StreamReader(stream);
				result = streamReader.ReadLine();
				streamReader.Close();
			}
		}
		catch (Exception ex)
		{
			if (CryptoUtil.TraceErrors)
			{
				string message = string.Format(LogMessages.ReadErrorFormat, ex.Message, path);
				ReportError(LogMessages.ReadErrorTitle, message);
			}
			else
			{
				throw;
			}
		}
		return result;
	}

	/// <summary>
	/// Creates a missing directory first. FileMode.Create truncates an existing key file, and
	/// FileShare.None blocks other readers while it writes. Errors follow the same TraceErrors
	/// choice as ReadKeyFile.
	/// </summary>
	protected virtual void WriteKeyFile(string path, string licenseKey)
	{
		StreamWriter streamWriter = null;
		Stream stream = null;
		try
		{
			string directoryName = Path.GetDirectoryName(path);
			if (!Directory.Exists(directoryName))
			{
				Directory.CreateDirectory(directoryName);
			}
			stream = new FileStream(path, FileMode.Create, FileAccess.Write, FileShare.None);
			streamWriter = new StreamWriter(stream);
			streamWriter.WriteLine(licenseKey);
			streamWriter.Close();
		}
		catch (Exception ex)
		{
			if (CryptoUtil.TraceErrors)
			{
				string text = string.Format(LogMessages.WriteErrorFormat, ex.Message, path);
				ReportError(LogMessages.WriteErrorTitle, text);
			}
			else
			{
				throw;
			}
		}
	}

	protected virtual string GetLicenseDirectory(LicenseContext context, Type type)
	{
		return CryptoUtil.GetLicenseDirectory(context, type);
	}

	/// <summary>
	/// Reads type.FullName, so type must not be null here.
	/// </summary>
	protected virtual string GetLicenseFilePath(LicenseContext context, Type type)
	{
		string arg = GetLicenseDirectory(context, type);
		return string.Format(StringTable.ywo(22511), arg, type.FullName);
	}

	/// <summary>
	/// Fills the title format with the current settings' Name, or with the fallback product name
	/// when no settings are loaded.
	/// </summary>
	protected virtual void ReportError(string titleFormat, string message)
	{
		string arg = ((currentSettings != null) ? currentSettings.Name : LogMessages.UnknownProduct);
		string title = string.Format(titleFormat, arg);
		CryptoUtil.LogTrace(title, message);
	}
}
