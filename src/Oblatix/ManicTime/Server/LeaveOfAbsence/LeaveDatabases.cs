using Oblatix.ManicTime.Server.Data;
using Oblatix.ManicTime.Server.Security;

namespace Oblatix.ManicTime.Server.LeaveOfAbsence;

public class LeaveService(Database database)
{
    public Task DeleteAllForUserAsync(int userId, CancellationToken cancellationToken)
    {
        return database.ExecuteAsync("DELETE FROM leaves WHERE user_id = $userId", cancellationToken, ("$userId", userId));
    }
}

/// <summary>
/// Leave types of a tenant: the user of the current user context.
/// </summary>
public class LeaveTypeDatabase(Database database, IUserAccessor userAccessor)
{
    public Task DeleteAllForTenantAsync(CancellationToken cancellationToken)
    {
        return database.ExecuteAsync("DELETE FROM leave_types WHERE tenant_id = $tenantId", cancellationToken, ("$tenantId", userAccessor.User.UserId));
    }
}

public record AnnualLeave(int Id, int UserId);

public class AnnualLeaveDatabase(Database database)
{
    public Task<AnnualLeave[]> GetAllAsync(CancellationToken cancellationToken)
    {
        return database.QueryAsync("SELECT id, user_id FROM annual_leaves ORDER BY id",
            reader => new AnnualLeave(reader.GetInt32(0), reader.GetInt32(1)), cancellationToken);
    }

    public Task DeleteAsync(int id, CancellationToken cancellationToken)
    {
        return database.ExecuteAsync("DELETE FROM annual_leaves WHERE id = $id", cancellationToken, ("$id", id));
    }
}
