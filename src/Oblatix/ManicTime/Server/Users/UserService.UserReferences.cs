/*
 * Deletes a server user together with the data that refers to them: timelines, server roles,
 * leave, notifications, annual leave entries, team memberships, custom work times, screenshots,
 * user-scoped settings and assignments, then the user record itself. The first group of deletions
 * runs inside a user context scope built for this user. When multitenancy is enabled, that scope
 * also wipes every tenant-wide leave type, tag combination list and assignment. Otherwise only the
 * assignments naming the user are removed later.
 */
using Oblatix.ManicTime.Server.Data;
using Oblatix.ManicTime.Server.LeaveOfAbsence;
using Oblatix.ManicTime.Server.Screenshots;
using Oblatix.ManicTime.Server.Security;
using Oblatix.ManicTime.Server.Settings;
using Oblatix.ManicTime.Shared.Profiling;
using Oblatix.ManicTime.Shared.AppSettings;
using Oblatix.ManicTime.Shared.Teams;
using Oblatix.ManicTime.Shared.Users;
using Microsoft.Extensions.Logging;
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace Oblatix.ManicTime.Server.Users
{
    public partial class UserService : IUserService
    {
        public async Task DeleteAsync(ServerUser user, CancellationToken cancellationToken)
        {
            using (Profiler.Task("UserService.RemoveAllUserReferences"))
            {
                // Calls in this block run under a context for this user with no authorization
                // token set and user-level settings scope; the team, settings and assignment steps
                // below run after it is disposed.
                using (_userContextScopeFactory.Create(new UserContext(user, AuthorizationToken.NotSet, SettingsScopes.User(user.UserId))))
                {
                    await DeleteUserTimelinesAsync(user.UserId, cancellationToken).ConfigureAwait(false);
                    await _serverRoleDatabase.RemoveUserFromAllServerRolesAsync(user.UserId, cancellationToken);
                    await _leaveService.DeleteAllForUserAsync(user.UserId, cancellationToken);
                    await _notificationService.DeleteAllForUser(user.UserId, cancellationToken);

                    // All annual leave entries are loaded and filtered in memory, and ToArray
                    // materializes the matches before any are deleted; each delete gets
                    // CancellationToken.None instead of the caller's token.
                    foreach (var annualLeave in (await _annualLeaveDatabase.GetAllAsync(cancellationToken).ConfigureAwait(false)).Where(p => p.UserId == user.UserId).ToArray())
                        await _annualLeaveDatabase.DeleteAsync(annualLeave.Id, CancellationToken.None).ConfigureAwait(false);

                    // With multitenancy on, whole tenant tables are cleared rather than rows
                    // filtered by user id.
                    if (_multitenancySettings.Enabled)
                    {
                        await _leaveTypeDatabase.DeleteAllForTenantAsync(cancellationToken).ConfigureAwait(false);
                        await _tagCombinationListDatabase.DeleteAllForTenantAsync(cancellationToken).ConfigureAwait(false);
                        using (var assignmentUpdater = await _assignmentUpdaterFactory.CreateAsync(cancellationToken).ConfigureAwait(false))
                        {
                            assignmentUpdater.DeleteAll();
                            await assignmentUpdater.CommitAsync(cancellationToken).ConfigureAwait(false);
                        }
                    }
                }

                var teams = await _teamDatabase.GetAllAsync(cancellationToken).ConfigureAwait(false);
                foreach (var team in teams)
                {
                    // Only teams that contain the user are rewritten, saving the team returned by
                    // RemoveMember.
                    if (team.Members.Any(tm => tm.UserId == user.UserId))
                        await _teamDatabase.SaveAsync(team.RemoveMember(user.UserId), cancellationToken).ConfigureAwait(false);
                }

                await CleanUpCustomWorkTimesAsync(user.UserId, cancellationToken).ConfigureAwait(false);
                await _screenshotsDiagnosticsService.DeleteScreenshotsForUserAsync(user.UserId.ToString(), cancellationToken).ConfigureAwait(false);

                // The updater covers the "User" scope keyed by the user id; every root key is
                // deleted and the email report cleanup applied before a single commit.
                using (var settingsUpdater = await _globalAppSettings.GetUpdaterAsync([new SettingsScope("User", user.UserId.ToString())], cancellationToken: cancellationToken).ConfigureAwait(false))
                {
                    foreach (var key in settingsUpdater.GetAllRootKeys())
                        settingsUpdater.Delete(key);

                    settingsUpdater.CollectUserEmailReportGarbage(user.UserId, _logger, _timeProvider);
                    await settingsUpdater.CommitAsync(cancellationToken).ConfigureAwait(false);
                }

                if (!_multitenancySettings.Enabled)
                {
                    using (var assignmentUpdater = await _assignmentUpdaterFactory.CreateAsync(cancellationToken).ConfigureAwait(false))
                    {
                        // An assignment is removed when the user is either its expert or its
                        // client.
                        assignmentUpdater.DeleteRange(assignment => assignment.ExpertId == user.UserId || assignment.ClientId == user.UserId);
                        await assignmentUpdater.CommitAsync(cancellationToken).ConfigureAwait(false);
                    }
                }

                // The user record goes last, so if an earlier step throws, the record still
                // exists.
                await _userDatabase.DeleteAsync(user.UserId, cancellationToken).ConfigureAwait(false);
            }
        }
    }
}
