/*
 * A user identity backed by a Windows account, keyed by its security identifier string. Details
 * such as display name and email come from an optional injected lookup function. That function
 * receives the identifier and a token that also expires after a caller-given timeout.
 */
using System.Diagnostics.CodeAnalysis;
using System.Runtime.Versioning;
using System.Security.Principal;
using Oblatix.ManicTime.Shared.Logging;
using Oblatix.ManicTime.Shared.Users;

namespace Oblatix.ManicTime.Server.Users;

/// <summary>
/// User backed by Windows account.
/// </summary>
[SupportedOSPlatform("windows")]
public class WindowsUser(string securityId, string username, Func<string, CancellationToken, Task<UserDetails>>? getUserDetailsBySidAsync = null) : IUserSource
{
    /// <summary>
    /// Null means details are never looked up, and GetUserDetailsAsync returns null.
    /// </summary>
    private readonly Func<string, CancellationToken, Task<UserDetails>>? _getUserDetailsBySidAsync = getUserDetailsBySidAsync;

    [SuppressMessage("Design", "CA1054:URI-like parameters should not be strings", Justification = "Used for storage")]
    public string UserKey { get; } = securityId;

    public string Username { get; } = username;

    public string UserType => "Windows";

    /// <summary>
    /// Create windows user from current windows identity.
    /// </summary>
    public static WindowsUser Create(WindowsIdentity windowsIdentity, Func<string, CancellationToken, Task<UserDetails>>? getUserDetailsBySidAsync = null)
    {
        // Anonymous identities have no SID, so they are rejected rather than given an empty key.
        if (windowsIdentity == null) throw new ArgumentNullException(nameof(windowsIdentity));
        if (windowsIdentity.User == null) throw new ArgumentException("Cannot create anonymous windows user.", nameof(windowsIdentity));
        return new WindowsUser(windowsIdentity.User.ToString(), windowsIdentity.Name, getUserDetailsBySidAsync);
    }

    public async Task<UserDetails?> GetUserDetailsAsync(TimeSpan timeout, CancellationToken cancellationToken)
    {
        // The linked source cancels on either the caller's token or the elapsed timeout, whichever
        // comes first.
        using var linkedCancellationTokenSource = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
        linkedCancellationTokenSource.CancelAfter(timeout);

        return _getUserDetailsBySidAsync != null
            ? await _getUserDetailsBySidAsync(UserKey, linkedCancellationTokenSource.Token)
            : null;
    }
}
