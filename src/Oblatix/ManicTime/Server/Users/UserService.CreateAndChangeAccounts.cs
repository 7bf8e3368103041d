/*
 * Creates, deactivates and edits server user accounts, and decides whether an operation on a user
 * is allowed. Each change builds a new user value through methods such as Archive, Deactivate,
 * Update or ResetPasswordHard and then persists it with _userDatabase.SaveAsync. The result of
 * IsNewUserCreationLimitExceeded feeds both account creation and the permission check.
 */
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Oblatix.ManicTime.Shared.AppSettings;
using Oblatix.ManicTime.Shared.Profiling;
using Oblatix.ManicTime.Shared.Users;
using Microsoft.Extensions.Logging;

namespace Oblatix.ManicTime.Server.Users
{
    public partial class UserService : IUserService
    {
        
        public async Task<ServerUser> CreateUserInternalAsync(IUserSource manicTimeUser, CancellationToken cancellationToken)
        {
            using (Profiler.Task(nameof(UserService) + "." + nameof(CreateUserAsync)))
            {
                // The cast throws InvalidCastException when the source is any other IUserSource
                // implementation.
                var source = (ManicTimeUser)manicTimeUser;
                if (String.IsNullOrEmpty(source.LockSecret) || String.IsNullOrEmpty(source.Username) ||
                    !source.ValidateEmail())
                {
                    throw new ArgumentException("CreateUser arguments are invalid or missing.");
                }
                // Only the hash of the lock secret is stored on the new user, never the raw value.
                var lockSecret = SecretHasher.Hash(source.LockSecret);
                var isUserCountBelowLicenseLimit = await IsNewUserCreationLimitExceeded(cancellationToken).ConfigureAwait(false);
                var user = ServerUser.CreateNew("ManicTime", 
                    source.UserKey,
                    source.Username, 
                    source.DisplayName, 
                    null, 
                    null, null, null, 
                    lockSecret, 
                    ServerUser.ActiveStatus, null);
                // When the limit check returns false, the user is still saved, but in archived
                // form.
                if (!isUserCountBelowLicenseLimit)
                {
                    user = user.Archive();
                }
                return await _userDatabase.SaveAsync(user, cancellationToken).ConfigureAwait(false);
            }
        }

        public async Task<ServerUser> DeactivateUserAsync(ServerUser serverUser, CancellationToken cancellationToken)
        {
            // The lookup uses the user type and key rather than the id. SingleOrDefault throws if
            // more than one record matches.
            var users = await _userDatabase.GetAsync(UserDatabaseQuery.All.WithUserTypeAndKey(serverUser.UserType, serverUser.UserKey), cancellationToken)
                .ConfigureAwait(false);
            var existingUser = users.SingleOrDefault();
            
            if (existingUser == null)
            {
                // A missing user gives null instead of an exception, unlike ChangeUserEmailAsync.
                return null;
            }
            var deactivatedUser = existingUser.Deactivate();
            return await _userDatabase.SaveAsync(deactivatedUser, cancellationToken).ConfigureAwait(false);
        }

        public async Task ChangeUserEmailAsync(int userId, string email, CancellationToken cancellationToken)
        {
            using (Profiler.Task(nameof(UserService) + "." + nameof(ChangeUserEmailAsync)))
            {
                var users = await
                    _userDatabase.GetAsync(UserDatabaseQuery.All.WithUserIds(userId), cancellationToken)
                        .ConfigureAwait(false);

                var user = users.SingleOrDefault();

                if (user == null)
                {
                    throw new NotFoundException($"User with id {userId} could not be found.");
                }
                
                // For ManicTime users the email goes into the first and third Update arguments.
                // Windows users keep their existing username, display name and key, and the email
                // is passed as the last argument. Any other type throws.
                switch (user.UserType)
                {
                    case "ManicTime":
                        user = user.Update(email, user.Name, email, null);
                        break;

                    case "Windows":
                        user = user.Update(user.Username, user.DisplayName, user.UserKey, email);
                        break;
                    
                    default:
                        throw new UserNotFoundException();
                }

                // Users with a password get a hard reset, which replaces two values with hashes of
                // freshly generated tokens.
                if (user.Password != null)
                {
                    user = user.ResetPasswordHard(user.Password, SecretHasher.Hash(_tokenGenerator.Generate()), SecretHasher.Hash(_tokenGenerator.Generate()));
                }

                // The save ignores the caller's token, so once the updated user is built,
                // cancellation cannot stop it from being saved.
                await _userDatabase.SaveAsync(user, CancellationToken.None).ConfigureAwait(false);
                _logger.LogInformation($"User updated: {user.UserId},{user.UserKey},{user.Username}");
            }
        }

        public async Task<bool> IsOperationAllowedAsync(ServerUser user, int currentUserId, ServerUserOperation serverUserOperation, CancellationToken cancellationToken)
        {
            var authenticationType = _globalAppSettings.GetSnapshot().AuthenticationType();
            var isUserCountBelowLicenseLimit = await IsNewUserCreationLimitExceeded(cancellationToken).ConfigureAwait(false);
            // The allowed set depends on the authentication type, the calling user's id and the
            // limit check result. The method only tests whether the requested operation is in that
            // set.
            var usersBuilder = new UsersAllowedOperationsBuilder(new UserAllowedOperationsBuilder(authenticationType, currentUserId, isUserCountBelowLicenseLimit));
            return usersBuilder.Build(user).Contains(serverUserOperation);
        }
    }
}
