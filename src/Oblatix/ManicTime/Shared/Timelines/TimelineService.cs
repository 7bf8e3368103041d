/*
 * Reads and deletes rows of the timelines table. Each query selects the Columns list in that
 * order, and the static Read maps the row to a Timeline by position, so the list and Read must
 * change together. ServerTagTimelineService relies on both.
 */
using Microsoft.Data.Sqlite;
using Oblatix.ManicTime.Server.Data;

namespace Oblatix.ManicTime.Shared.Timelines;

/// <summary>
/// A timeline of the timelines table. UserId is the owner's id under another name.
/// </summary>
public record Timeline(string TimelineKey, int OwnerId, string SchemaName, string? DisplayName)
{
    public int UserId => OwnerId;
}

public interface ITimelineService
{
    Task<Timeline?> GetTimelineAsync(string timelineKey, CancellationToken cancellationToken);

    Task<Timeline[]> GetTimelinesAsync(CancellationToken cancellationToken);

    Task DeleteTimelineAsync(string timelineKey, string reason, int? deletedByUserId, CancellationToken cancellationToken);
}

public class TimelineService(Database database, ILogger<TimelineService> logger) : ITimelineService
{
    public const string Columns = "timeline_key, owner_id, schema_name, display_name";

    public async Task<Timeline?> GetTimelineAsync(string timelineKey, CancellationToken cancellationToken)
    {
        var timelines = await database.QueryAsync("SELECT " + Columns + " FROM timelines WHERE timeline_key = $key", Read, cancellationToken,
            ("$key", timelineKey)).ConfigureAwait(false);
        // Gives null when no row matches; SingleOrDefault throws if more than one does.
        return timelines.SingleOrDefault();
    }

    public Task<Timeline[]> GetTimelinesAsync(CancellationToken cancellationToken)
    {
        return database.QueryAsync("SELECT " + Columns + " FROM timelines ORDER BY timeline_key", Read, cancellationToken);
    }

    /// <summary>
    /// Deletes the timeline with its tags.
    /// </summary>
    public async Task DeleteTimelineAsync(string timelineKey, string reason, int? deletedByUserId, CancellationToken cancellationToken)
    {
        // Removes the timeline's tags before its row in one command text, with both statements
        // bound to the same $key.
        await database.ExecuteAsync("DELETE FROM tags WHERE timeline_key = $key; DELETE FROM timelines WHERE timeline_key = $key",
            cancellationToken, ("$key", timelineKey)).ConfigureAwait(false);
        // Logs the reason and the deleting user's id, which may be null.
        logger.LogInformation("Timeline {TimelineKey} deleted ({Reason}) by user {UserId}", timelineKey, reason, deletedByUserId);
    }

    public static Timeline Read(SqliteDataReader reader)
    {
        // display_name may be NULL; the as cast turns DBNull into null.
        return new Timeline(reader.GetString(0), reader.GetInt32(1), reader.GetString(2), reader[3] as string);
    }
}
