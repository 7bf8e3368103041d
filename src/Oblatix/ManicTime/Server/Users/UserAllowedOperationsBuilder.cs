using Oblatix.ManicTime.Shared.Users;

namespace Oblatix.ManicTime.Server.Users;

/// <summary>
/// What the current user may do with a user. An active user (of the sign-in type in force, not
/// archived, not deactivated) may get a temporary password by mail, unless it is the current user,
/// and a password reset. An inactive one may be deleted, and activated while the user count is below
/// the licence limit. A deleted user allows nothing.
/// </summary>
public class UserAllowedOperationsBuilder(string authenticationType, int currentUserId, bool isUserCountBelowLicenseLimit)
{
    public IReadOnlySet<ServerUserOperation> Build(ServerUser user)
    {
        var operations = new HashSet<ServerUserOperation>();
        if (user.Deleted)
            return operations;

        if (user.UserType == authenticationType && !user.Archived && user.Status == ServerUser.ActiveStatus)
        {
            if (user.UserId != currentUserId)
                operations.Add(ServerUserOperation.SendMailWithTemporaryPassword);
            operations.Add(ServerUserOperation.ApplyPasswordReset);
        }
        else
        {
            if (isUserCountBelowLicenseLimit)
                operations.Add(ServerUserOperation.ActivateDeactivateUser);
            operations.Add(ServerUserOperation.DeleteUser);
        }
        return operations;
    }
}

/// <summary>
/// Applies the one-user rules to each user of a batch.
/// </summary>
public class UsersAllowedOperationsBuilder(UserAllowedOperationsBuilder userAllowedOperationsBuilder)
{
    public IReadOnlySet<ServerUserOperation> Build(ServerUser user) => userAllowedOperationsBuilder.Build(user);
}
