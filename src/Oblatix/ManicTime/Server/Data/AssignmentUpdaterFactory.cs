using Oblatix.ManicTime.Server.Security;
using Oblatix.ManicTime.Shared.Multitenancy;

namespace Oblatix.ManicTime.Server.Data;

/// <summary>
/// An expert's assignment to a client.
/// </summary>
public record Assignment(int Id, int ExpertId, int ClientId);

/// <summary>
/// Makes updaters over the assignments of the current tenant (under multitenancy), else over all.
/// </summary>
public class AssignmentUpdaterFactory(Database database, IMultitenancySettings multitenancySettings, IUserAccessor userAccessor)
{
    public async Task<AssignmentUpdater> CreateAsync(CancellationToken cancellationToken)
    {
        int? tenantId = multitenancySettings.Enabled ? userAccessor.User.UserId : null;
        var assignments = await database.QueryAsync("SELECT id, expert_id, client_id FROM assignments WHERE tenant_id IS $tenantId",
            reader => new Assignment(reader.GetInt32(0), reader.GetInt32(1), reader.GetInt32(2)), cancellationToken, ("$tenantId", tenantId)).ConfigureAwait(false);
        return new AssignmentUpdater(database, assignments);
    }
}

/// <summary>
/// Marks assignments for deletion in memory; only CommitAsync deletes them.
/// </summary>
public class AssignmentUpdater(Database database, Assignment[] assignments) : IDisposable
{
    private readonly HashSet<int> _deletedIds = [];

    public void DeleteAll() => DeleteRange(_ => true);

    public void DeleteRange(Func<Assignment, bool> predicate) => _deletedIds.UnionWith(assignments.Where(predicate).Select(a => a.Id));

    public async Task CommitAsync(CancellationToken cancellationToken)
    {
        await database.ExecuteAsync("DELETE FROM assignments WHERE id IN (SELECT value FROM json_each($ids))", cancellationToken,
            ("$ids", Newtonsoft.Json.JsonConvert.SerializeObject(_deletedIds))).ConfigureAwait(false);
        _deletedIds.Clear();
    }

    public void Dispose() => _deletedIds.Clear();
}
