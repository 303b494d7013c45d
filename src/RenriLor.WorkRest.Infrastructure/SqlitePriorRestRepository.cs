/*
 * Keeps one rest-hours figure per crew member and day in the PriorRest table with no revision
 * check, so the last save for a key wins.
 */
using System.Globalization;
using Microsoft.Data.Sqlite;
using RenriLor.WorkRest.Core;

namespace RenriLor.WorkRest.Infrastructure;

public sealed class SqlitePriorRestRepository(string path) : IPriorRestRepository
{
    public async Task<IReadOnlyList<PriorRest>> ListAsync()
    {
        await using var c = await SqliteDatabase.OpenAsync(path);
        await using var cmd = c.CreateCommand();
        cmd.CommandText = "SELECT CrewId,Day,RestHours FROM PriorRest";
        await using var r = await cmd.ExecuteReaderAsync();
        // Returns every stored row across all crews, in no particular order.
        var list = new List<PriorRest>();
        while (await r.ReadAsync())
            list.Add(new PriorRest(
                Guid.Parse(r.GetString(0)),
                DateOnly.ParseExact(r.GetString(1), "yyyy-MM-dd", CultureInfo.InvariantCulture),
                r.GetDouble(2)));
        return list;
    }

    public async Task SaveAsync(IReadOnlyList<PriorRest> values)
    {
        // Every value is validated before the connection opens, so one invalid entry means nothing
        // is written.
        foreach (var v in values) v.Validate();
        await using var c = await SqliteDatabase.OpenAsync(path);
        await using var tx = c.BeginTransaction();
        foreach (var e in values)
        {
            await using var cmd = c.CreateCommand();
            cmd.Transaction = tx;
            // An existing row for the same crew and day has its RestHours overwritten, and a key
            // repeated within one call keeps the last value.
            cmd.CommandText = """
                INSERT INTO PriorRest(CrewId,Day,RestHours) VALUES($c,$d,$r)
                ON CONFLICT(CrewId,Day) DO UPDATE SET RestHours=excluded.RestHours
                """;
            cmd.Parameters.AddWithValue("$c", e.CrewId.ToString());
            cmd.Parameters.AddWithValue("$d", e.Day.ToString("yyyy-MM-dd",
                CultureInfo.InvariantCulture));
            cmd.Parameters.AddWithValue("$r", e.RestHours);
            await cmd.ExecuteNonQueryAsync();
        }
        // Rows become visible only at Commit, and an exception earlier rolls back the whole list.
        tx.Commit();
    }

    public async Task DeleteAsync(Guid crewId, DateOnly day)
    {
        await using var c = await SqliteDatabase.OpenAsync(path);
        await using var cmd = c.CreateCommand();
        cmd.CommandText = "DELETE FROM PriorRest WHERE CrewId=$c AND Day=$d";
        cmd.Parameters.AddWithValue("$c", crewId.ToString());
        cmd.Parameters.AddWithValue("$d", day.ToString("yyyy-MM-dd",
            CultureInfo.InvariantCulture));
        // Deleting a key that is not stored affects no rows and raises no error.
        await cmd.ExecuteNonQueryAsync();
    }
}
