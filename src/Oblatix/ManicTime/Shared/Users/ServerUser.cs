/*
 * Holds one users-table row as an immutable record whose methods each return a copy with some
 * fields changed, leaving the original untouched; UserDatabase.SaveAsync stores such a copy. A new
 * user starts with UserId 0 and Active status, and it gets an id only when it is first saved.
 * Lock, Unlock and the password-reset methods move the login secrets between states, and these
 * methods set or clear the reset secret and its date together.
 */
namespace Oblatix.ManicTime.Shared.Users;

/// <summary>
/// A user record of the users table. Every change returns a changed copy; saving is the database's
/// job.
/// </summary>
public record ServerUser
{
    /// <summary>
    /// Stored in the status column; Deactivate sets 0, and no method here sets 1 again.
    /// </summary>
    public const int ActiveStatus = 1;
    public const int DeactivatedStatus = 0;

    public int UserId { get; init; }
    public string UserType { get; init; } = "";
    public string UserKey { get; init; } = "";
    public string? Username { get; init; }
    public string? DisplayName { get; init; }
    /// <summary>
    /// Only an alias of DisplayName; it has no column of its own.
    /// </summary>
    public string? Name => DisplayName;
    public string? Email { get; init; }
    public string? Password { get; init; }
    public string? Token { get; init; }
    public string? CookieSecret { get; init; }
    public string? LockSecret { get; init; }
    public string? PasswordResetSecret { get; init; }
    public DateTime? PasswordResetDate { get; init; }
    public string? MailError { get; init; }
    public int Status { get; init; } = ActiveStatus;
    public int? PrimaryTeamId { get; init; }
    public bool Archived { get; init; }
    public bool Deleted { get; init; }

    public static ServerUser CreateNew(string userType, string userKey, string username, string? displayName, string? email)
    {
        // Every other field keeps its default, so the user is active, unsaved (UserId 0) and has
        // no secrets.
        return new ServerUser { UserType = userType, UserKey = userKey, Username = username, DisplayName = displayName, Email = email };
    }

    public static ServerUser CreateNew(string userType, string userKey, string? username, string? displayName, string? email,
        string? password, string? token, string? cookieSecret, string? lockSecret, int status, string? mailError)
    {
        // Username passes through unchecked, so a null here is kept as a null username.
        return CreateNew(userType, userKey, username!, displayName, email) with
        {
            Password = password, Token = token, CookieSecret = cookieSecret, LockSecret = lockSecret, Status = status, MailError = mailError,
        };
    }

    /// <summary>
    /// Keeps the current Email, unlike the four-argument form, which overwrites it even with null.
    /// </summary>
    public ServerUser Update(string username, string? displayName, string userKey) => Update(username, displayName, userKey, Email);

    public ServerUser Update(string username, string? displayName, string userKey, string? email)
    {
        return this with { Username = username, DisplayName = displayName, UserKey = userKey, Email = email };
    }

    /// <summary>
    /// Only marks the record; UserDatabase.DeleteAsync is what removes the row.
    /// </summary>
    public ServerUser Delete() => this with { Deleted = true };

    public ServerUser Archive() => this with { Archived = true };

    public ServerUser Deactivate() => this with { Status = DeactivatedStatus };

    public ServerUser Lock(string lockSecret) => this with { LockSecret = lockSecret };

    /// <summary>
    /// Clearing LockSecret unlocks the user; the password, token and cookie secret are replaced in
    /// the same copy.
    /// </summary>
    public ServerUser Unlock(string password, string token, string cookieSecret)
    {
        return this with { Password = password, Token = token, CookieSecret = cookieSecret, LockSecret = null };
    }

    /// <summary>
    /// Same result as ResetPasswordHard: new secrets, with any pending reset secret and its date
    /// cleared.
    /// </summary>
    public ServerUser ResetPassword(string password, string token, string cookieSecret) => ResetPasswordHard(password, token, cookieSecret);

    public ServerUser ResetPasswordHard(string password, string token, string cookieSecret)
    {
        return this with { Password = password, Token = token, CookieSecret = cookieSecret, PasswordResetSecret = null, PasswordResetDate = null };
    }

    public ServerUser ForgetPassword(string passwordResetSecret, DateTime passwordResetDate)
    {
        return this with { PasswordResetSecret = passwordResetSecret, PasswordResetDate = passwordResetDate };
    }

    public ServerUser RemoveResetPassword() => this with { PasswordResetSecret = null, PasswordResetDate = null };

    public ServerUser SetMailError(string? mailError) => this with { MailError = mailError };

    public ServerUser SetPrimaryTeamId(int? primaryTeamId) => this with { PrimaryTeamId = primaryTeamId };
}
