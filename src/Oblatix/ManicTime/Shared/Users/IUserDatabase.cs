namespace Oblatix.ManicTime.Shared.Users;

public interface IUserDatabase
{
    Task<ServerUser[]> GetAsync(UserDatabaseQuery query, CancellationToken cancellationToken);

    /// <summary>
    /// Inserts a new user (user id 0) and gives it its id, or updates an existing one.
    /// </summary>
    Task<ServerUser> SaveAsync(ServerUser user, CancellationToken cancellationToken);

    Task DeleteAsync(int userId, CancellationToken cancellationToken);

    /// <summary>
    /// Clears every row that still refers to a user who is marked deleted or gone.
    /// </summary>
    Task RemoveAllDeletedUserReferencesAsync(CancellationToken cancellationToken);

    Task<ServerUser[]> GetAllUsersAsync(CancellationToken cancellationToken);

    Task<ServerUser[]> GetUsersAsync(CancellationToken cancellationToken, params int[] userIds);
}

public record UserDatabaseQuery
{
    public static readonly UserDatabaseQuery All = new() { IncludeArchived = true, IncludeMarkedAsDeleted = false };

    public int[]? UserIds { get; init; }
    public string? UserType { get; init; }
    public string? UserKey { get; init; }
    public bool IncludeArchived { get; init; }
    public bool IncludeMarkedAsDeleted { get; init; }

    public UserDatabaseQuery WithUserIds(params int[] userIds) => this with { UserIds = userIds };

    public UserDatabaseQuery WithUserId(int userId) => WithUserIds(userId);

    public UserDatabaseQuery WithUserTypeAndKey(string userType, string userKey) => this with { UserType = userType, UserKey = userKey };
}
