using System.Globalization;
using RenriLor.WorkRest.Core;
using Microsoft.Data.Sqlite;

namespace RenriLor.WorkRest.Infrastructure;

/// <summary>Erasing one person, completely, in one transaction.</summary>
///
/// <remarks>
/// <para>
/// <b>What is kept</b>: a work event shared with others stays, and only the person's id
/// leaves its crew list. An event that would be left with nobody is deleted.
/// </para>
///
/// <para>
/// <b>What is taken</b>: the person's daily logs, compliance acknowledgements, schedules,
/// prior rest and the crew record itself.
/// </para>
/// </remarks>
public static class CrewDeletion
{
    /// <summary>
    /// The rows still bound to one person, before anything is removed.
    /// </summary>
    public static async Task<CrewDeletionInfo> CountAsync(string databasePath, Guid crewId)
    {
        // The id is compared as text, so stored CrewId values must use the same default
        // Guid.ToString form to match.
        var id = crewId.ToString();
        await using var c = await SqliteDatabase.OpenAsync(databasePath);
        var logs = await Count(c, "DailyLog", id);
        var acks = await Count(c, "ComplianceAck", id);
        var schedules = await Count(c, "CrewSchedule", id);
        var prior = await Count(c, "PriorRest", id);
        // Work events the person takes part in.
        var events = (await EventsOf(c, null, id)).Count;
        return new CrewDeletionInfo(logs, acks, schedules, prior, events);
    }

    static async Task<int> Count(SqliteConnection c, string table, string id)
    {
        await using var cmd = c.CreateCommand();
        // Table names cannot be bound as parameters, so only the fixed names written in this class
        // are passed here.
        cmd.CommandText = "SELECT count(*) FROM " + table + " WHERE CrewId=$id";
        cmd.Parameters.AddWithValue("$id", id);
        return Convert.ToInt32(await cmd.ExecuteScalarAsync(), CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// CrewIds is a comma-separated list, so events are filtered in memory. Whole entries are
    /// compared, so an id inside a longer entry does not match.
    /// </summary>
    static async Task<List<(string EventId, string Others)>> EventsOf(
        SqliteConnection c, SqliteTransaction? tx, string id)
    {
        await using var cmd = c.CreateCommand();
        // Null when counting. Inside DeleteAsync the command must join the open transaction, which
        // Microsoft.Data.Sqlite requires.
        cmd.Transaction = tx;
        cmd.CommandText = "SELECT Id,CrewIds FROM WorkEvent";
        var result = new List<(string, string)>();
        await using var r = await cmd.ExecuteReaderAsync();
        while (await r.ReadAsync())
        {
            var crew = r.GetString(1).Split(',', StringSplitOptions.RemoveEmptyEntries);
            if (crew.Contains(id))
                result.Add((r.GetString(0), r.GetString(1)));
        }
        return result;
    }

    /// <summary>Takes the person's records and their account away, in one transaction.</summary>
    public static async Task DeleteAsync(string databasePath, Guid crewId)
    {
        var id = crewId.ToString();
        await using var c = await SqliteDatabase.OpenAsync(databasePath);

        // Nothing is kept unless Commit is reached. If any statement throws, disposing the
        // transaction rolls it back and the person stays whole.
        using var tx = c.BeginTransaction();
        // A person is removed from the events they share, not the event itself; an event
        // left with nobody is deleted.
        foreach (var (eventId, others) in await EventsOf(c, tx, id))
        {
            // Every copy of the id is dropped, so "a,b,c" minus b becomes "a,c". Stray commas are
            // dropped too.
            var left = others.Split(',', StringSplitOptions.RemoveEmptyEntries)
                .Where(x => x != id).ToList();
            await using var cmd = c.CreateCommand();
            cmd.Transaction = tx;
            cmd.Parameters.AddWithValue("$event", eventId);
            if (left.Count == 0)
            {
                cmd.CommandText = "DELETE FROM WorkEvent WHERE Id=$event";
            }
            else
            {
                cmd.CommandText = "UPDATE WorkEvent SET CrewIds=$list WHERE Id=$event";
                cmd.Parameters.AddWithValue("$list", string.Join(",", left));
            }
            await cmd.ExecuteNonQueryAsync();
        }

        // The crew row goes last, after every row that names it by CrewId.
        foreach (var table in new[] { "DailyLog", "ComplianceAck", "CrewSchedule", "PriorRest", "Crew" })
        {
            await using var cmd = c.CreateCommand();
            cmd.Transaction = tx;
            cmd.CommandText = table == "Crew"
                ? "DELETE FROM Crew WHERE Id=$id"
                : "DELETE FROM " + table + " WHERE CrewId=$id";
            cmd.Parameters.AddWithValue("$id", id);
            await cmd.ExecuteNonQueryAsync();
        }
        tx.Commit();
    }
}
