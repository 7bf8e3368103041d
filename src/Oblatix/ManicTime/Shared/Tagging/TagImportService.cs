/*
 * Copies the tags of a source timeline onto a target timeline within one connection and
 * transaction. Both tag lists are read first. Each source tag is inserted unless, in Reject mode,
 * it overlaps a tag already on the target or one imported earlier in this run. Nothing is kept if
 * the method fails before the commit.
 */
using Oblatix.ManicTime.Server.Data;
using Oblatix.ManicTime.Shared.Timelines;

namespace Oblatix.ManicTime.Shared.Tagging;

public enum TagMode
{
    /// <summary>
    /// A tag that overlaps a tag already on the target is not imported.
    /// </summary>
    Reject,
}

/// <summary>
/// Copies tags from one timeline onto another.
/// </summary>
public class TagImportService(Database database)
{
    public async Task ImportFromTimelineAsync(Timeline target, Timeline source, TagMode tagMode, CancellationToken cancellationToken)
    {
        await using var connection = database.Open();
        await using var transaction = connection.BeginTransaction();
        var targetTags = await ReadTagsAsync(target.TimelineKey).ConfigureAwait(false);
        foreach (var tag in await ReadTagsAsync(source.TimelineKey).ConfigureAwait(false))
        {
            // Times are compared as strings in ordinal order, and both tests are strict, so
            // touching ranges do not overlap. For example, a target tag 10:00–11:00 and a source
            // tag 11:00–12:00 give "11:00" < "11:00" false, so the source tag is imported.
            if (tagMode == TagMode.Reject && targetTags.Any(t => string.CompareOrdinal(t.Start, tag.End) < 0 && string.CompareOrdinal(tag.Start, t.End) < 0))
                continue;

            await using var insert = Database.CreateCommand(connection, "INSERT INTO tags (timeline_key, start_time, end_time, text) VALUES ($key, $start, $end, $text)",
                ("$key", target.TimelineKey), ("$start", tag.Start), ("$end", tag.End), ("$text", tag.Text));
            insert.Transaction = transaction;
            await insert.ExecuteNonQueryAsync(cancellationToken).ConfigureAwait(false);
            // Adding the inserted tag to the target list means a later source tag that overlaps it
            // is rejected too.
            targetTags.Add(tag);
        }
        await transaction.CommitAsync(cancellationToken).ConfigureAwait(false);

        // A local function so it reuses the open connection and transaction; it runs only after
        // both exist.
        async Task<List<(string Start, string End, string Text)>> ReadTagsAsync(string timelineKey)
        {
            await using var select = Database.CreateCommand(connection, "SELECT start_time, end_time, text FROM tags WHERE timeline_key = $key ORDER BY start_time", ("$key", timelineKey));
            select.Transaction = transaction;
            await using var reader = await select.ExecuteReaderAsync(cancellationToken).ConfigureAwait(false);
            var tags = new List<(string, string, string)>();
            while (await reader.ReadAsync(cancellationToken).ConfigureAwait(false))
                tags.Add((reader.GetString(0), reader.GetString(1), reader.GetString(2)));
            return tags;
        }
    }
}
