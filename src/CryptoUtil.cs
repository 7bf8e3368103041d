/*
 * Static helpers for a key-and-data protection scheme: they turn bytes into text and back (Base32
 * with dashes between groups of four characters, hex with spaces, Base64 XML elements), write and
 * read RSA keys as XML, sign data with RSA over a SHA1 hash, wrap a symmetric key and IV with RSA,
 * and encrypt strings or whole hashtables symmetrically. EncodeBytes and DecodeText choose between
 * the Base32 and hex codecs, and each writer has a matching reader that expects the same layout
 * and order. The static flags TraceErrors and SkipDefaultRsa are shared state read by
 * DeleteFileQuietly and CreateRsaProvider. The rest covers string hashing, embedded-resource
 * lookup, license directory lookup and byte-array comparison.
 */
#define TRACE

using System;
using System.Collections;
using System.ComponentModel;
using System.Security.Cryptography;
using System.Text;
using System.IO;
using System.Reflection;
using System.Xml;
using System.Runtime.InteropServices;
using System.Globalization;

using DebugTrace = System.Diagnostics.Trace;

internal static partial class CryptoUtil
{
    /// <summary>
    /// When true, DeleteFileQuietly traces a failed delete; when false, it rethrows the exception.
    /// </summary>
    public static bool TraceErrors { get; set; } = true;

    /// <summary>
    /// When true, CreateRsaProvider goes straight to the machine-key-store provider.
    /// </summary>
    public static bool SkipDefaultRsa { get; set; } = false;

    private const string Chars = "23456789ABCDEFGHJKLMNPQRSTUVWXYZ";

    public static string HashToBucket(string s)
    {
        // A null input hashes to 0, so it lands in bucket "0".
        int hash = (s is null) ? 0 : ComputeStringHash(s);

        // The remainder keeps the sign of the hash, so it lies between -24 and 24, and Abs folds
        // it to 0 to 24. A hash of -53 gives -3 and then bucket "3".
        hash = Math.Abs(hash % 25);

        return hash.ToString(CultureInfo.InvariantCulture);
    }

    // keeps only the characters of sWanted, so separators and whitespace drop out of the input
    public static string RemoveCharacters(string sDirty, string sWanted)
    {
        // Other characters keep their order; an empty input gives an empty string.
        if (sDirty is null)
        {
            return null;
        }
        StringBuilder sb = new StringBuilder();

        for (int i = 0; i < sDirty.Length; i++)
        {
            char c = sDirty[i];
            if (sWanted.IndexOf(c) >= 0)
            {
                sb.Append(c);
            }
        }
        return sb.ToString();
    }

    public static byte[] ReadBase64Element(System.Xml.XmlReader r)
    {
        // Reads the text of the current element whatever its name and advances past it.
        string s = r.ReadElementString();
        return Convert.FromBase64String(RemoveCharacters(s, "=ABCDEFGHIJKLMNOPQRSTUVWXYZabcdefghijklmnopqrstuvwxyz0123456789+/"));
    }

    public static byte[] ReadNamedBase64Element(System.Xml.XmlReader r, string s)
    {
        // Unlike ReadBase64Element, this throws if the current element is not named s.
        string t = r.ReadElementString(s);
        return Convert.FromBase64String(CryptoUtil.RemoveCharacters(t, "=ABCDEFGHIJKLMNOPQRSTUVWXYZabcdefghijklmnopqrstuvwxyz0123456789+/"));
    }

    public static void WriteBase64Element(System.Xml.XmlWriter w, string s, byte[] data)
    {
        w.WriteElementString(s, Convert.ToBase64String(data));
    }

    public static void WriteRsaKey(RSACryptoServiceProvider rsa, System.Xml.XmlWriter w, string s, bool doWriteSensitiveData)
    {
        // Passing true exports the private parts too, which the provider must hold.
        RSAParameters p = rsa.ExportParameters(doWriteSensitiveData);
        w.WriteStartElement(s);
        // Modulus and Exponent are always written; the six private values follow only for
        // sensitive output. ReadRsaKey accepts them in any order.
        WriteBase64Element(w, "Modulus", p.Modulus);
        WriteBase64Element(w, "Exponent", p.Exponent);
        if (doWriteSensitiveData)
        {
            WriteBase64Element(w, "P", p.P);
            WriteBase64Element(w, "Q", p.Q);
            WriteBase64Element(w, "DP", p.DP);
            WriteBase64Element(w, "DQ", p.DQ);
            WriteBase64Element(w, "InverseQ", p.InverseQ);
            WriteBase64Element(w, "D", p.D);
        }
        w.WriteEndElement();
    }

    public static void ReadRsaKey(RSACryptoServiceProvider rsa, System.Xml.XmlReader reader, string name)
    {
        RSAParameters p = new RSAParameters();
        reader.ReadStartElement(name);
        // Reading stops at the first end tag. Fields absent from the XML stay null in p before
        // ImportParameters.
        while (reader.IsStartElement())
        {
            var elementName = reader.Name;
            if (elementName != null)
            {
                // Names are sorted by length and then by one character, so most of them need no
                // full string compare.
                switch (elementName.Length)
                {
                    case 1:
                        switch (elementName[0])
                        {
                            case 'D':
                                p.D = ReadBase64Element(reader);
                                // Inside the switch, continue moves on to the next element of the
                                // while loop, so only names that match no case reach the throw
                                // below.
                                continue;
                            case 'P':
                                p.P = ReadBase64Element(reader);
                                continue;
                            case 'Q':
                                p.Q = ReadBase64Element(reader);
                                continue;
                        }
                        break;
                    case 2:
                        // Two-character names are told apart by their second character only: 'P'
                        // selects DP and 'Q' selects DQ.
                        switch (elementName[1])
                        {
                            case 'P':
                                p.DP = ReadBase64Element(reader);
                                continue;
                            case 'Q':
                                p.DQ = ReadBase64Element(reader);
                                continue;
                        }
                        break;
                    case 7:
                        if (elementName == "Modulus")
                        {
                            p.Modulus = ReadBase64Element(reader);
                            continue;
                        }
                        break;
                    case 8:
                        switch (elementName[0])
                        {
                            case 'E':
                                if (elementName == "Exponent")
                                {
                                    p.Exponent = ReadBase64Element(reader);
                                    continue;
                                }
                                break;
                            case 'I':
                                if (elementName == "InverseQ")
                                {
                                    p.InverseQ = ReadBase64Element(reader);
                                    continue;
                                }
                                break;
                        }
                        break;
                }
            }
            // Any element name not handled above ends the read with this exception.
            throw (new InvalidOperationException(string.Format("Invalid XML RSA key. Key was: {0}", reader.Name)));
        }
        reader.ReadEndElement();
        rsa.ImportParameters(p);
    }

    public static string ToHexString(byte[] value)
    {
        StringBuilder hex = new StringBuilder();

        for (int i = 0; i < value.Length; i++)
        {
            // A space goes before every even byte index after the first, so {0x01,0x02,0x03}
            // becomes "0102 03".
            if ((i > 0) && ((i % 2) == 0))
            {
                hex.Append(" ");
            }

            hex.Append(value[i].ToString("x2", CultureInfo.InvariantCulture));
        }

        return (hex.ToString());
    }

    public static byte[] FromHexString(string s)
    {
        // Only characters in this set are kept; the result must have an even length and is parsed
        // two characters at a time.
        s = CryptoUtil.RemoveCharacters(s, "=ABCDEFGHIJKLMNOPQRSTUVWXYZabcefghijklmnopqrstuvwxyz0123456789+/ ");

        if (s == null || s.Length % 2 != 0)
        {
            throw (new FormatException("unexpected whitespace in key"));
        }

        // PassThrough returns its argument unchanged, so the array holds one byte for each
        // character pair.
        byte[] value = new byte[PassThrough(s.Length / 2)];

        for (int i = 0, j = 0; i < s.Length; i += 2, j++)
        {
            string sub = s.Substring(i, 2);
            value[j] = byte.Parse(sub, NumberStyles.AllowHexSpecifier, CultureInfo.InvariantCulture);
        }

        return value;
    }

    /// <summary>
    /// Converts an array of bytes to its Base-32 representation, in groups of four characters.
    /// </summary>
    /// <param name="input">
    /// An array of 8-bit bytes.
    /// </param>
    /// <returns>
    /// A string.
    /// </returns>
    public static string ToBase32String(byte[] input)
    {
        StringBuilder sb = new StringBuilder();
        // hi minus 5 is the bit offset where the next 5-bit group starts in the current byte, and
        // hi is the bit just past its end. Starting at 5 means the first group is bits 0 to 4 of
        // byte 0, so bits are taken from the low end of each byte first.
        int hi = 5;
        int currentByte = 0;
        byte index;

        while (currentByte < input.Length)
        {
            // The group runs past the current byte. Its top 13-hi bits come from the current byte,
            // shifted down, and the rest come from the low bits of the next byte.
            if (hi > 8)
            {
                index = (byte)(input[currentByte++] >> (hi - 5));
                if (currentByte != input.Length)
                {
                    // The byte cast drops what is shifted out, so for hi 10 only bits 0 and 1 of
                    // the next byte land in positions 3 and 4. At the end of the input those
                    // positions stay zero.
                    index = (byte)(((byte)(input[currentByte] << (16 - hi)) >> 3) | index);
                }
                hi -= 3;
            }
            else if (hi == 8)
            {
                // The group ends exactly at the end of the byte: its top five bits, and the
                // encoder moves on to the next byte.
                index = (byte)(input[currentByte++] >> 3);
                hi -= 3;
            }
            else
            {
                // The group fits inside the current byte. Shifting left by 8-hi and then right by
                // 3 isolates bits hi-5 to hi-1. For byte 0xFF the first group is 31 ('Z'), then
                // 0xFF>>5 gives 7 ('9'), so the output is "Z9".
                index = (byte)((byte)(input[currentByte] << (8 - hi)) >> 3);
                hi += 5;
            }

            sb.Append(Chars[index]);

            // A dash is added once the builder reaches lengths 4, 9, 14 and so on. That puts four
            // symbols in each group, and the dash is counted in the length.
            int groupLength = sb.Length + 1;
            if (groupLength > 0 && groupLength % 5 == 0)
            {
                sb.Append('-');
            }
        }

        // A dash added after a final full group would end the string, so it is removed.
        if (sb.Length > 0 && sb[sb.Length - 1] == '-')
        {
            sb.Remove(sb.Length - 1, 1);
        }

        return sb.ToString();
    }

    /// <summary>
    /// Converts a string from Base-32 back to it's normal byte array roots
    /// </summary>
    /// <param name="input">
    /// The string.
    /// </param>
    /// <returns>
    /// An array of bytes
    /// </returns>
    public static byte[] FromBase32String(string input)
    {
        // Dashes and any other characters outside Chars are dropped before decoding.
        input = CryptoUtil.RemoveCharacters(input, Chars);
        input = input.ToUpper();

        // The count rounds down, so leftover padding bits from the last symbol are discarded: 2
        // symbols give 1 byte and 4 symbols give 2 bytes.
        int numBytes = input.Length * 5 / 8;
        byte[] value = new byte[numBytes];

        if (input.Length < 3)
        {
            // Two symbols carry 10 bits. The first gives the low five bits and the second the next
            // five, so "Z9" gives 31 | (7 << 5) = 255.
            value[0] = (byte)(Chars.IndexOf(input[0]) | (Chars.IndexOf(input[1]) << 5));
            return value;
        }

        // The buffer starts with 10 bits. Each output byte takes the low 8 bits, then 5-bit
        // symbols are added above the remaining bits until there are at least 8 or the input runs
        // out.
        int bitBuffer = Chars.IndexOf(input[0]) | (Chars.IndexOf(input[1]) << 5);
        int bitsInBuffer = 10;
        int charIndex = 2;
        for (int count = 0; count < value.Length; count++)
        {
            value[count] = (byte)bitBuffer;
            bitBuffer >>= 8;
            bitsInBuffer -= 8;
            while (bitsInBuffer < 8 && charIndex < input.Length)
            {
                bitBuffer |= Chars.IndexOf(input[charIndex++]) << bitsInBuffer;
                bitsInBuffer += 5;
            }
        }

        return value;
    }

    internal static ushort ComputeChecksum(byte[] data)
    {
        unchecked
        {
            // Same multiply-by-33-and-xor step as ComputeStringHash, fed with bytes. The final
            // remainder by 10 keeps the sign of the hash before the cast.
            int hash = (int)3052448261;
            int ivalue;
            foreach (byte value in data)
            {
                ivalue = (int)value;
                hash = (hash << 5) + hash ^ ivalue;
            }

            // Compute the final hash of the numbers
            hash %= 10;
            return (ushort)hash;
        }
    }

    private static int ComputeStringHash(string value)
    {
        int hash = unchecked((int)3052448261);
        unchecked
        {
            int ivalue;
            for (int i = 0; i < value.Length; i++)
            {
                ivalue = (int)value[i];
                // Addition binds tighter than xor, so each step is hash*33 and then xor with the
                // character code. The unchecked block lets the value wrap on overflow.
                hash = ((hash << 5) + hash ^ ivalue);
            }
        }

        return hash;
    }

    public static string EncodeBytes(byte[] b, EncodingKind type)
    {
        // Any kind other than Base32 falls through to hex, here and in DecodeText.
        if (type == EncodingKind.Base32)
        {
            return CryptoUtil.ToBase32String(b);
        }
        else
        {
            return ToHexString(b);
        }
    }

    public static byte[] DecodeText(string s, EncodingKind type)
    {
        if (type == EncodingKind.Base32)
        {
            return CryptoUtil.FromBase32String(s);
        }
        else
        {
            return CryptoUtil.FromHexString(s);
        }
    }

    public static RSACryptoServiceProvider CreateRsaProvider()
    {
        RSACryptoServiceProvider rsaCryptoServiceProvider = null;

        if (!SkipDefaultRsa)
        {
            try
            {
                // A failure here is swallowed so that the machine-key-store path below is tried.
                rsaCryptoServiceProvider = new RSACryptoServiceProvider(512);
            }
            catch
            {
            }
        }

        if (rsaCryptoServiceProvider is null)
        {
            // The CspParameters path below is used only on Windows; elsewhere a provider that
            // could not be created is an error.
            if (!RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
            {
                throw new InvalidOperationException("Unexpected platform has been detected");
            }
            CspParameters cspParams = new CspParameters();
            cspParams.Flags = CspProviderFlags.UseMachineKeyStore;
            rsaCryptoServiceProvider = new RSACryptoServiceProvider(512, cspParams);
        }

        return rsaCryptoServiceProvider;
    }

    public static byte[] SignData(RSACryptoServiceProvider rsa, byte[] data)
    {
        SHA1 sha1 = SHA1.Create();

        byte[] hash = sha1.ComputeHash(data);

        // RSACryptoServiceProvider.SignHash treats a null algorithm identifier as SHA1, which
        // matches the hash above.
        return (rsa.SignHash(hash, null));
    }

    public static bool VerifySignature(RSACryptoServiceProvider rsa, byte[] data, byte[] signature)
    {
        SHA1 sha1 = SHA1.Create();

        byte[] hash = sha1.ComputeHash(data);

        // The data must be hashed the same way as in SignData for a valid signature to verify.
        return rsa.VerifyHash(hash, null, signature);
    }

    public static string ExportEncryptedKey(RSACryptoServiceProvider rsa, SymmetricAlgorithm sAlg)
    {
        var ms = new MemoryStream();

        // the size of the encrypted key and IV depends on the RSA key length,
        // so each is preceded by its length
        byte[] key = rsa.Encrypt(sAlg.Key, false);
        // Passing false selects PKCS#1 v1.5 padding. ImportEncryptedKey must decrypt with the same
        // setting and with the private half of this key.
        byte[] iv = rsa.Encrypt(sAlg.IV, false);

        int keyLength = key.Length;
        // The length prefixes are BitConverter output in the machine's byte order, so the reader
        // must use the same order.
        ms.Write(BitConverter.GetBytes(keyLength), 0, 4);
        ms.Write(key, 0, key.Length);

        int ivLength = iv.Length;
        ms.Write(BitConverter.GetBytes(ivLength), 0, 4);
        ms.Write(iv, 0, iv.Length);

        ms.Flush();

        return (Convert.ToBase64String(ms.ToArray()));
    }

    public static void ImportEncryptedKey(RSACryptoServiceProvider rsa, SymmetricAlgorithm sAlg, string s)
    {
        byte[] buffer = Convert.FromBase64String(s);
        byte[] p1 = null, p2 = null;

        // convert back
        MemoryStream ms = new MemoryStream(buffer);

        byte[] lbuf = new byte[4]; // length buffer

        // Reads the layout from ExportEncryptedKey in order: length and then bytes of the wrapped
        // key, then length and then bytes of the wrapped IV.
        ms.Read(lbuf, 0, (int)lbuf.Length);
        int chunk = BitConverter.ToInt32(lbuf, 0);
        p1 = new byte[chunk];
        ms.Read(p1, 0, (int)p1.Length);

        ms.Read(lbuf, 0, (int)lbuf.Length);
        chunk = BitConverter.ToInt32(lbuf, 0);
        p2 = new byte[chunk];
        ms.Read(p2, 0, (int)p2.Length);

        // The key is set before the IV because the key bytes come first in the buffer.
        sAlg.Key = rsa.Decrypt(p1, false);

        sAlg.IV = rsa.Decrypt(p2, false);
    }

    public static byte[] EncryptHashtable(SymmetricAlgorithm sAlg, Hashtable table)
    {
        byte[] buffer = null;

        // create encrypted stream for rest of strings
        using (var ms = new MemoryStream())
        {
            using (CryptoStream cs = new CryptoStream(ms, sAlg.CreateEncryptor(), CryptoStreamMode.Write))
            {
                using (var xtw = new XmlTextWriter(cs, Encoding.UTF8))
                {
                    // Isolate encrypted stream
                    xtw.WriteStartElement(LogMessages.EncryptedString);
                    foreach (DictionaryEntry dictionaryEntry in table)
                    {
                        // Each entry becomes an element named by its key text, so every key must
                        // form a valid XML name. The order follows Hashtable enumeration, which is
                        // not defined.
                        xtw.WriteElementString(dictionaryEntry.Key.ToString(), dictionaryEntry.Value.ToString());
                    }
                    xtw.WriteEndElement();
                    // Closing the writer and then the CryptoStream writes the final padded block
                    // into ms. ToArray must come after these calls to get the full ciphertext.
                    xtw.Close();
                    cs.Close();
                    ms.Flush();
                }

                buffer = ms.ToArray();
            }
        }

        return (buffer);
    }

    public static Hashtable DecryptHashtable(SymmetricAlgorithm sAlg, byte[] buffer)
    {
        var hashTable = new Hashtable();

        // convert back
        using (var ms = new MemoryStream(buffer))
        {
            using (CryptoStream cs = new CryptoStream(ms, sAlg.CreateDecryptor(), CryptoStreamMode.Read))
            {
                using (XmlTextReader tsr = new XmlTextReader(cs, XmlNodeType.Element, null))
                {
                    // DTDs are refused in the decrypted XML.
                    tsr.DtdProcessing = DtdProcessing.Prohibit;

                    // Read encrypted stream back from decryption
                    tsr.ReadStartElement(LogMessages.EncryptedString);
                    while (tsr.IsStartElement())
                    {
                        // The element name becomes the key and its text the value. A repeated name
                        // keeps the last value read. All values come back as strings.
                        hashTable[tsr.Name] = tsr.ReadElementString();
                    }
                    tsr.ReadEndElement();
                }
            }
        }
        return hashTable;
    }

    public static byte[] EncryptString(SymmetricAlgorithm sAlg, string s)
    {
        byte[] buffer = Encoding.UTF8.GetBytes(s);

        // TransformFinalBlock encrypts the whole buffer in one call, including the padding;
        // DecryptString reverses it with the same key, IV and settings.
        return (sAlg.CreateEncryptor().TransformFinalBlock(buffer, 0, buffer.Length));
    }

    public static string DecryptString(SymmetricAlgorithm sAlg, byte[] buffer)
    {
        byte[] plain = sAlg.CreateDecryptor().TransformFinalBlock(buffer, 0, buffer.Length);

        return (Encoding.UTF8.GetString(plain));
    }

    [Obsolete("BinaryFormatter is obsolete on .net 5")]
    internal static string LookupEmbeddedSetting(Assembly assembly, Type t)
    {
        string baseName = assembly.GetName().Name;
        // The resource is first looked up as the assembly name followed by CodeResourceMarker,
        // then with an underscore between the two.
        string resourceName = baseName + CodeResourceMarker;

        var oldResourceStream = assembly.GetManifestResourceStream(resourceName);

        if (oldResourceStream is null)
        {
            resourceName = baseName + "_" + CodeResourceMarker;
            oldResourceStream = assembly.GetManifestResourceStream(resourceName);
        }

        string val = null;

        if (oldResourceStream != null)
        {
            var oldObj = new System.Runtime.Serialization.Formatters.Binary.BinaryFormatter();

            // The stream must hold an object array whose second element is a Hashtable; any other
            // shape leaves val null.
            var deserialized = oldObj.Deserialize(oldResourceStream) as object[];

            if (deserialized != null)
            {
                var rTable = deserialized[1] as Hashtable;

                if (rTable != null)
                {
                    foreach (DictionaryEntry de in rTable)
                    {
                        string key = de.Key as string;


                        if (key != null)
                        {
                            key = key.Trim();

                            // The first trimmed key that starts with the type's full name wins;
                            // which one is first depends on Hashtable enumeration.
                            if (key.IndexOf(t.FullName) == 0)
                            {
                                val = de.Value as string;
                                break;
                            }
                        }
                    }
                }
            }
            oldResourceStream.Close();
        }
        return (val);
    }

    // if a file can't be deleted, the error is traced instead of thrown
    internal static void DeleteFileQuietly(string filename)
    {
        try
        {
            if (File.Exists(filename))
            {
                File.Delete(filename);
            }
        }
        catch (Exception ex)
        {
            if (!TraceErrors)
            {
                throw;
            }
            else
            {
                // The format receives the exception message as {0} and the file name as {1}.
                String debugMsg = String.Format(LogMessages.InvalidFileRemoval, ex.Message, filename);
                LogTrace(LogMessages.TraceSwitch, debugMsg);
            }
        }
    }

    internal static void LogTrace(string switchName, string msg)
    {
        // Nothing is written in an interactive session. The TRACE define at the top of the file
        // keeps the Trace call in the build.
        if (!Environment.UserInteractive)
        {
            DebugTrace.WriteLine(switchName + " Info: " + msg);
        }
    }

    internal static string GetLicenseDirectory(System.ComponentModel.LicenseContext ctxt, Type type)
    {
        string basepath = null;

        if (ctxt != null && type != null)
        {
            // At design time the license context may supply a type resolution service, which
            // reports where the type's assembly lives.
            var rts = (System.ComponentModel.Design.ITypeResolutionService)ctxt.GetService(typeof(System.ComponentModel.Design.ITypeResolutionService));
            if (rts != null)
            {
                basepath = rts.GetPathOfAssembly(type.Assembly.GetName());

                basepath = Path.GetDirectoryName(basepath);
            }
        }

        // Falls back when there is no context, no type, no service, or no path. With a type it
        // uses the folder of the assembly's Location; otherwise it uses the application base
        // directory.
        if (basepath is null)
        {
            if (type is null)
            {
                basepath = AppDomain.CurrentDomain.BaseDirectory;
            }
            else
            {
                basepath = Path.GetDirectoryName(type.Assembly.Location);
            }
        }
        return (basepath);
    }

    internal static int PassThrough(int hash)
    {
        return (hash);
    }

    internal static bool ArraysEqual(byte[] p1, byte[] p2)
    {
        // The same reference, including both null, counts as equal.
        if (p1 == p2)
        {
            return (true);
        }
        if (p1 is null || p2 is null)
        {
            return (false);
        }
        if (p1.Length != p2.Length)
        {
            return (false);
        }

        // The comparison stops at the first differing byte.
        for (int i = 0; i < p1.Length; i++)
        {
            if (p1[i] != p2[i])
            {
                return (false);
            }
        }
        return (true);
    }
}
