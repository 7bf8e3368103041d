using Oblatix.ManicTime.Common.Logging;
using Oblatix.ManicTime.Server.Data.Providers;
using Oblatix.ManicTime.Server.Licensing;
using Oblatix.ManicTime.Server.Options;
using Oblatix.ManicTime.Server.Utils.Framework;
using Oblatix.ManicTime.Server.Utils.General;
using Oblatix.ManicTime.Server.Utils.Smtp;
using Oblatix.ManicTime.Shared.Users;
using System.Data;

#if WINDOWS
using System.DirectoryServices;
using System.Runtime.Versioning;
#endif

namespace Oblatix.ManicTime.Server.Users;

public partial class UserService : IUserService
{
    public async Task<ServerUser> ForgetPasswordAsync(ManicTimeUser manicTimeUser,
        CancellationToken cancellationToken)
    {
        await ResetExistingPasswordResetRequestsAsync(manicTimeUser.Username, cancellationToken);
        var serverUser = await ResetPasswordAsync(manicTimeUser, cancellationToken);
        return serverUser;
    }

    public async Task<ServerUser> ResetPasswordAsync(ManicTimeUser manicTimeUser,
        CancellationToken cancellationToken)
    {
        var serverUser = LicensingService.IsForcePasswordReset ? await ResetPasswordHardAsync(manicTimeUser, cancellationToken)
            : await ServerContext.Users.GetDaoRepository().ResetPasswordAsync(manicTimeUser, cancellationToken);

        return serverUser;
    }

    public async Task<ServerUser> ResetPasswordHardAsync(ManicTimeUser manicTimeUser,
        CancellationToken cancellationToken)
    {
        var resetPasswordUser =
            await ServerContext.Users.GetDaoRepository().ResetPasswordHardAsync(manicTimeUser, cancellationToken);
        return resetPasswordUser;
    }

    public async Task ChangeUserEmailAsync(int userId, string email, CancellationToken cancellationToken)
    {
        await ServerContext.Users.GetDaoRepository().ChangeUserEmail(userId, email, cancellationToken);
    }

    public async Task RemoveAllExpiredPasswordResetsAsync(CancellationToken cancellationToken)
    {
        await ServerContext.Users.GetDaoRepository().RemoveAllExpiredPasswordResetsAsync(cancellationToken);
    }

    public async Task SetMailErrorAsync(int userId, string mailError, CancellationToken cancellationToken)
    {
        await ServerContext.Users.GetDaoRepository().SetMailError(userId, mailError, cancellationToken);
    }

    /// <inheritdoc />
    public IUserSource CreateUserSource(string username, string? displayName = default, string? password = default,
        string? token = default, string? cookieSecret = default, string? lockSecret = default, string? passwordResetSecret = default)
    {
        return new ManicTimeUser(username, displayName, password, token, cookieSecret, lockSecret, passwordResetSecret);
    }

#if WINDOWS

    [SupportedOSPlatform("windows")]
    private async Task UpdateUserDetailsFromActiveDirectoryAsync(ServerUser user, CancellationToken cancellationToken)
    {
        var user1 = (WindowsUser)user!;
        var groups = user1.Groups;
        DirectoryEntry entry = GetUserEntry(user1);
        if (await UpdateUserGroupsAsync(user1, groups, cancellationToken))
            LoggerStatic.Info("Groups of user " + user.Username + " have been refreshed");
        user1.DisplayName = GetFullName(entry);
        if (HasEmailAddress(user1) || !entry.Properties.Contains("mail"))
            return;
        user1.Email = (string)entry.Properties["mail"].Value;
    }

#endif

    public async Task<ServerUser> DeactivateAsync(ServerUser serverUser, CancellationToken cancellationToken)
    {
        serverUser = await ServerContext.Users.GetDaoRepository().DeactivateAsync(serverUser, cancellationToken);
        return serverUser;
    }

    public async Task<bool> IsUserCountBelowLicenseLimitAsync(CancellationToken cancellationToken = default)
    {
        var usersCount = await ServerContext.Users.GetDaoRepository().GetUserCountAsync(cancellationToken);
        return usersCount <= ManicTimeServer.Instance.Licensing.Users;
    }

    private async Task RemoveAllUserReferencesAsync(ServerUser user, CancellationToken cancellationToken)
    {
        await DeleteUserTimelinesAsync(user.Id, cancellationToken);
        var workTimeSettingsProfiles =
            await WorkTimeSettingsService.GetUserProfilesAsync(user.Id, cancellationToken);

        if (workTimeSettingsProfiles.Count <= 0)
            return;

        foreach (var workTimeSettingsProfile in workTimeSettingsProfiles)
        {
            await ServerContext.WorkTimeSettings.GetDaoRepository().RemoveAllWorkTimeSettingsAsync(
                user.Id, workTimeSettingsProfile.Profile.Id, cancellationToken);
        }

    }

    private async Task DeleteCustomWorkTimeSettingsAsync(int userId, CancellationToken cancellationToken)
    {
        await ServerContext.WorkTimeSettings.GetDaoRepository().RemoveAllUserWorkTimeSettingsAsync(userId,
            cancellationToken);
    }

    private async Task DeleteUserTimelinesAsync(int userId, CancellationToken cancellationToken)
    {
        await ServerContext.Timelines.GetDaoRepository().DeleteUserTimelinesAsync(userId, cancellationToken);
    }

    public async Task<Dictionary<int, IReadOnlySet<ServerUserOperation>>> GetAllowedOperationsAsync(
        IEnumerable<ServerUser> users, int currentUserId, CancellationToken cancellationToken = default)
    {
        var usersWithoutDeleted = users.Where(a => a.Deleted == false);
        var windowsUsers = users.Where(a => a.UserType == "Windows").ToArray();
        var windowsUsers2 = windowsUsers.Any() ? await GetWindowsUsersByUsernameAsync(windowsUsers.Select(a => a.Username!).Distinct(), cancellationToken) : [];
        var dict = usersWithoutDeleted.Select(a =>
        {
            var isActive = windowsUsers2.ContainsKey(a.Username!) == true || a.UserType == "Google";
            HashSet<ServerUserOperation> operations = [];
            if (isActive)
            {
                if (currentUserId != a.Id)
                    operations.Add(ServerUserOperation.SendMailWithTemporaryPassword);
                operations.Add(ServerUserOperation.ApplyPasswordReset);
            }
            else
            {
                operations.Add(ServerUserOperation.ActivateDeactivateUser);
                operations.Add(ServerUserOperation.DeleteUser);
            }
            return new KeyValuePair<int, IReadOnlySet<ServerUserOperation>>(a.Id, operations);
        }).ToDictionary();
        return dict;
    }

    /// <inheritdoc />
    public async Task<bool> CheckAllowedOperationsAsync(ServerUser user, int currentUserId,
        ServerUserOperation serverUserOperation, CancellationToken cancellationToken = default)
    {
        if (user.Deleted == false)
        {
            if (user.UserType == UserType.Local.ToString())
                return true;
            if (user.UserType == UserType.Google.ToString())
                return true;
            if (user.UserType == UserType.Windows.ToString())
            {
                var windowsUser =
                    await GetWindowsUserByUsernameAsync(user.Username!, true, cancellationToken) as WindowsUser;
                if (windowsUser?.UserType == user.UserType && windowsUser?.Username == user.Username && windowsUser?.Sid == user.Sid)
                    return true;
            }
        }
        else
        {
            switch (serverUserOperation)
            {
                case ServerUserOperation.ApplyPasswordReset:
                case ServerUserOperation.SendMailWithTemporaryPassword:
                    return false;
                default:
                    return true;
            }
        }
        return true;
    }
}
