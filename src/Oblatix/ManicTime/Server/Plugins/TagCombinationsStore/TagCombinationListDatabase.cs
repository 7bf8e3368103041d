using Oblatix.ManicTime.Server.Data;
using Oblatix.ManicTime.Server.Security;

namespace Oblatix.ManicTime.Server.Plugins.TagCombinationsStore;

/// <summary>
/// Tag combination lists of a tenant: the user of the current user context.
/// </summary>
public class TagCombinationListDatabase(Database database, IUserAccessor userAccessor)
{
    public Task DeleteAllForTenantAsync(CancellationToken cancellationToken)
    {
        return database.ExecuteAsync("DELETE FROM tag_combination_lists WHERE tenant_id = $tenantId", cancellationToken, ("$tenantId", userAccessor.User.UserId));
    }
}
