/*
 * Finds the users the current user may act on through teams. Each team whose entry for the current
 * user holds the operation adds all its members, minus the current user, and a user in several
 * teams appears once.
 */
using Oblatix.ManicTime.Server.Security;
using Oblatix.ManicTime.Shared.Teams;

namespace Oblatix.ManicTime.Server.Teams;

public class TeamMembersChecker(IUserAccessor userAccessor, TeamDatabase teamDatabase)
{
    /// <summary>
    /// The other members of the teams in which the current user holds the operation.
    /// </summary>
    public async Task<TeamMember[]> GetOtherTeamMembersCurrentUserIsAuthorizedAsync(Operation operation, CancellationToken cancellationToken)
    {
        // Outside a user context the accessor's user is null, so this line throws.
        var currentUserId = userAccessor.User.UserId;
        var teams = await teamDatabase.GetAllAsync(cancellationToken).ConfigureAwait(false);
        return teams
            .Where(team => team.Members.Any(member => member.UserId == currentUserId && member.Operations.Contains(operation)))
            .SelectMany(team => team.Members)
            .Where(member => member.UserId != currentUserId)
            .DistinctBy(member => member.UserId)
            .ToArray();
    }
}
