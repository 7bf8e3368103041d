/*
 * Maps ServerUser records to the SQLite users table and back, through the Database wrapper's query
 * and execute calls. One column list drives the SELECT, INSERT and UPDATE statements, and Read
 * depends on its order. Saving inserts when UserId is 0 and updates otherwise. DeleteAsync removes
 * a row outright, and RemoveAllDeletedUserReferencesAsync then clears rows in other tables that
 * point at users who are gone or marked deleted.
 */
using System.Globalization;
using Microsoft.Data.Sqlite;
using Newtonsoft.Json;
using Oblatix.ManicTime.Server.Data;

namespace Oblatix.ManicTime.Shared.Users;

public class UserDatabase(Database database) : IUserDatabase
{
    /// <summary>
    /// Order matters: Read takes id, user_type and user_key by position 0 to 2, and SaveAsync turns
    /// each name into a $ parameter, so a new column needs a matching entry in SaveAsync's values
    /// and in Read.
    /// </summary>
    private const string Columns = "user_type, user_key, username, display_name, email, password, token, cookie_secret, lock_secret, " +
        "password_reset_secret, password_reset_date, mail_error, status, primary_team_id, archived, deleted";

    // Rows of other tables whose user is not a live user.
    private const string RemoveReferencesSql = """
        DELETE FROM leaves WHERE user_id NOT IN (SELECT id FROM users WHERE deleted = 0);
        DELETE FROM annual_leaves WHERE user_id NOT IN (SELECT id FROM users WHERE deleted = 0);
        DELETE FROM notifications WHERE user_id NOT IN (SELECT id FROM users WHERE deleted = 0);
        DELETE FROM assignments WHERE expert_id NOT IN (SELECT id FROM users WHERE deleted = 0) OR client_id NOT IN (SELECT id FROM users WHERE deleted = 0);
        DELETE FROM tags WHERE timeline_key IN (SELECT timeline_key FROM timelines WHERE owner_id NOT IN (SELECT id FROM users WHERE deleted = 0));
        DELETE FROM timelines WHERE owner_id NOT IN (SELECT id FROM users WHERE deleted = 0);
        DELETE FROM settings WHERE scope LIKE 'User:%' AND CAST(substr(scope, 6) AS INTEGER) NOT IN (SELECT id FROM users WHERE deleted = 0);
        UPDATE server_roles SET members = (SELECT json_group_array(value) FROM json_each(server_roles.members) WHERE value IN (SELECT id FROM users WHERE deleted = 0));
        UPDATE teams SET members = (SELECT json_group_array(json(value)) FROM json_each(teams.members) WHERE json_extract(value, '$.UserId') IN (SELECT id FROM users WHERE deleted = 0));
        """;

    public Task<ServerUser[]> GetAsync(UserDatabaseQuery query, CancellationToken cancellationToken)
    {
        // Each filter is skipped when its parameter is null. $ids is a JSON array expanded by
        // json_each, so [3,7] keeps ids 3 and 7, and the key is compared only together with the
        // type. Archived and deleted rows are left out unless the query asks for them.
        return database.QueryAsync("SELECT id, " + Columns + """
             FROM users
            WHERE ($ids IS NULL OR id IN (SELECT value FROM json_each($ids)))
              AND ($type IS NULL OR (user_type = $type AND user_key = $key))
              AND ($archived = 1 OR archived = 0)
              AND ($deleted = 1 OR deleted = 0)
            ORDER BY id
            """, Read, cancellationToken,
            ("$ids", query.UserIds == null ? null : JsonConvert.SerializeObject(query.UserIds)),
            ("$type", query.UserType), ("$key", query.UserKey),
            ("$archived", query.IncludeArchived), ("$deleted", query.IncludeMarkedAsDeleted));
    }

    public async Task<ServerUser> SaveAsync(ServerUser user, CancellationToken cancellationToken)
    {
        (string, object?)[] values =
        [
            ("$id", user.UserId), ("$user_type", user.UserType), ("$user_key", user.UserKey), ("$username", user.Username),
            ("$display_name", user.DisplayName), ("$email", user.Email), ("$password", user.Password), ("$token", user.Token),
            ("$cookie_secret", user.CookieSecret), ("$lock_secret", user.LockSecret), ("$password_reset_secret", user.PasswordResetSecret),
            ("$password_reset_date", user.PasswordResetDate?.ToString("O", CultureInfo.InvariantCulture)), ("$mail_error", user.MailError),
            ("$status", user.Status), ("$primary_team_id", user.PrimaryTeamId), ("$archived", user.Archived), ("$deleted", user.Deleted),
        ];
        // Builds the parameter list from the column list, so "user_type, user_key" becomes
        // "$user_type, $user_key" and matches the names in values.
        var parameters = string.Join(", ", Columns.Split(", ").Select(column => "$" + column));
        // Id 0 marks an unsaved user. The returned copy carries the id SQLite assigned, and saving
        // the original again would insert a second row.
        if (user.UserId == 0)
        {
            var ids = await database.QueryAsync("INSERT INTO users (" + Columns + ") VALUES (" + parameters + ") RETURNING id",
                reader => reader.GetInt32(0), cancellationToken, values).ConfigureAwait(false);
            return user with { UserId = ids[0] };
        }

        // An id that matches no row updates nothing, and the user is still returned as given.
        await database.ExecuteAsync("UPDATE users SET (" + Columns + ") = (" + parameters + ") WHERE id = $id", cancellationToken, values).ConfigureAwait(false);
        return user;
    }

    public Task DeleteAsync(int userId, CancellationToken cancellationToken)
    {
        return database.ExecuteAsync("DELETE FROM users WHERE id = $id", cancellationToken, ("$id", userId));
    }

    /// <summary>
    /// Meant to run after users are deleted: it removes rows for any user id that has no users row
    /// or has deleted set. Tags are cleared before timelines because they are found through their
    /// timeline's owner. A settings scope such as User:42 yields id 42 via substr from position 6,
    /// and role and team member lists are rebuilt keeping only live ids.
    /// </summary>
    public Task RemoveAllDeletedUserReferencesAsync(CancellationToken cancellationToken)
    {
        return database.ExecuteAsync(RemoveReferencesSql, cancellationToken);
    }

    public Task<ServerUser[]> GetAllUsersAsync(CancellationToken cancellationToken) => GetAsync(UserDatabaseQuery.All, cancellationToken);

    public Task<ServerUser[]> GetUsersAsync(CancellationToken cancellationToken, params int[] userIds)
    {
        return GetAsync(UserDatabaseQuery.All.WithUserIds(userIds), cancellationToken);
    }

    private static ServerUser Read(SqliteDataReader reader)
    {
        // A NULL column comes back as DBNull, which the as cast turns into null.
        string? Text(string column) => reader[column] as string;
        // The date was written in round-trip "O" form and is parsed with RoundtripKind, so a UTC
        // date comes back as UTC. primary_team_id arrives as a SQLite 64-bit integer, and anything
        // else, such as NULL, gives null.
        return new ServerUser
        {
            UserId = reader.GetInt32(0), UserType = reader.GetString(1), UserKey = reader.GetString(2), Username = Text("username"),
            DisplayName = Text("display_name"), Email = Text("email"), Password = Text("password"), Token = Text("token"),
            CookieSecret = Text("cookie_secret"), LockSecret = Text("lock_secret"), PasswordResetSecret = Text("password_reset_secret"),
            PasswordResetDate = Text("password_reset_date") is { } date ? DateTime.Parse(date, CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind) : null,
            MailError = Text("mail_error"), Status = Convert.ToInt32(reader["status"], CultureInfo.InvariantCulture),
            PrimaryTeamId = reader["primary_team_id"] is long teamId ? (int)teamId : null,
            Archived = Convert.ToBoolean(reader["archived"], CultureInfo.InvariantCulture), Deleted = Convert.ToBoolean(reader["deleted"], CultureInfo.InvariantCulture),
        };
    }
}
