using Oblatix.ManicTime.Shared.Users;

namespace Oblatix.ManicTime.Server.Users;

public partial class UserService : IUserService
{
    /// <inheritdoc />
    public IUserSource CreateUserSource(string username, string? displayName = default, string? password = default,
        string? token = default, string? cookieSecret = default, string? lockSecret = default, string? passwordResetSecret = default)
    {
        return new ManicTimeUser(username, displayName, password, token, cookieSecret, lockSecret, passwordResetSecret);
    }
}
