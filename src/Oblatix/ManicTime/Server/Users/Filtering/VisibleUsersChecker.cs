/*
 * Decides which users the current user may see, optionally limited to a given list of user ids.
 * Some cases are settled before any database access: an empty list, multitenancy mode, or a
 * request for only the current user. Otherwise users are loaded, then returned either whole, for
 * holders of the ViewUsers permission, or filtered to permitted team members plus the current
 * user.
 */
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Oblatix.ManicTime.Server.Security;
using Oblatix.ManicTime.Server.Teams;
using Oblatix.ManicTime.Shared.Multitenancy;
using Oblatix.ManicTime.Shared.Users;

namespace Oblatix.ManicTime.Server.Users.Filtering;

public class VisibleUsersChecker(IAuthorizationTokenAccessor authorizationTokenAccessor, IUserAccessor userAccessor, IUserDatabase userDatabase, IMultitenancySettings multitenancySettings, TeamMembersChecker teamMembersChecker)
{
    private readonly IAuthorizationTokenAccessor _authorizationTokenAccessor = authorizationTokenAccessor;
    private readonly IUserAccessor _userAccessor = userAccessor;
    private readonly IUserDatabase _userDatabase = userDatabase;
    private readonly IMultitenancySettings _multitenancySettings = multitenancySettings;
    private readonly TeamMembersChecker _teamMembersChecker = teamMembersChecker;

    public async Task<ServerUser[]> GetAllUsersVisibleToCurrentUserAsync(CancellationToken cancellationToken = default)
    {
        // Null means no id filter, so every user is considered.
        return await GetUsersVisibleToCurrentUserAsync(null, cancellationToken).ConfigureAwait(false);
    }

    public async Task<ServerUser[]> GetUsersVisibleToCurrentUserAsync(int[]? userIdsToCheck, CancellationToken cancellationToken = default)
    {
        // An empty array returns nothing, while null means all users.
        if (userIdsToCheck?.Length == 0)
            return [];

        if (_multitenancySettings.Enabled)
        {
            // With multitenancy enabled, the result is at most the current user.
            return userIdsToCheck == null || userIdsToCheck.Contains(_userAccessor.User.UserId)
            ? [_userAccessor.User]
            : [];
        }

        // A lone id equal to the current user skips the database and permission checks.
        if (userIdsToCheck?.Length == 1 && userIdsToCheck[0] == _userAccessor.User.UserId)
        {
            return [_userAccessor.User];
        }

        var users = userIdsToCheck == null
            ? await _userDatabase.GetAllUsersAsync(cancellationToken).ConfigureAwait(false)
            : await _userDatabase.GetUsersAsync(cancellationToken, userIdsToCheck).ConfigureAwait(false);

        // If current user is authorized to see all of the users, return all of the users
        if (_authorizationTokenAccessor.Token.IsAuthorized(Operation.ViewUsers))
            return users;

        // For example, with ids [3,5,7], current user 3 and authorized team member 5, only users 3
        // and 5 are returned.
        var otherTeamMembers = await _teamMembersChecker.GetOtherTeamMembersCurrentUserIsAuthorizedAsync(Operation.ViewUsers, cancellationToken).ConfigureAwait(false);
        var returnUserIds = otherTeamMembers
            .Select(a => a.UserId)
            .Append(_userAccessor.User.UserId)
            .ToHashSet();

        // Only loaded users survive, so ids missing from the database are simply absent from the
        // result.
        return users.Where(a => returnUserIds.Contains(a.UserId)).ToArray();
    }
}
