using System.Buffers.Text;
using System.Security.Cryptography;
using System.Text;

namespace Oblatix.ManicTime.Shared.Users;

/// <summary>
/// One-way hashes and reversible encryption of user secrets. The key is set once at start.
/// </summary>
public static class SecretHasher
{
    private static byte[]? _key;

    public static void SetKey(byte[] key) => _key = key;

    public static string Hash(string secret) => Convert.ToBase64String(SHA256.HashData(Encoding.UTF8.GetBytes(secret)));

    /// <summary>
    /// The secret as it is kept: encrypted, so Decrypt gives it back.
    /// </summary>
    public static string GetSecret(string secret) => Encrypt(secret);

    public static string Encrypt(string value)
    {
        using var aes = Aes.Create();
        aes.Key = Key;
        var iv = RandomNumberGenerator.GetBytes(16);
        return Convert.ToBase64String([.. iv, .. aes.EncryptCbc(Encoding.UTF8.GetBytes(value), iv)]);
    }

    public static string Decrypt(string value)
    {
        var bytes = Convert.FromBase64String(value);
        using var aes = Aes.Create();
        aes.Key = Key;
        return Encoding.UTF8.GetString(aes.DecryptCbc(bytes.AsSpan(16), bytes.AsSpan(0, 16)));
    }

    /// <summary>
    /// The URL-safe form in which a stored secret is handed to the user.
    /// </summary>
    public static string Encode(string value) => Base64Url.EncodeToString(Encoding.UTF8.GetBytes(value));

    private static byte[] Key => _key ?? throw new InvalidOperationException("The secret key has to be set first.");
}
