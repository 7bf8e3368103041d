using Microsoft.AspNetCore.Identity;

namespace Oblatix.ManicTime.Server.Security;

/// <summary>
/// Salted password hashes, made and checked by the framework's identity hasher.
/// </summary>
public class PasswordHasher
{
    private static readonly object AnyUser = new();
    private readonly PasswordHasher<object> _hasher = new();

    public string HashPassword(string password) => _hasher.HashPassword(AnyUser, password);

    public bool VerifyPassword(string hashedPassword, string password)
    {
        return _hasher.VerifyHashedPassword(AnyUser, hashedPassword, password) != PasswordVerificationResult.Failed;
    }
}

public class TokenGenerator
{
    public string Generate() => System.Buffers.Text.Base64Url.EncodeToString(System.Security.Cryptography.RandomNumberGenerator.GetBytes(32));
}
