/*
 * Keeps crew members in the SQLite table Crew. Ids are stored as Guid text, and the list comes
 * back ordered by name. When maxCrew is set, SaveAsync counts rows before an insert and refuses a
 * new Id once the cap is reached. Edits to existing members are always let through.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using RenriLor.WorkRest.Core;
using Microsoft.Data.Sqlite;

namespace RenriLor.WorkRest.Infrastructure;

public sealed class SqliteCrewRepository(string path, int? maxCrew = null) : ICrewRepository
{
    Task<SqliteConnection> OpenAsync() => SqliteDatabase.OpenAsync(path);
    public async Task<IReadOnlyList<CrewMember>> ListAsync()
    {
        await using var c = await OpenAsync(); using var cmd = c.CreateCommand();
        cmd.CommandText = "SELECT Id,VesselId,Name,Rank FROM Crew ORDER BY Name";
        using var r = await cmd.ExecuteReaderAsync(); var rows = new List<CrewMember>();
        while (await r.ReadAsync()) rows.Add(new CrewMember(Guid.Parse(r.GetString(0)), Guid.Parse(r.GetString(1)), r.GetString(2), r.GetString(3)));
        return rows;
    }
    public async Task SaveAsync(CrewMember crew)
    {
        crew = CrewValidation.Normalize(crew);
        await using var c = await OpenAsync();
        using (var cmd = c.CreateCommand())
        {
            if (maxCrew is { } max)
            {
                // A single query returns the total row count and whether this Id already exists.
                cmd.CommandText = "SELECT (SELECT count(*) FROM Crew),(SELECT count(*) FROM Crew WHERE Id=$id)";
                cmd.Parameters.AddWithValue("$id", crew.Id.ToString());
                using (var r = await cmd.ExecuteReaderAsync())
                {
                    await r.ReadAsync();
                    // With max 5 and 5 rows, updating an existing member passes, but a new Id
                    // throws.
                    if (r.GetInt32(1) == 0 && r.GetInt32(0) >= max)
                        throw new DemoLimitException(DemoMode.CrewLimitMessage());
                }
                // The same command is reused for the insert, so the old $id parameter must go
                // before it is added again.
                cmd.Parameters.Clear();
            }

            // With no column list, the values must follow the table's column order: Id, VesselId,
            // Name, Rank.
            cmd.CommandText = "INSERT INTO Crew VALUES($id,$vessel,$name,$rank) ON CONFLICT(Id) DO UPDATE SET VesselId=$vessel,Name=$name,Rank=$rank";
            cmd.Parameters.AddWithValue("$id", crew.Id.ToString()); cmd.Parameters.AddWithValue("$vessel", crew.VesselId.ToString()); cmd.Parameters.AddWithValue("$name", crew.Name); cmd.Parameters.AddWithValue("$rank", crew.Rank);
            await cmd.ExecuteNonQueryAsync();
        }
    }
}
