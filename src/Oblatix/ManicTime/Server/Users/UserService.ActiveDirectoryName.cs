/*
 * Refreshes a stored user's username, display name and email from the Windows account. This
 * happens only when the server uses Windows authentication and the user's key resolves to a
 * Windows account. The user is saved only when something differs.
 */
using System.Diagnostics.CodeAnalysis;
using Oblatix.ManicTime.Server.Security;
using Oblatix.ManicTime.Server.Settings;
using Oblatix.ManicTime.Shared.AppSettings;
using Oblatix.ManicTime.Shared.Helpers;
using Oblatix.ManicTime.Shared.Logging;
using Oblatix.ManicTime.Shared.Profiling;
using Oblatix.ManicTime.Shared.Users;

namespace Oblatix.ManicTime.Server.Users;

public partial class UserService : IUserService
{
#pragma warning disable CA1068
    [SuppressMessage("Reliability", "CA2007:Consider calling ConfigureAwait on the awaited task", Justification = "Not awaited")]
    public async Task UpdateNameFromActiveDirectory(ServerUser user, CancellationToken cancellationToken = default)
    {
        using var interval = Profiler.Task("UserService.UpdateNameFromActiveDirectory");

        // Any authentication type other than Windows exits before a lookup.
        var authenticationType = _globalAppSettings.GetSnapshot().AuthenticationType();

        var windowsUser = authenticationType == "Windows"
            ? _windowsUserFinder.FindBySecurityId(user.UserKey)
            : null;
        if (windowsUser == null) return;

        // The lookup is bounded to 30 seconds and may yield null details.
        var userDetails = await windowsUser.GetUserDetailsAsync(TimeSpan.FromSeconds(30), cancellationToken);
        // A save happens when a non-null looked-up name differs, when the username differs, or
        // when a non-null looked-up email differs. For example, a renamed account with no details
        // still saves the new username.
        if (userDetails != null && userDetails.Name != null && user.DisplayName != userDetails.Name
            || user.Username != windowsUser.Username
            || userDetails?.Email != null && user.Email != userDetails.Email)
        {
            // Null looked-up values fall back to the user's current display name and email. The
            // user key is kept.
            await _userDatabase.SaveAsync(user.Update(username: windowsUser.Username,
                displayName: userDetails?.Name ?? user.DisplayName,
                userKey: user.UserKey,
                email: userDetails?.Email ?? user.Email), cancellationToken).ConfigureAwait(false);
        }
    }
}
