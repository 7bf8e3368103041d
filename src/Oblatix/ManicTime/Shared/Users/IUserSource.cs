using System.Net.Mail;
using Oblatix.ManicTime.Server.Users;

namespace Oblatix.ManicTime.Shared.Users;

/// <summary>
/// Where a user comes from: a user type and the key the user has within it.
/// </summary>
public interface IUserSource
{
    string UserType { get; }

    string UserKey { get; }

    string Username { get; }

    Task<UserDetails?> GetUserDetailsAsync(TimeSpan timeout, CancellationToken cancellationToken);
}

public record UserDetails(string? Name, string? Email);

/// <summary>
/// A local user, whose username is an e-mail address. PasswordResetDate is when a reset was asked
/// for, so it is set whenever a reset secret is given.
/// </summary>
public class ManicTimeUser(string username, string? displayName, string? password, string? token, string? cookieSecret, string? lockSecret, string? passwordResetSecret) : IUserSource
{
    public string UserType => "ManicTime";
    public string UserKey => Username.ToLower();
    public string Username { get; } = username;
    public string? DisplayName { get; } = displayName;
    public string? Password { get; } = password;
    public string? Token { get; } = token;
    public string? CookieSecret { get; } = cookieSecret;
    public string? LockSecret { get; } = lockSecret;
    public string? PasswordResetSecret { get; } = passwordResetSecret;
    public DateTime? PasswordResetDate { get; init; } = passwordResetSecret == null ? null : DateTime.UtcNow;

    public bool ValidateEmail() => MailAddress.TryCreate(Username, out var address) && address.Address == Username;

    public Task<UserDetails?> GetUserDetailsAsync(TimeSpan timeout, CancellationToken cancellationToken)
    {
        return Task.FromResult<UserDetails?>(new UserDetails(DisplayName ?? Username, ValidateEmail() ? Username : null));
    }
}

public interface IWindowsUserFinder
{
    WindowsUser? Find(string username);

    WindowsUser? FindBySecurityId(string securityIdentifier);
}

public class UserNotFoundException() : Oblatix.ManicTime.Server.NotFoundException("User not found.");

public static class UserTypeAndKey
{
    public static string Format(string userType, string userKey) => userType + ":" + userKey;
}

/// <summary>
/// Existed is false when the user was created by the call.
/// </summary>
public record GetOrCreateUserResult(ServerUser ServerUser, bool Existed);

public enum ServerUserOperation
{
    SendMailWithTemporaryPassword,
    ApplyPasswordReset,
    ActivateDeactivateUser,
    DeleteUser,
}
