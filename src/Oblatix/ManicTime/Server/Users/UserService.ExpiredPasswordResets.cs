/*
 * Clears stale password resets: all users are loaded, filtered in memory against the current UTC
 * time, and each match is saved back with its reset removed.
 */
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Oblatix.ManicTime.Shared.Profiling;
using Oblatix.ManicTime.Shared.TimeProviders;
using Oblatix.ManicTime.Shared.Users;

namespace Oblatix.ManicTime.Server.Users;

public partial class UserService : IUserService
{
    public async Task RemoveAllExpiredPasswordResetsAsync(CancellationToken cancellationToken)
    {
        using var profiled = Profiler.Task("UserService.RemoveAllExpiredPasswordResetsAsync");

        var users = await _userDatabase.GetAsync(UserDatabaseQuery.All, cancellationToken).ConfigureAwait(false);
        var usersWithExpiredPasswordReset =
            users.Where(a =>
            {
                if (a.PasswordResetSecret is not null)
                {
                    if (a.PasswordResetDate is not null)
                    {
                        var timeElapsed = _timeProvider.GetUtcDateTimeNow(DateTimeKind.Utc) - a.PasswordResetDate.Value;
                        // Requires more than a full day: 25 hours gives TotalDays ≈ 1.04 and
                        // counts as expired, while exactly 24 hours does not.
                        return timeElapsed.TotalDays > 1;
                    }

                    // A secret with no date can't be aged, so it counts as expired.
                    return true;
                }

                return false;
            });

        // Where is lazy, so the filter, and its time read, runs per user during this loop,
        // interleaved with the awaited saves.
        foreach (var user in usersWithExpiredPasswordReset)
            await _userDatabase.SaveAsync(user.RemoveResetPassword(), cancellationToken).ConfigureAwait(false);
    }
}
