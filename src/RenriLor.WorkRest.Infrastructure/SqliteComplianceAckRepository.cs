/*
 * Stores compliance acknowledgements in the SQLite table ComplianceAck, one per crew id and day.
 * Dates are written as yyyy-MM-dd text, so comparing them as text gives date order. Each method
 * opens and disposes its own connection.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Threading.Tasks;
using RenriLor.WorkRest.Core;
using Microsoft.Data.Sqlite;

namespace RenriLor.WorkRest.Infrastructure;

public sealed class SqliteComplianceAckRepository(string path) : IComplianceAckRepository
{
    /// <summary>
    /// This fixed ISO format is what the text BETWEEN range in ListAsync and the ParseExact reads
    /// depend on.
    /// </summary>
    static string D(DateOnly d) => d.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
    public async Task<IReadOnlyList<ComplianceAck>> ListAsync(DateOnly from, DateOnly to)
    {
        await using var c = await SqliteDatabase.OpenAsync(path);
        using var cmd = c.CreateCommand();
        // Both ends are inclusive, so a range from one day to the same day returns that day's
        // rows.
        cmd.CommandText = "SELECT CrewId,Day,Note,AckDate FROM ComplianceAck WHERE Day BETWEEN $from AND $to";
        cmd.Parameters.AddWithValue("$from", D(from)); cmd.Parameters.AddWithValue("$to", D(to));
        using var r = await cmd.ExecuteReaderAsync();
        var result = new List<ComplianceAck>();
        while (await r.ReadAsync()) result.Add(new ComplianceAck(Guid.Parse(r.GetString(0)), DateOnly.ParseExact(r.GetString(1), "yyyy-MM-dd", CultureInfo.InvariantCulture), r.GetString(2), DateOnly.ParseExact(r.GetString(3), "yyyy-MM-dd", CultureInfo.InvariantCulture)));
        return result;
    }
    public async Task SaveAsync(ComplianceAck ack)
    {
        // The validated copy returned by Validate is the one that gets written, not the caller's
        // record.
        ack = ack.Validate();
        await using var c = await SqliteDatabase.OpenAsync(path);
        using var cmd = c.CreateCommand();
        // The upsert needs a unique constraint on (CrewId, Day). Saving again for the same crew
        // and day replaces Note and AckDate.
        cmd.CommandText = "INSERT INTO ComplianceAck(CrewId,Day,Note,AckDate) VALUES($crew,$day,$note,$date) ON CONFLICT(CrewId,Day) DO UPDATE SET Note=excluded.Note,AckDate=excluded.AckDate";
        cmd.Parameters.AddWithValue("$crew", ack.CrewId.ToString()); cmd.Parameters.AddWithValue("$day", D(ack.Day)); cmd.Parameters.AddWithValue("$note", ack.Note); cmd.Parameters.AddWithValue("$date", D(ack.AckDate));
        await cmd.ExecuteNonQueryAsync();
    }
    public async Task DeleteAsync(Guid crewId, DateOnly day)
    {
        await using var c = await SqliteDatabase.OpenAsync(path);
        // Deleting a row that does not exist changes nothing and raises no error.
        using var cmd = c.CreateCommand(); cmd.CommandText = "DELETE FROM ComplianceAck WHERE CrewId=$crew AND Day=$day";
        cmd.Parameters.AddWithValue("$crew", crewId.ToString()); cmd.Parameters.AddWithValue("$day", D(day)); await cmd.ExecuteNonQueryAsync();
    }
}
