/*
 * Handles deleting users and recording password-reset requests against the user database.
 * DeleteSingleAsync finds one user by id, saves the result of that user's Delete(), then passes
 * the saved record to DeleteAsync. Two private helpers remove a user's custom work time entries
 * from the global settings and delete each timeline the user owns. ForgetPasswordAsync checks the
 * reset secret and date, finds the user by type and key, and saves the processed secret and date
 * unless the user is missing or has a lock secret.
 */
using Oblatix.ManicTime.Server.Settings;
using Oblatix.ManicTime.Shared;
using Oblatix.ManicTime.Shared.AppSettings;
using Oblatix.ManicTime.Shared.Collections;
using Oblatix.ManicTime.Shared.Helpers;
using Oblatix.ManicTime.Shared.Multitenancy;
using Oblatix.ManicTime.Shared.Profiling;
using Oblatix.ManicTime.Shared.Timelines;
using Oblatix.ManicTime.Shared.Users;
using Microsoft.Extensions.Configuration;
using System;
using System.DirectoryServices.AccountManagement;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace Oblatix.ManicTime.Server.Users;

public partial class UserService : IUserService
{
    public async Task DeleteSingleAsync(int userId, CancellationToken cancellationToken = default)
    {
        using (Profiler.Task("UserService.Delete"))
        {
            var serverUsers = await _userDatabase.GetAsync(UserDatabaseQuery.All.WithUserIds(userId), cancellationToken).ConfigureAwait(false);
            // SingleOrDefault returns null when no user has this id and throws if more than one
            // does.
            var serverUser = serverUsers.SingleOrDefault();
            // Missing or already deleted users are skipped, so calling this again for the same id
            // does nothing.
            if (serverUser != null && !serverUser.Deleted)
            {
                serverUser = await _userDatabase.SaveAsync(serverUser.Delete(), cancellationToken).ConfigureAwait(false);
                // DeleteAsync receives the record returned by SaveAsync, not the copy from before
                // the save.
                await DeleteAsync(serverUser, cancellationToken).ConfigureAwait(false);
            }
        }
    }

    private async Task CleanUpCustomWorkTimesAsync(int userId, CancellationToken cancellationToken = default)
    {
        var globalAppSettings = _globalAppSettings.GetSnapshot();

        // Remove user from work time account settings
        IGlobalAppSettingsUpdater globalUpdater;
        // The updater is chosen from the settings snapshot: the default updater when both
        // conditions hold, otherwise the global-scope one.
        if (globalAppSettings.AuthenticationType() == "OpenIdConnect" && globalAppSettings.MultitenancyEnabled())
            globalUpdater = await _globalAppSettings.GetUpdaterAsync(CancellationToken.None);
        else
            globalUpdater = await _globalAppSettings.GetUpdaterForGlobalScopeAsync(CancellationToken.None);
        // The updater is disposed when the method exits, whether or not anything was committed.
        using var _ = globalUpdater;

        var customWorkTimes = globalUpdater.GetWorkTimeCustomWorkTime();
        // ToArray copies the matches first, so the query is not still reading the collection while
        // RemoveRange changes it.
        var workTimeToBeRemoved = customWorkTimes.Where(r => r.UserId == userId).ToArray();
        // A commit happens only when at least one entry matched this user.
        if (workTimeToBeRemoved.Any())
        {
            customWorkTimes.RemoveRange(workTimeToBeRemoved);
            globalUpdater.SetWorkTimeCustomWorkTime(customWorkTimes);

            await globalUpdater.CommitAsync(cancellationToken).ConfigureAwait(false);
        }
    }

    private async Task DeleteUserTimelinesAsync(int userId, CancellationToken cancellationToken = default)
    {
        // Delete user timelines
        var allTimelines = await _timelineService.GetTimelinesAsync(cancellationToken).ConfigureAwait(false);
        var userTimelines = allTimelines.Where(r => r.UserId == userId);
        foreach (var timeline in userTimelines)
        {
            await _timelineService.DeleteTimelineAsync(timeline.TimelineKey, "DeleteUser", null, cancellationToken).ConfigureAwait(false);
        }
    }

    public async Task<ServerUser?> ForgetPasswordAsync(ManicTimeUser manicTimeUser, CancellationToken cancellationToken = default)
    {
        using (Profiler.Task("UserService.ForgetPasswordAsync"))
        {
            // Both values are required, and an empty secret counts as missing.
            if (string.IsNullOrEmpty(manicTimeUser.PasswordResetSecret) || manicTimeUser.PasswordResetDate == null)
            {
                throw new ArgumentException("ForgetPassword arguments are missing.");
            }

            var users = await _userDatabase.GetAsync(UserDatabaseQuery.All.WithUserTypeAndKey(manicTimeUser.UserType, manicTimeUser.UserKey), cancellationToken).ConfigureAwait(false);
            var serverUser = users.SingleOrDefault();
            // Null covers both a missing user and a locked one, so the caller cannot tell them
            // apart.
            if (serverUser == null || !string.IsNullOrEmpty(serverUser.LockSecret))
            {
                return null;
            }

            // The secret passes through SecretHasher.GetSecret, and only that result is saved with
            // the user.
            var passwordResetHash = SecretHasher.GetSecret(manicTimeUser.PasswordResetSecret);
            var updatedServerUser = serverUser.ForgetPassword(passwordResetHash, manicTimeUser.PasswordResetDate!.Value);
            var savedServerUser = await _userDatabase.SaveAsync(updatedServerUser, cancellationToken).ConfigureAwait(false);
            return savedServerUser;
        }
    }
}
