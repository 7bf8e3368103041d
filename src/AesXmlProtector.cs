/*
 * Encrypts and decrypts XML elements with AES, using a key and IV stored in static delegates that
 * every caller shares. SetKey and SetIv must both be called first, or EncryptXml and DecryptXml
 * throw. Encryption saves the element through a CryptoStream into memory. Decryption pushes the
 * ciphertext through a decrypting stream and then parses the plaintext.
 */
using System.Security.Cryptography;
using System.Xml.Linq;

internal static class AesXmlProtector
{
    private static Func<byte[]>? KeyProvider;
    private static Func<byte[]>? IvProvider;

    internal static void SetKey( byte[] key )
    {
        KeyProvider = () => key;
    }

    internal static void SetIv( byte[] iv )
    {
        IvProvider = () => iv;
    }

    public static byte[] EncryptXml( XElement element )
    {
        if ( KeyProvider == null || ( IvProvider == null ) )
            throw new InvalidOperationException( "Key and IV have to be specified before calling this method" );
       
        using var aes = Aes.Create();
        using var encryptor = aes.CreateEncryptor( KeyProvider(), IvProvider() );
        using var ms = new MemoryStream();
        // Disposing the CryptoStream before ms.ToArray writes the final padded block, so the bytes
        // are complete only after this block ends.
        using ( var cs = new CryptoStream( ms, encryptor, CryptoStreamMode.Write ) )
        {
            element.Save( cs );
        }

        return ms.ToArray();
    }
    public static XElement DecryptXml( byte[] content )
    {
        if ( KeyProvider == null || ( IvProvider == null ) )
            throw new InvalidOperationException( "Key and IV have to be specified before calling this method" );

        using var aes = Aes.Create();
        using var decryptor = aes.CreateDecryptor( KeyProvider(), IvProvider() );
        using var ms = new MemoryStream();
        using var cs = new CryptoStream( ms, decryptor, CryptoStreamMode.Write );
        cs.Write( content );
        // The last block is decrypted and unpadded here, so input with bad padding throws at this
        // point.
        cs.FlushFinalBlock();
        ms.Position = 0;
        return XElement.Load(ms);
    }
}
