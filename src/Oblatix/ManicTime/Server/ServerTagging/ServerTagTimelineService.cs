using Oblatix.ManicTime.Server.Data;
using Oblatix.ManicTime.Shared.Timelines;

namespace Oblatix.ManicTime.Server.ServerTagging;

/// <summary>
/// Finds the timeline that holds a user's server tags, told apart by its schema name.
/// </summary>
public class ServerTagTimelineService(Database database)
{
    public const string SchemaName = "ServerTags";

    public async Task<Timeline?> GetServerTagTimelineAsync(int ownerId, CancellationToken cancellationToken)
    {
        var timelines = await database.QueryAsync(
            "SELECT " + TimelineService.Columns + " FROM timelines WHERE owner_id = $ownerId AND schema_name = $schemaName ORDER BY timeline_key LIMIT 1",
            TimelineService.Read, cancellationToken, ("$ownerId", ownerId), ("$schemaName", SchemaName)).ConfigureAwait(false);
        return timelines.SingleOrDefault();
    }
}
