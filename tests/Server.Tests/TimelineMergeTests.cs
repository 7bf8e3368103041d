/*
 * Tests for merging a timeline into the admin's server tag timeline through
 * MyTimelinesControllerService, run under a chosen user with AsUserAsync on a container without a
 * web host. Fixtures write rows straight into the timelines and tags tables. Checks read them back
 * as sorted strings, so each test sees exactly which rows survive a merge or a refused one. A last
 * test covers the per-timeline update lock.
 */
using Oblatix.ManicTime.Server;
using Oblatix.ManicTime.Server.Controllers.WebSite.Admin.Settings.MyTimelines;
using Oblatix.ManicTime.Server.Data;
using Oblatix.ManicTime.Server.Security;
using Oblatix.ManicTime.Shared.Timelines.Locking;
using Oblatix.ManicTime.Shared.Users;
using Xunit;

namespace Server.Tests;

public class TimelineMergeTests
{
    [Fact]
    public async Task Merge_CopiesTheTagsThatDoNotOverlap_ThenDeletesTheSource()
    {
        await using var server = await TestServer.StartAsync(web: false);
        var admin = await PutTimelinesAsync(server);

        await server.AsUserAsync(admin, () => MergeAsync(server, "source"));

        // The 08:30 to 09:30 tag overlaps the kept 08:00 to 09:00 one and is dropped. The 10:00 to
        // 11:00 tag moves over, and the source timeline is gone.
        Assert.Equal(["server|08:00|09:00|kept", "server|10:00|11:00|copied"], await TagsAsync(server));
        Assert.Equal(["server"], await TimelineKeysAsync(server));
    }

    [Fact]
    public async Task Merge_RefusesWhatItCannotMerge_AndChangesNothing()
    {
        await using var server = await TestServer.StartAsync(web: false);
        var admin = await PutTimelinesAsync(server);
        var user = await server.AddLocalUserAsync("user@example.com");
        // A Computer timeline owned by another user, which a merge run as the admin must refuse.
        await server.Resolve<Database>().ExecuteAsync("INSERT INTO timelines VALUES ('orphan', $owner, 'Computer', 'O')", default, ("$owner", user.UserId));

        await server.AsUserAsync(admin, async () =>
        {
            // An unknown key gives NotFound; another owner's timeline and the server timeline
            // itself give validation errors.
            await Assert.ThrowsAsync<NotFoundException>(() => MergeAsync(server, "unknown"));
            await Assert.ThrowsAsync<OperationValidationException>(() => MergeAsync(server, "orphan"));
            return await Assert.ThrowsAsync<OperationValidationException>(() => MergeAsync(server, "server"));
        });
        await server.AsUserAsync(user, () => Assert.ThrowsAsync<NotAuthorizedException>(() => MergeAsync(server, "source")));

        // Every refusal left the three timelines and three tags as they were.
        Assert.Equal(["orphan", "server", "source"], await TimelineKeysAsync(server));
        Assert.Equal(3, (await TagsAsync(server)).Length);
    }

    [Fact]
    public async Task Merge_LeavesTheSource_WhenTheImportFails()
    {
        await using var server = await TestServer.StartAsync(web: false);
        var admin = await PutTimelinesAsync(server);
        // The trigger aborts every insert into tags, so copying fails and the source must stay.
        await server.Resolve<Database>().ExecuteAsync("CREATE TRIGGER fail BEFORE INSERT ON tags BEGIN SELECT RAISE(ABORT, 'full'); END", default);

        await server.AsUserAsync(admin, () => Assert.ThrowsAnyAsync<Exception>(() => MergeAsync(server, "source")));

        Assert.Equal(["server", "source"], await TimelineKeysAsync(server));
    }

    [Fact]
    public async Task TimelineLock_MakesASecondCallerWait_AndTimesOut()
    {
        var locks = new TimelineLockService();
        var first = await locks.LockTimelineForUpdateAsync("t", TimeSpan.FromSeconds(1), default);

        // A second caller on the same key gives up after its 50 ms wait.
        await Assert.ThrowsAsync<TimeoutException>(() => locks.LockTimelineForUpdateAsync("t", TimeSpan.FromMilliseconds(50), default));
        var waiting = locks.LockTimelineForUpdateAsync("t", TimeSpan.FromSeconds(5), default);
        // Another key is granted at once while the waiter on t is still pending.
        using (await locks.LockTimelineForUpdateAsync("other", TimeSpan.FromMilliseconds(50), default))
            Assert.False(waiting.IsCompleted);
        // Releasing the first holder lets the waiter finish within its 5 s timeout.
        first.Dispose();
        (await waiting).Dispose();
    }

    /// <summary>
    /// Returns a bool only because AsUserAsync needs a Task&lt;T&gt;.
    /// </summary>
    private static async Task<bool> MergeAsync(TestServer server, string sourceKey)
    {
        await server.Resolve<MyTimelinesControllerService>().MergeTimelineIntoServerTagTimelineAsync(sourceKey, default);
        return true;
    }

    /// <summary>
    /// The admin's server tag timeline with one tag, and a source timeline with a tag that overlaps
    /// it and one that does not.
    /// </summary>
    private static async Task<ServerUser> PutTimelinesAsync(TestServer server)
    {
        var admin = await server.AdminAsync();
        // Timelines are inserted by position as key, owner, type and name, and times are ISO text.
        await server.Resolve<Database>().ExecuteAsync("""
            INSERT INTO timelines VALUES ('server', $owner, 'ServerTags', 'Server tags'), ('source', $owner, 'Computer', 'Laptop');
            INSERT INTO tags (timeline_key, start_time, end_time, text) VALUES
                ('server', '2026-01-01T08:00:00', '2026-01-01T09:00:00', 'kept'),
                ('source', '2026-01-01T08:30:00', '2026-01-01T09:30:00', 'rejected'),
                ('source', '2026-01-01T10:00:00', '2026-01-01T11:00:00', 'copied');
            """, default, ("$owner", admin.UserId));
        return admin;
    }

    private static Task<string[]> TagsAsync(TestServer server)
    {
        // substr from character 12 for 5 takes HH:mm from the ISO text, so a row reads
        // server|08:00|09:00|kept.
        return server.Resolve<Database>().QueryAsync("SELECT timeline_key, substr(start_time, 12, 5), substr(end_time, 12, 5), text FROM tags ORDER BY start_time",
            r => $"{r.GetString(0)}|{r.GetString(1)}|{r.GetString(2)}|{r.GetString(3)}", default);
    }

    private static Task<string[]> TimelineKeysAsync(TestServer server)
    {
        return server.Resolve<Database>().QueryAsync("SELECT timeline_key FROM timelines ORDER BY timeline_key", r => r.GetString(0), default);
    }
}
