/*
 * Looks up users by type and key, creates missing ones, and works out which operations each user
 * may perform. Get-or-create holds a per-user lock across the lookup and save, so concurrent calls
 * for the same user run one at a time. The bulk add runs get-or-create once per source, in order.
 */
using System.Diagnostics.CodeAnalysis;
using Oblatix.ManicTime.Shared;
using Oblatix.ManicTime.Shared.AppSettings;
using Oblatix.ManicTime.Shared.Profiling;
using Oblatix.ManicTime.Shared.Users;

namespace Oblatix.ManicTime.Server.Users;

public partial class UserService : IUserService
{
    [SuppressMessage ("Design", "CA1031: Do not catch general exception types", Justification = "<Pending>")]
    public async Task<Dictionary<int, IReadOnlySet<ServerUserOperation>>> GetAllowedUserOperationsRangeForUsers (
        IEnumerable<ServerUser> users, int currentUserId, CancellationToken cancellationToken)
    {
        var appSettingsSnapshot = _globalAppSettings.GetSnapshot();
        var authenticationType = appSettingsSnapshot.AuthenticationType();

        // The result of IsNewUserCreationLimitExceeded goes to the operations builder unchanged,
        // so every user in this call is judged against the same license state.
        var isUserCountBelowLicenseLimit = await IsNewUserCreationLimitExceeded (cancellationToken).ConfigureAwait (false);

        var usersOperationBuilder = new UsersAllowedOperationsBuilder (
            new UserAllowedOperationsBuilder (authenticationType, currentUserId, isUserCountBelowLicenseLimit));

        // Build runs once per user; ToDictionary throws if two users share a UserId.
        return users.ToDictionary (a => a.UserId, usersOperationBuilder.Build);
    }

    [SuppressMessage ("Design", "CA1031: Do not catch general exception types", Justification = "<Pending>")]
    public async Task<ServerUser> GetAsyncInternal (IUserSource userSource, CancellationToken cancellationToken)
    {
        using var profile = Profiler.Task ($"{nameof (UserService)}.{nameof (GetAsync)}");

        var dbQuery = UserDatabaseQuery.All.WithUserTypeAndKey (userSource.UserType, userSource.UserKey);

        var serverUsers = await _userDatabase.GetAsync (dbQuery, cancellationToken).ConfigureAwait (false);

        // SingleOrDefault returns null when nothing matches and throws if more than one stored
        // user has this type and key.
        return serverUsers.SingleOrDefault();
    }

    [SuppressMessage ("Design", "CA1031: Do not catch general exception types", Justification = "<Pending>")]
    public async Task<GetOrCreateUserResult> GetOrCreateUserAsyncInternal (IUserSource userSource,
        CancellationToken cancellationToken)
    {
        using var profile = Profiler.Task ($"{nameof (UserService)}.{nameof (GetOrCreateUserAsync)}");

        // The lock key is the formatted type and key. Holding it until the method returns keeps
        // two concurrent calls from both finding no user and both inserting one.
        using var userLock = await _getOrCreateUserLock.LockAsync (UserTypeAndKey.Format (userSource.UserType, userSource.UserKey),
                cancellationToken)
            .ConfigureAwait (false);

        var dbQuery = UserDatabaseQuery.All.WithUserTypeAndKey (userSource.UserType, userSource.UserKey);

        var serverUsers = await _userDatabase.GetAsync (dbQuery, cancellationToken).ConfigureAwait (false);

        var serverUser = serverUsers.SingleOrDefault();

        if (serverUser == null)
        {
            // The exact-type check means only a plain ManicTimeUser is created on demand; any
            // other source, including a subclass, gets UserNotFoundException instead.
            if (userSource.GetType() != typeof (ManicTimeUser))
            {
                throw new UserNotFoundException();
            }

            using var _ = Profiler.Task ("CreateUser");

            // User details get a 10-second limit. If they are null, the user is created with an
            // empty name and a null email.
            var userDetails = await userSource.GetUserDetailsAsync (TimeSpan.FromSeconds (10), cancellationToken);

            serverUser = ServerUser.CreateNew (userSource.UserType, userSource.UserKey, userSource.Username ?? "",
                userDetails?.Name ?? "", userDetails?.Email);

            var isUserCountBelowLicenseLimit = await IsNewUserCreationLimitExceeded (cancellationToken).ConfigureAwait (false);
            // When the limit check returns false, the new user is archived before its first save.
            if (!isUserCountBelowLicenseLimit)
            {
                serverUser = serverUser.Archive();
            }

            serverUser = await _userDatabase.SaveAsync (serverUser, cancellationToken).ConfigureAwait (false);

            // False in the result marks a newly created user; true below marks one that already
            // existed.
            return new GetOrCreateUserResult (serverUser, false);
        }

        // A null source username counts as empty, so a stored empty username is not re-saved for
        // it.
        if (serverUser.Username != (userSource.Username ?? ""))
        {
            serverUser = await _userDatabase.SaveAsync (
                    serverUser.Update (userSource.Username ?? "", serverUser.Name, serverUser.UserKey), cancellationToken)
                .ConfigureAwait (false);
        }

        return new GetOrCreateUserResult (serverUser, true);
    }

    [SuppressMessage ("Design", "CA1031: Do not catch general exception types", Justification = "<Pending>")]
    public async Task<ServerUser[]> AddOrRestoreUsersAsync (IEnumerable<IUserSource> userSources,
        CancellationToken cancellationToken)
    {
        using var profile = Profiler.Task (nameof (AddOrRestoreUsersAsync));

        var serverUsersToReturn = new List<ServerUser>();

        foreach (var userSource in userSources)
        {
            // Sources are processed one after another, and results keep input order. An exception
            // stops the loop, and nothing is returned for the sources that follow.
            var getOrCreateUserResult = await GetOrCreateUserAsync (userSource, cancellationToken).ConfigureAwait (false);

            serverUsersToReturn.Add (getOrCreateUserResult.ServerUser);
        }

        return serverUsersToReturn.ToArray();
    }
}
