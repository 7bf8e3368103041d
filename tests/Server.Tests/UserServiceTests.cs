/*
 * Tests for UserService and VisibleUsersChecker, each on a fresh container without a web host.
 * Most tests act through the service and then read the user back with ReadAsync, straight from
 * IUserDatabase and including users marked as deleted. Each check therefore sees the stored row,
 * not only what the service returned. Some tests start without the seeded admin and others use it.
 * Two tests start a second server with Windows authentication and an accounts file written into
 * the data folder. The cases cover creating, locking, resets, detail changes, deletion and
 * cleanup, duplicate usernames, allowed operations and visibility.
 */
using Oblatix.ManicTime.Server.Data;
using Oblatix.ManicTime.Server.Security;
using Oblatix.ManicTime.Server.Users;
using Oblatix.ManicTime.Server.Users.Filtering;
using Oblatix.ManicTime.Shared.AppSettings;
using Oblatix.ManicTime.Shared.Teams;
using Oblatix.ManicTime.Shared.Users;
using Xunit;

namespace Server.Tests;

public class UserServiceTests
{
    [Fact]
    public async Task CreateLockAndUnlock_ALocalUser()
    {
        // The empty admin username leaves the database without the seeded admin.
        await using var server = await StartWithoutAdminAsync();
        var service = server.Resolve<UserService>();

        // The address is given in mixed case. The stored key is its lower-case form, the lock
        // secret is stored as its hash, and the new user is not archived.
        var created = await service.CreateUserAsync(service.CreateUserSource("Ann@example.com", "Ann", lockSecret: "lock"), default);
        Assert.Equal(("ann@example.com", "Ann", SecretHasher.Hash("lock"), false), (created.UserKey, created.DisplayName, created.LockSecret, created.Archived));
        // A wrong lock secret makes unlocking return null.
        Assert.Null(await service.UnlockUserAsync(service.CreateUserSource("ann@example.com", password: "p", token: "t", cookieSecret: "c", lockSecret: "wrong"), default));

        // The right secret is sent as the encoded form of the stored hash, not as the plain text
        // given at creation.
        var unlocked = await service.UnlockUserAsync(service.CreateUserSource("ann@example.com", password: "p", token: "t", cookieSecret: "c",
            lockSecret: SecretHasher.Encode(SecretHasher.Hash("lock"))), default);
        // What unlock returns must equal the stored row, which has the lock secret cleared and the
        // new password hashed.
        var stored = await ReadAsync(server, created.UserId);
        Assert.Equal(unlocked, stored);
        Assert.Null(stored.LockSecret);
        Assert.True(server.Resolve<PasswordHasher>().VerifyPassword(stored.Password!, "p"));

        // Locking again stores the hash of the new secret.
        await service.LockUserAsync(service.CreateUserSource("ann@example.com", lockSecret: "again"), default);
        Assert.Equal(SecretHasher.Hash("again"), (await ReadAsync(server, created.UserId)).LockSecret);
    }

    [Fact]
    public async Task CreateUser_RefusesBadArguments_AndArchivesUsersOverTheLicenceLimit()
    {
        await using var server = await StartWithoutAdminAsync();
        var service = server.Resolve<UserService>();

        // Creating directly rejects both a value that is not an e-mail address and a missing lock
        // secret.
        await Assert.ThrowsAsync<ArgumentException>(() => service.CreateUserAsync(service.CreateUserSource("not an e-mail", lockSecret: "l"), default));
        await Assert.ThrowsAsync<ArgumentException>(() => service.CreateUserAsync(service.CreateUserSource("a@example.com"), default));
        // With no admin, the first created user is active and the next is stored archived, so the
        // limit in force here allows one active user.
        Assert.False((await service.CreateUserAsync(service.CreateUserSource("a@example.com", lockSecret: "l"), default)).Archived);
        Assert.True((await service.CreateUserAsync(service.CreateUserSource("b@example.com", lockSecret: "l"), default)).Archived);
        // GetOrCreate applies the same limit and needs no lock secret.
        Assert.True((await service.GetOrCreateUserAsync(service.CreateUserSource("c@example.com"), default)).ServerUser.Archived);
    }

    [Fact]
    public async Task GetAndGetOrCreate_FindExistingUsers_AndCreateNewOnes()
    {
        await using var server = await TestServer.StartAsync(web: false);
        var service = server.Resolve<UserService>();

        // Looking up the admin's address returns the same user as AdminAsync, and an unknown
        // address gives null.
        var admin = await service.GetAsync(service.CreateUserSource(TestServer.AdminUsername), default);
        Assert.Equal(admin, (await server.AdminAsync()));
        Assert.Null(await service.GetAsync(service.CreateUserSource("x@example.com"), default));

        // The upper-case address still finds the admin, so the lookup ignores case, and the stored
        // username takes the spelling given.
        var existing = await service.GetOrCreateUserAsync(service.CreateUserSource("ADMIN@example.com"), default);
        Assert.True(existing.Existed);
        Assert.Equal("ADMIN@example.com", (await ReadAsync(server, admin!.UserId)).Username);

        var created = await service.GetOrCreateUserAsync(service.CreateUserSource("new@example.com", "New"), default);
        // A new user gets the given display name and its address as e-mail.
        Assert.Equal((false, "New", "new@example.com"), (created.Existed, created.ServerUser.DisplayName, (await ReadAsync(server, created.ServerUser.UserId)).Email));

        // The batch call returns users in input order, reusing the existing user and creating the
        // other.
        var many = await service.GetOrCreateUsersAsync([service.CreateUserSource("new@example.com"), service.CreateUserSource("more@example.com")], default);
        Assert.Equal([created.ServerUser.UserId, many[1].UserId], many.Select(u => u.UserId));
        // AddOrRestore on the same sources returns the same users.
        Assert.Equal(many, await service.AddOrRestoreUsersAsync([service.CreateUserSource("new@example.com"), service.CreateUserSource("more@example.com")], default));
        // A source of another user type throws UserNotFoundException.
        await Assert.ThrowsAsync<UserNotFoundException>(() => service.GetOrCreateUserAsync(new OtherSource(), default));
    }

    [Fact]
    public async Task ForgetAndResetPassword_NeedTheStoredResetSecret_AndHardResetDoesNot()
    {
        await using var server = await TestServer.StartAsync(web: false);
        var service = server.Resolve<UserService>();
        var admin = await server.AdminAsync();

        // The reset secret is stored encrypted, as Decrypt gives it back, and the reset date is
        // set.
        var forgotten = await service.ForgetPasswordAsync((ManicTimeUser)service.CreateUserSource(TestServer.AdminUsername, passwordResetSecret: "reset"), default);
        Assert.Equal("reset", SecretHasher.Decrypt((await ReadAsync(server, admin.UserId)).PasswordResetSecret!));
        Assert.NotNull(forgotten!.PasswordResetDate);

        // A wrong reset secret gives null. The right one clears the secret and date and stores the
        // new token encrypted.
        Assert.Null(await service.ResetPasswordAsync(ResetSource(service, "wrong"), default));
        var reset = await service.ResetPasswordAsync(ResetSource(service, "reset"), default);
        Assert.Equal((null, null), (reset!.PasswordResetSecret, reset.PasswordResetDate));
        Assert.Equal("t", SecretHasher.Decrypt((await ReadAsync(server, admin.UserId)).Token!));
        // A source with only the username is rejected with ArgumentException.
        await Assert.ThrowsAsync<ArgumentException>(() => service.ResetPasswordAsync((ManicTimeUser)service.CreateUserSource(TestServer.AdminUsername), default));

        // The hard reset needs no reset secret and sets the password directly. For an unknown user
        // it returns null.
        var hard = await service.ResetPasswordHardAsync((ManicTimeUser)service.CreateUserSource(TestServer.AdminUsername, password: "hard", token: "t2", cookieSecret: "c2"), default);
        Assert.True(server.Resolve<PasswordHasher>().VerifyPassword((await ReadAsync(server, admin.UserId)).Password!, "hard"));
        Assert.Null(await service.ResetPasswordHardAsync((ManicTimeUser)service.CreateUserSource("nobody@example.com", password: "p", token: "t", cookieSecret: "c"), default));
    }

    [Fact]
    public async Task EmailMailErrorPrimaryTeamAndDeactivation_AreSaved()
    {
        await using var server = await TestServer.StartAsync(web: false);
        var service = server.Resolve<UserService>();
        var admin = await server.AdminAsync();
        // Saved locked: the mail error below is accepted for this user but refused for the
        // unlocked admin.
        var locked = await server.Resolve<IUserDatabase>().SaveAsync(ServerUser.CreateNew("ManicTime", "l@example.com", "l@example.com", "L", null).Lock("h"), default);

        // Changing the e-mail also changes the username and key, keeps the password and replaces
        // the token.
        await service.ChangeUserEmailAsync(admin.UserId, "boss@example.com", default);
        var changed = await ReadAsync(server, admin.UserId);
        Assert.Equal(("boss@example.com", "boss@example.com", admin.Password), (changed.Username, changed.UserKey, changed.Password));
        Assert.NotEqual(admin.Token, changed.Token);

        await service.SetMailErrorAsync(locked.UserId, "bounced", default);
        Assert.Equal("bounced", (await ReadAsync(server, locked.UserId)).MailError);
        await Assert.ThrowsAsync<InvalidOperationException>(() => service.SetMailErrorAsync(admin.UserId, "x", default));
        // An unknown id gives ArgumentException, unlike the InvalidOperationException for an
        // existing but unsuitable user.
        await Assert.ThrowsAsync<ArgumentException>(() => service.SetMailErrorAsync(999, "x", default));

        // Team id 4 is stored as given, with no team created first.
        await service.SetPrimaryTeamAsync(admin.UserId, 4, default);
        Assert.Equal(4, (await ReadAsync(server, admin.UserId)).PrimaryTeamId);
        await service.DeactivateUserAsync(locked, default);
        Assert.Equal(ServerUser.DeactivatedStatus, (await ReadAsync(server, locked.UserId)).Status);
    }

    [Fact]
    public async Task DeleteUser_RemovesTheUserAndEverythingOfIt()
    {
        await using var server = await TestServer.StartAsync(web: false);
        var admin = await server.AdminAsync();
        var user = await server.AddLocalUserAsync("gone@example.com");
        var database = server.Resolve<Database>();
        // The user's rows sit next to the admin's in roles, leaves, teams and assignments, so each
        // check can show that only the user's data went.
        await database.ExecuteAsync("""
            INSERT INTO timelines VALUES ('t1', $id, 'Computer', 'T1'), ('t2', $admin, 'Computer', 'T2');
            INSERT INTO tags (timeline_key, start_time, end_time, text) VALUES ('t1', 'a', 'b', 'x');
            UPDATE server_roles SET members = json_array($id, $admin);
            INSERT INTO leaves (user_id) VALUES ($id), ($admin);
            INSERT INTO notifications (user_id) VALUES ($id);
            INSERT INTO annual_leaves (user_id) VALUES ($id);
            INSERT INTO teams (name, members) VALUES ('team', json_array(json_object('UserId', $id, 'Operations', json_array()), json_object('UserId', $admin, 'Operations', json_array())));
            INSERT INTO assignments (expert_id, client_id) VALUES ($id, $admin), ($admin, $admin);
            INSERT INTO settings VALUES ('User:' || $id, 'Theme', '"dark"');
            """, default, ("$id", user.UserId), ("$admin", admin.UserId));
        // Custom work time is a global setting list with one entry per user, written through the
        // settings updater.
        await server.SetSettingAsync("WorkTimeCustomWorkTime", new[] { new { UserId = user.UserId, Hours = 6 }, new { UserId = admin.UserId, Hours = 7 } });
        // A screenshot folder named by the user id must be removed with the user.
        var screenshots = Directory.CreateDirectory(Path.Combine(server.DataDir, "Screenshots", user.UserId.ToString())).FullName;
        File.WriteAllText(Path.Combine(screenshots, "1.jpg"), "x");

        await server.Resolve<UserService>().DeleteAsync(user.UserId, default);

        // Even with users marked as deleted included, only the admin remains, so the row is
        // removed, not just marked.
        Assert.Equal([admin.UserId], (await server.Resolve<IUserDatabase>().GetAsync(UserDatabaseQuery.All with { IncludeMarkedAsDeleted = true }, default)).Select(u => u.UserId));
        Assert.Equal([$"[{admin.UserId}]"], await database.QueryAsync("SELECT members FROM server_roles", r => r.GetString(0), default));
        Assert.Equal(["t2"], await database.QueryAsync("SELECT timeline_key FROM timelines", r => r.GetString(0), default));
        var counts = await database.QueryAsync("""
            SELECT (SELECT count(*) FROM tags), (SELECT count(*) FROM notifications), (SELECT count(*) FROM annual_leaves),
                   (SELECT count(*) FROM settings WHERE scope LIKE 'User:%'), (SELECT count(*) FROM leaves), (SELECT count(*) FROM assignments)
            """, r => Enumerable.Range(0, 6).Select(r.GetInt32).ToArray(), default);
        // Columns in order: tags, notifications, annual leaves, user settings, leaves,
        // assignments. The first four drop to zero. Leaves and assignments keep only the admin's
        // row, the assignment where the admin is both expert and client.
        Assert.Equal(new[] { 0, 0, 0, 0, 1, 1 }, counts.Single());
        // The team row stays, but the user's id no longer appears in its members JSON.
        Assert.DoesNotContain(user.UserId.ToString(), await database.QueryAsync("SELECT members FROM teams", r => r.GetString(0), default).ContinueWith(t => t.Result.Single()));
        // Only the admin's work time entry remains.
        Assert.Equal([admin.UserId], server.Resolve<GlobalAppSettings>().GetSnapshot().GetWorkTimeCustomWorkTime().Select(w => w.UserId));
        Assert.False(Directory.Exists(screenshots));

        // Deleting again, or deleting an id that never existed, must complete without throwing.
        await server.Resolve<UserService>().DeleteAsync(user.UserId, default);
        await server.Resolve<UserService>().DeleteAsync(999, default);
    }

    [Fact]
    public async Task RemoveAllDeletedUserReferences_ClearsWhatRefersToDeletedUsers()
    {
        await using var server = await TestServer.StartAsync(web: false);
        var user = await server.AddLocalUserAsync("gone@example.com");
        // The user is only marked deleted, so its row stays while the references are cleared.
        await server.Resolve<IUserDatabase>().SaveAsync(user.Delete(), default);
        var database = server.Resolve<Database>();
        await database.ExecuteAsync("INSERT INTO leaves (user_id) VALUES ($id); INSERT INTO notifications (user_id) VALUES ($id)", default, ("$id", user.UserId));

        await server.Resolve<UserService>().RemoveAllDeletedUserReferencesAsync(default);

        // Leaves and notifications are both emptied for the deleted user.
        Assert.Equal(new[] { 0 }, await database.QueryAsync("SELECT (SELECT count(*) FROM leaves) + (SELECT count(*) FROM notifications)", r => r.GetInt32(0), default));
    }

    [Fact]
    public async Task RemoveAllExpiredPasswordResets_RemovesOldAndUndatedResets()
    {
        await using var server = await TestServer.StartAsync(web: false);
        var database = server.Resolve<IUserDatabase>();
        ServerUser Reset(string name, DateTime? date) => ServerUser.CreateNew("ManicTime", name, name, name, null) with { PasswordResetSecret = "s", PasswordResetDate = date };
        // 25 hours back counts as expired and 23 hours does not, so the cutoff lies between them.
        // A missing date counts as expired.
        var old = await database.SaveAsync(Reset("old", DateTime.UtcNow.AddHours(-25)), default);
        var undated = await database.SaveAsync(Reset("undated", null), default);
        var recent = await database.SaveAsync(Reset("recent", DateTime.UtcNow.AddHours(-23)), default);

        await server.Resolve<UserService>().RemoveAllExpiredPasswordResetsAsync(default);

        Assert.Null((await ReadAsync(server, old.UserId)).PasswordResetSecret);
        Assert.Null((await ReadAsync(server, undated.UserId)).PasswordResetSecret);
        Assert.Equal("s", (await ReadAsync(server, recent.UserId)).PasswordResetSecret);
    }

    [Fact]
    public async Task RenameDuplicateUsernames_KeepsOneName_AndUnderWindowsTheDirectorysAccount()
    {
        await using var server = await TestServer.StartAsync(web: false);
        // Three users whose names differ only in case, added in this order with the Windows user
        // type on a server without Windows authentication.
        var names = await AddNamedUsersAsync(server, "Windows", "bob", "Bob", "BOB");

        await server.Resolve<UserService>().RenameDuplicateUsernamesAsync(default);
        // The first keeps its name, and later ones get _old, then _old1, in insertion order.
        Assert.Equal(["bob", "Bob_old", "BOB_old1"], await NamesAsync(server, names));

        // The accounts file lists one account spelled like the second name. Its security id
        // matches none of the keys, so the match is by name.
        var accounts = WriteAccounts(server, ("S-2", "Bob", "Bob", null));
        await using var windows = await TestServer.StartAsync(false, null, "--AuthenticationType", "Windows", "--WindowsAccountsFile", accounts);
        var windowsNames = await AddNamedUsersAsync(windows, "Windows", "bob", "Bob", "BOB", "Bob");
        await windows.Resolve<UserService>().RenameDuplicateUsernamesAsync(default);
        // Of the two users spelled like the directory account, only the first keeps the plain
        // name. The others are suffixed in order: _old, _old1, _old2.
        Assert.Equal(["bob_old", "Bob", "BOB_old1", "Bob_old2"], await NamesAsync(windows, windowsNames));
    }

    [Fact]
    public async Task RefreshFromTheWindowsDirectory_SavesChangedDetails_OnlyUnderWindows()
    {
        // This server has neither Windows authentication nor the accounts file argument, so the
        // refresh leaves the user unchanged.
        await using var other = await TestServer.StartAsync(web: false);
        var accounts = WriteAccounts(other, ("S-1", "HOST\\bob", "Bob Smith", "bob@example.com"));
        var user = await other.Resolve<IUserDatabase>().SaveAsync(ServerUser.CreateNew("Windows", "S-1", "HOST\\robert", "Robert", null), default);
        await other.Resolve<UserService>().UpdateUserDetailsFromActiveDirectoryAsync([user], default);
        Assert.Equal(user, await ReadAsync(other, user.UserId));

        await using var server = await TestServer.StartAsync(false, null, "--AuthenticationType", "Windows", "--WindowsAccountsFile", accounts);
        // Resetting UserId to 0 saves the user as a new row in the second server's own database.
        user = await server.Resolve<IUserDatabase>().SaveAsync(user with { UserId = 0 }, default);
        await server.Resolve<UserService>().UpdateUserDetailsFromActiveDirectoryAsync([user], default);

        var refreshed = await ReadAsync(server, user.UserId);
        // The account matched by security id, which stays the key, supplies the new username,
        // display name and e-mail.
        Assert.Equal(("HOST\\bob", "Bob Smith", "bob@example.com", "S-1"), (refreshed.Username, refreshed.DisplayName, refreshed.Email, refreshed.UserKey));
    }

    [Fact]
    public async Task AllowedOperations_FollowTheBuildersRules()
    {
        await using var server = await TestServer.StartAsync(web: false);
        var service = server.Resolve<UserService>();
        var admin = await server.AdminAsync();
        var other = await server.AddLocalUserAsync("other@example.com");
        var archived = await server.Resolve<IUserDatabase>().SaveAsync((await server.AddLocalUserAsync("old@example.com")).Archive(), default);

        // Operations are computed for each user as seen by the admin. The fourth user is a deleted
        // copy given id 99.
        var operations = await service.GetAllowedUserOperationsRangeForUsers([admin, other, archived, other.Delete() with { UserId = 99 }], admin.UserId, default);

        // The admin acting on itself gets only ApplyPasswordReset, and another active user also
        // gets the temporary password mail. An archived user can only be deleted, and a deleted
        // user gets nothing.
        Assert.Equal([ServerUserOperation.ApplyPasswordReset], operations[admin.UserId]);
        Assert.Equal([ServerUserOperation.SendMailWithTemporaryPassword, ServerUserOperation.ApplyPasswordReset], operations[other.UserId]);
        Assert.Equal([ServerUserOperation.DeleteUser], operations[archived.UserId]);
        Assert.Empty(operations[99]);
        // The single-user methods must agree with the range method.
        Assert.Equal(operations[other.UserId], await service.GetAllowedOperationsAsync(other, admin.UserId));
        Assert.True(await service.IsOperationAllowedAsync(other, admin.UserId, ServerUserOperation.SendMailWithTemporaryPassword, default));
        Assert.False(await service.IsOperationAllowedAsync(admin, admin.UserId, ServerUserOperation.SendMailWithTemporaryPassword, default));
    }

    [Fact]
    public async Task VisibleUsers_AreAllWithViewUsers_ElseTheTeamMembersWhereTheUserHoldsIt()
    {
        await using var server = await TestServer.StartAsync(web: false);
        var admin = await server.AdminAsync();
        var (user, mate, stranger) = (await server.AddLocalUserAsync("u@example.com"), await server.AddLocalUserAsync("m@example.com"), await server.AddLocalUserAsync("s@example.com"));
        var teams = server.Resolve<TeamDatabase>();
        // The user holds ViewUsers only in the first team, so that team's mate is visible and the
        // second team's member is not.
        await teams.SaveAsync(new Team(0, "viewed", [new TeamMember(user.UserId, [Operation.ViewUsers]), new TeamMember(mate.UserId, [])]), default);
        await teams.SaveAsync(new Team(0, "not viewed", [new TeamMember(user.UserId, []), new TeamMember(stranger.UserId, [])]), default);
        var checker = server.Resolve<VisibleUsersChecker>();

        // The admin sees all four users: itself and the three added.
        Assert.Equal(4, (await server.AsUserAsync(admin, () => checker.GetAllUsersVisibleToCurrentUserAsync())).Length);
        Assert.Equal([user.UserId, mate.UserId], (await server.AsUserAsync(user, () => checker.GetAllUsersVisibleToCurrentUserAsync())).Select(u => u.UserId));
        // Filtering a given list keeps only the visible ids, and an empty list gives an empty
        // result.
        Assert.Equal([mate.UserId], (await server.AsUserAsync(user, () => checker.GetUsersVisibleToCurrentUserAsync([mate.UserId, stranger.UserId]))).Select(u => u.UserId));
        Assert.Empty(await server.AsUserAsync(admin, () => checker.GetUsersVisibleToCurrentUserAsync([])));

        // With multitenancy on, even the admin sees only itself.
        await server.SetSettingAsync("Multitenancy", true);
        Assert.Equal([admin.UserId], (await server.AsUserAsync(admin, () => checker.GetAllUsersVisibleToCurrentUserAsync())).Select(u => u.UserId));
    }

    private static ManicTimeUser ResetSource(UserService service, string resetSecret)
    {
        return (ManicTimeUser)service.CreateUserSource(TestServer.AdminUsername, password: "p", token: "t", cookieSecret: "c", passwordResetSecret: resetSecret);
    }

    /// <summary>
    /// The later empty --Setup:AdminUsername overrides the value TestServer always passes.
    /// </summary>
    private static Task<TestServer> StartWithoutAdminAsync() => TestServer.StartAsync(false, null, "--Setup:AdminUsername", "");

    private static async Task<ServerUser> ReadAsync(TestServer server, int userId)
    {
        // Reads the stored row whether or not it is marked deleted. Single fails unless exactly
        // one user has the id.
        return (await server.Resolve<IUserDatabase>().GetAsync(UserDatabaseQuery.All.WithUserId(userId) with { IncludeMarkedAsDeleted = true }, default)).Single();
    }

    private static async Task<int[]> AddNamedUsersAsync(TestServer server, string userType, params string[] usernames)
    {
        var ids = new List<int>();
        foreach (var username in usernames)
            ids.Add((await server.Resolve<IUserDatabase>().SaveAsync(ServerUser.CreateNew(userType, "S-" + username, username, username, null), default)).UserId);
        return ids.ToArray();
    }

    private static async Task<string?[]> NamesAsync(TestServer server, int[] userIds)
    {
        return (await server.Resolve<IUserDatabase>().GetUsersAsync(default, userIds)).Select(u => u.Username).ToArray();
    }

    private static string WriteAccounts(TestServer server, params (string SecurityId, string AccountName, string DisplayName, string? Email)[] accounts)
    {
        var path = Path.Combine(server.DataDir, "accounts.json");
        // Serialised as an array of objects whose properties are SecurityId, AccountName,
        // DisplayName and Email.
        File.WriteAllText(path, Newtonsoft.Json.JsonConvert.SerializeObject(accounts.Select(a => new { a.SecurityId, a.AccountName, a.DisplayName, a.Email })));
        return path;
    }

    private class OtherSource : IUserSource
    {
        public string UserType => "Google";
        public string UserKey => "key";
        public string Username => "someone";
        public Task<UserDetails?> GetUserDetailsAsync(TimeSpan timeout, CancellationToken cancellationToken) => Task.FromResult<UserDetails?>(null);
    }
}
