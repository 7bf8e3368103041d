/*
 * Stores teams in the teams table, with each team's member list kept as one JSON column that is
 * read and written whole.
 */
using Newtonsoft.Json;
using Oblatix.ManicTime.Server.Data;
using Oblatix.ManicTime.Server.Security;

namespace Oblatix.ManicTime.Shared.Teams;

/// <summary>
/// A team member with the operations the member holds within the team.
/// </summary>
public record TeamMember(int UserId, Operation[] Operations);

public record Team(int Id, string Name, TeamMember[] Members)
{
    /// <summary>
    /// Returns a changed copy; nothing is stored until the copy is passed to SaveAsync.
    /// </summary>
    public Team RemoveMember(int userId) => this with { Members = Members.Where(member => member.UserId != userId).ToArray() };
}

public class TeamDatabase(Database database)
{
    public Task<Team[]> GetAllAsync(CancellationToken cancellationToken)
    {
        return database.QueryAsync("SELECT id, name, members FROM teams ORDER BY id",
            reader => new Team(reader.GetInt32(0), reader.GetString(1), JsonConvert.DeserializeObject<TeamMember[]>(reader.GetString(2))!),
            cancellationToken);
    }

    public async Task<Team> SaveAsync(Team team, CancellationToken cancellationToken)
    {
        // An id of 0 becomes NULL, so the database assigns a new id; any other id replaces that
        // row. RETURNING yields the id either way, so a new team saved with Id 0 comes back
        // carrying its assigned id.
        var ids = await database.QueryAsync("INSERT OR REPLACE INTO teams (id, name, members) VALUES (NULLIF($id, 0), $name, $members) RETURNING id",
            reader => reader.GetInt32(0), cancellationToken,
            ("$id", team.Id), ("$name", team.Name), ("$members", JsonConvert.SerializeObject(team.Members))).ConfigureAwait(false);
        return team with { Id = ids[0] };
    }
}
