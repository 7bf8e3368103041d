/*
 * Gives, keyed by user id, the operations the given current user may perform on each listed user.
 */
using Oblatix.ManicTime.Shared.Users;

namespace Oblatix.ManicTime.Server.Users;

public interface IUserService
{
    Task<Dictionary<int, IReadOnlySet<ServerUserOperation>>> GetAllowedUserOperationsRangeForUsers(
        IEnumerable<ServerUser> users, int currentUserId, CancellationToken cancellationToken);
}
