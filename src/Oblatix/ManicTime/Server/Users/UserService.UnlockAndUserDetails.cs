/*
 * Holds the UserService operations that change one stored user: recording a mail error, setting a
 * primary team, unlocking a user with new credentials, and refreshing names from Active Directory.
 * Each single-user method loads the user through _userDatabase, applies a setter whose result
 * replaces the local copy, and saves it, all inside a profiler scope.
 */
using System.Security.Cryptography;
using Oblatix.ManicTime.Server.Settings;
using Oblatix.ManicTime.Shared.Profiling;
using Oblatix.ManicTime.Shared.Users;
using Microsoft.Extensions.Configuration;
using System.Reactive;

namespace Oblatix.ManicTime.Server.Users;

public partial class UserService : IUserService
{
	public async Task SetMailErrorAsync(int userId, string? mailError, CancellationToken cancellationToken)
	{
		using var p = Profiler.Task($"{nameof(UserService)}.{nameof(SetMailErrorAsync)}");
		// Looking up by id and taking SingleOrDefault yields null when no user matches, which the
		// next check turns into an ArgumentException.
		var user = (await _userDatabase.GetAsync(UserDatabaseQuery.All.WithUserIds(userId), cancellationToken).ConfigureAwait(false)).SingleOrDefault();

		if (user == null)
		{
			throw new ArgumentException($"User with id {userId} could not be found.");
		}

		if (user.UserType != "ManicTime")
		{
			throw new InvalidOperationException("Invalid user type");
		}

		// A mail error can be recorded only for a user whose LockSecret is non-empty; any other
		// user causes an InvalidOperationException.
		if (string.IsNullOrEmpty(user.LockSecret))
		{
			throw new InvalidOperationException("Invalid user active status.");
		}

		user = user.SetMailError(mailError);

		await _userDatabase.SaveAsync(user, cancellationToken).ConfigureAwait(false);
	}

	public async Task<ServerUser?> SetPrimaryTeamInternalAsync(int userId, int? primaryTeamId, CancellationToken cancellationToken)
	{
		using var p = Profiler.Task($"{nameof(UserService)}.{nameof(SetPrimaryTeamAsync)}");
		var user = (await _userDatabase.GetAsync(UserDatabaseQuery.All.WithUserId(userId), cancellationToken).ConfigureAwait(false)).SingleOrDefault();

		if (user == null)
		{
			// A missing user gives null instead of an exception.
			return null;
		}

		user = user.SetPrimaryTeamId(primaryTeamId);

		user = await _userDatabase.SaveAsync(user, cancellationToken).ConfigureAwait(false);
		return user;
	}

	public async Task<ServerUser?> UnlockUserInternalAsync(IUserSource user, CancellationToken cancellationToken)
	{
		using var p = Profiler.Task($"{nameof(UserService)}.{nameof(UnlockUserAsync)}");
		// The cast throws InvalidCastException if the source is not a ManicTimeUser.
		var manicTimeUser = (ManicTimeUser)user;

		if (string.IsNullOrEmpty(manicTimeUser.LockSecret)
			|| string.IsNullOrEmpty(manicTimeUser.Password)
			|| string.IsNullOrEmpty(manicTimeUser.Token)
			|| string.IsNullOrEmpty(manicTimeUser.CookieSecret))
		{
			throw new ArgumentException("UnlockUser arguments are missing.");
		}

		// This lookup passes CancellationToken.None, so only the save observes the caller's token.
		var users = await _userDatabase.GetAsync(
			UserDatabaseQuery.All.WithUserTypeAndKey(manicTimeUser.UserType, manicTimeUser.UserKey),
			CancellationToken.None).ConfigureAwait(false);
		var dbUser = users.SingleOrDefault();
		// The caller's LockSecret must equal the encoded stored secret. A missing user, a missing
		// secret or a mismatch returns null.
		if (dbUser == null || dbUser.LockSecret == null || SecretHasher.Encode(dbUser.LockSecret) != manicTimeUser.LockSecret)
		{
			return null;
		}

		// Only hashes of the password, token and cookie secret are passed to Unlock.
		string passwordHash = _passwordHasher.HashPassword(manicTimeUser.Password);
		string token = SecretHasher.Hash(manicTimeUser.Token);
		string cookieSecret = SecretHasher.Hash(manicTimeUser.CookieSecret);
		var unlockedUser = dbUser.Unlock(passwordHash, token, cookieSecret);

		unlockedUser = await _userDatabase.SaveAsync(unlockedUser, cancellationToken).ConfigureAwait(false);
		return unlockedUser;
	}

	/// <summary>
	/// Updates user name from all users' active directory.
	/// </summary>
	public async Task UpdateUserDetailsFromActiveDirectoryInternalAsync(IEnumerable<ServerUser> users, CancellationToken cancellationToken)
	{
		using var p = Profiler.Task($"{nameof(UserService)}.{nameof(UpdateUserDetailsFromActiveDirectoryInternalAsync)}");
		// Users are updated one at a time, and an exception stops the remaining ones.
		foreach (var user in users)
		{
			await UpdateNameFromActiveDirectory(user, cancellationToken).ConfigureAwait(false);
		}
	}
}
