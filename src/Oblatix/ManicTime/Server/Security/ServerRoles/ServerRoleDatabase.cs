using Newtonsoft.Json;
using Oblatix.ManicTime.Server.Data;

namespace Oblatix.ManicTime.Server.Security.ServerRoles;

/// <summary>
/// Server roles: each holds operations and member user ids; a default role holds every user.
/// </summary>
public class ServerRoleDatabase(Database database)
{
    public async Task<AuthorizationToken> GetAuthorizationTokenAsync(int userId, CancellationToken cancellationToken)
    {
        var operations = await database.QueryAsync(
            "SELECT operations FROM server_roles WHERE is_default = 1 OR EXISTS (SELECT 1 FROM json_each(members) WHERE value = $userId)",
            reader => JsonConvert.DeserializeObject<string[]>(reader.GetString(0))!, cancellationToken, ("$userId", userId)).ConfigureAwait(false);
        return new AuthorizationToken(operations.SelectMany(a => a)
            .Select(name => Enum.TryParse<Operation>(name, out var operation) ? operation : (Operation?)null)
            .OfType<Operation>());
    }

    public Task AddMemberAsync(string roleName, int userId, CancellationToken cancellationToken)
    {
        return database.ExecuteAsync("UPDATE server_roles SET members = json_insert(members, '$[#]', $userId) WHERE name = $name",
            cancellationToken, ("$name", roleName), ("$userId", userId));
    }

    public Task RemoveUserFromAllServerRolesAsync(int userId, CancellationToken cancellationToken)
    {
        return database.ExecuteAsync(
            "UPDATE server_roles SET members = (SELECT json_group_array(value) FROM json_each(server_roles.members) WHERE value <> $userId)",
            cancellationToken, ("$userId", userId));
    }
}
