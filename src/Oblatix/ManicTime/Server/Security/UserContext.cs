using System.Reactive.Disposables;
using Oblatix.ManicTime.Shared.AppSettings;
using Oblatix.ManicTime.Shared.Users;

namespace Oblatix.ManicTime.Server.Security;

/// <summary>
/// The user a piece of work runs for, with what the user may do and the user's settings scope.
/// </summary>
public record UserContext(ServerUser User, AuthorizationToken AuthorizationToken, SettingsScope SettingsScope);

public interface IUserContextScopeFactory
{
    /// <summary>
    /// Makes the context current for the calling flow until the scope is disposed.
    /// </summary>
    IDisposable Create(UserContext userContext);
}

public interface IUserAccessor
{
    /// <summary>
    /// The current context's user, null outside a context.
    /// </summary>
    ServerUser User { get; }
}

public interface IAuthorizationTokenAccessor
{
    AuthorizationToken Token { get; }
}

/// <summary>
/// Keeps the current user context in an async-local value.
/// </summary>
public class UserContextAccessor : IUserContextScopeFactory, IUserAccessor, IAuthorizationTokenAccessor
{
    private static readonly AsyncLocal<UserContext?> Current = new();

    public ServerUser User => Current.Value?.User!;

    public AuthorizationToken Token => Current.Value?.AuthorizationToken ?? AuthorizationToken.NotSet;

    public IDisposable Create(UserContext userContext)
    {
        var previous = Current.Value;
        Current.Value = userContext;
        return Disposable.Create(() => Current.Value = previous);
    }
}
