/*
 * Renames users whose usernames collide when case is ignored, and resets a user's password either
 * after checking a stored reset secret or without any check. The rename pass loads every user,
 * groups them by name, keeps one user per group and saves each other user under a suffixed name.
 * Both reset methods follow the same steps: check the inputs, find a single user by type and key,
 * hash the new password, encrypt the token and cookie secret, then save. All three methods read
 * and write through the same user database.
 */
using System.Runtime.CompilerServices;
using System;
using System.Threading.Tasks;
using Autofac;
using Oblatix.ManicTime.Server.Settings;
using Oblatix.ManicTime.Shared.AppSettings;
using Oblatix.ManicTime.Shared.Logging;
using Oblatix.ManicTime.Shared.Profiling;
using Oblatix.ManicTime.Shared.Users;

namespace Oblatix.ManicTime.Server.Users;

public partial class UserService : IUserService
{
    public async Task RenameDuplicateUsernamesInternalAsync(CancellationToken cancellationToken)
    {
        using var _ = Profiler.Task("UserService.RenameDuplicateUsernames");
        ServerUser[] users = await _userDatabase.GetAllUsersAsync(cancellationToken)
            .ConfigureAwait(false);
        // Users with a null username are skipped, and only groups with more than one user are
        // kept. For example, "Ann", "ann" and "Bob" give one group keyed "Ann", the first casing
        // seen, holding two users.
        var duplicates = users.Where(u => u.Username is not null)
            .GroupBy(u => u.Username!, StringComparer.OrdinalIgnoreCase)
            .ToDictionary(g => g.Key, g => g.ToArray())
            .Where(d => d.Value.Length > 1);
        foreach (var (username, names) in duplicates)
        {
            // The comparison with "Windows" is ordinal and case-sensitive, so any other value
            // skips the Windows lookup. The lookup uses the group key, not each stored name.
            WindowsUser? windowsUser = _globalAppSettings.GetSnapshot()
                .AuthenticationType() != "Windows"
                    ? null
                    : _windowsUserFinder.Find(username);
            // Case matters here although grouping ignores case: a Windows username that differs
            // only in case from every stored name falls back to names[0], which also happens when
            // no Windows user is found or another sign-in type is active. Of several exact matches
            // the first is kept.
            ServerUser activeUser = windowsUser is not null
                ? names.FirstOrDefault(n => n.Username == windowsUser.Username) ?? names[0]
                : names[0];
            // Each new name is built from that user's own username. For example, "ann" and "ANN"
            // left over in a group become "ann_old" and "ANN_old1".
            var counter = 0;
            foreach (ServerUser user in names.Where(n => n != activeUser))
            {
                var newName = user.Username + "_old" + (counter == 0 ? "" : counter.ToString());
                // The saves run one after another. A failure or cancellation stops the remaining
                // renames, and renames already saved stay in place.
                await _userDatabase.SaveAsync(
                        user.Update(username: newName, user.DisplayName, user.UserKey),
                        cancellationToken)
                    .ConfigureAwait(false);
                ApplicationLog.WriteInfo(
                    $"User with id {user.UserId} renamed from {user.Username} to {newName}.");
                counter++;
            }
        }
    }

    public async Task<ServerUser?> ResetPasswordAsync(ManicTimeUser manicTimeUser,
        CancellationToken cancellationToken)
    {
        using var _ = Profiler.Task("UserService.ResetPasswordAsync");
        // A missing field throws here instead of returning null, so callers can tell bad input
        // apart from a failed reset.
        if (string.IsNullOrEmpty(manicTimeUser.PasswordResetSecret)
            || string.IsNullOrEmpty(manicTimeUser.Password)
            || string.IsNullOrEmpty(manicTimeUser.Token)
            || string.IsNullOrEmpty(manicTimeUser.CookieSecret))
        {
            throw new ArgumentException("ResetPassword arguments are missing.");
        }

        // SingleOrDefault gives null when no user matches and throws if more than one user
        // matches.
        ServerUser? user = (await _userDatabase
                .GetAsync(
                    UserDatabaseQuery.All.WithUserTypeAndKey(manicTimeUser.UserType,
                        manicTimeUser.UserKey),
                    cancellationToken)
                .ConfigureAwait(false))
            .SingleOrDefault();
        // Null is returned when the user is missing, has no stored reset secret, or the decrypted
        // stored secret differs from the supplied one. In that case nothing is saved.
        if (user?.PasswordResetSecret is null
            || SecretHasher.Decrypt(user.PasswordResetSecret)
            != manicTimeUser.PasswordResetSecret)
        {
            return null;
        }

        var passwordHash = _passwordHasher.HashPassword(manicTimeUser.Password);
        var encryptedToken = SecretHasher.Encrypt(manicTimeUser.Token);
        var encryptedCookieSecret = SecretHasher.Encrypt(manicTimeUser.CookieSecret);
        ServerUser updatedUser = user.ResetPassword(passwordHash, encryptedToken,
            encryptedCookieSecret);
        // The result is the user as returned by the save, not the object built above.
        return await _userDatabase.SaveAsync(updatedUser, cancellationToken)
            .ConfigureAwait(false);
    }

    public async Task<ServerUser?> ResetPasswordHardAsync(ManicTimeUser manicTimeUser,
        CancellationToken cancellationToken)
    {
        using var _ = Profiler.Task("UserService.ResetPasswordHardAsync");
        // Unlike ResetPasswordAsync, no reset secret is required or compared, so finding the user
        // is the only check.
        if (string.IsNullOrEmpty(manicTimeUser.Password)
            || string.IsNullOrEmpty(manicTimeUser.Token)
            || string.IsNullOrEmpty(manicTimeUser.CookieSecret))
        {
            throw new ArgumentException("ResetPasswordHard arguments are missing.");
        }

        ServerUser? user = (await _userDatabase
                .GetAsync(
                    UserDatabaseQuery.All.WithUserTypeAndKey(manicTimeUser.UserType,
                        manicTimeUser.UserKey),
                    cancellationToken)
                .ConfigureAwait(false))
            .SingleOrDefault();
        if (user is null)
        {
            return null;
        }

        var passwordHash = _passwordHasher.HashPassword(manicTimeUser.Password);
        var encryptedToken = SecretHasher.Encrypt(manicTimeUser.Token);
        var encryptedCookieSecret = SecretHasher.Encrypt(manicTimeUser.CookieSecret);
        ServerUser updatedUser = user.ResetPasswordHard(passwordHash, encryptedToken,
            encryptedCookieSecret);
        return await _userDatabase.SaveAsync(updatedUser, cancellationToken)
            .ConfigureAwait(false);
    }
}
