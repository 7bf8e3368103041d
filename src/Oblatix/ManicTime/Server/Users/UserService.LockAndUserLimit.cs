/*
 * Fetches or creates users, checks the licence user limit, locks a user and purges deleted users,
 * all through the user database. The bulk fetch awaits each source in turn, so the result array
 * keeps input order. Locking hashes the caller's secret before saving. The purge loads users
 * flagged as deleted and removes each one.
 */
namespace Oblatix.ManicTime.Server.Users
{
	using Oblatix.ManicTime.Shared.Users;
	using System;
	using System.Collections.Generic;
	using System.Linq;
	using System.Threading;
	using System.Threading.Tasks;
	using Oblatix.ManicTime.Shared.Profiling;

	public partial class UserService : IUserService
	{
		public async Task<ServerUser[]> GetOrCreateUsersAsyncInternal(IEnumerable<IUserSource> userSources, CancellationToken cancellationToken)
		{
			using (Profiler.Task("UserService.GetOrCreateUsersAsync"))
			{
				var serverUsers = new List<ServerUser>();
				// Sources are awaited one at a time, not concurrently, so the returned array lines
				// up with the input sequence.
				foreach (var user in userSources)
				{
					var createUserResult = await this.GetOrCreateUserAsync(user, cancellationToken).ConfigureAwait(false);
					serverUsers.Add(createUserResult.ServerUser);
				}

				return serverUsers.ToArray();
			}
		}

		/// <summary>
		/// Returns true while the non-archived user count is below the licence's user count. With no
		/// licence the limit is 1, so 0 users gives true and 1 gives false.
		/// </summary>
		public async Task<bool> IsNewUserCreationLimitExceeded(CancellationToken cancellationToken)
		{
			var license = this._licenseReader.Resolve();
			var users = await this._userDatabase.GetAsync(UserDatabaseQuery.All with {IncludeArchived = false}, cancellationToken).ConfigureAwait(false);
			return users.Length < (license?.TrialLicense.Count ?? 1);
		}

		public async Task<ServerUser> LockUserInternalAsync(IUserSource user, CancellationToken cancellationToken)
		{
			using (Profiler.Task("UserService.LockUserAsync"))
			{
				// A source that is not a ManicTimeUser throws InvalidCastException here, before
				// the secret is checked.
				var manicTimeUser = (ManicTimeUser)user;
				if (string.IsNullOrEmpty(manicTimeUser.LockSecret))
				{
					throw new ArgumentException("LockUser arguments are missing.");
				}

				var existingUsers = await this._userDatabase.GetAsync(UserDatabaseQuery.All.WithUserTypeAndKey(manicTimeUser.UserType, manicTimeUser.UserKey), cancellationToken).ConfigureAwait(false);
				// SingleOrDefault throws if more than one user matches the type and key; no match
				// yields null, returned below.
				var serverUser = existingUsers.SingleOrDefault();
				if (serverUser == null)
				{
					return null;
				}

				// Only the hashed secret reaches Lock, and the caller gets the object SaveAsync
				// returns rather than the unsaved copy.
				var lockedUser = serverUser.Lock(SecretHasher.Hash(manicTimeUser.LockSecret));
				return await this._userDatabase.SaveAsync(lockedUser, cancellationToken).ConfigureAwait(false);
			}
		}


		public async Task RemoveAllDeletedUserReferences(CancellationToken cancellationToken)
		{
			using (Profiler.Task("UserService.RemoveAllDeletedUserReferences"))
			{
				// The query opts in to users marked as deleted, so the Deleted filter below has
				// rows to select.
				var userSources = await this._userDatabase.GetAsync(UserDatabaseQuery.All with { IncludeMarkedAsDeleted = true }, cancellationToken).ConfigureAwait(false);
				foreach (var serverUser in userSources.Where(a=>a.Deleted))
				{
					await this.DeleteAsync(serverUser, cancellationToken).ConfigureAwait(false);
				}
			}
		}
	}
}
