/*
 * Stores crew schedules and vessel state changes in SQLite. Each call opens a fresh connection,
 * writes dates and times as fixed-format invariant text, and parses them back when reading. Both
 * record kinds use an optimistic Revision counter, where zero means the record has not been stored
 * yet. A save inserts, or updates only while the stored revision still matches, and returns a copy
 * carrying the incremented revision. Any write that touches no row raises RecordConflictException,
 * so callers must keep the returned record for their next save or delete.
 */
using Microsoft.Data.Sqlite;
using RenriLor.WorkRest.Core;
using System.Globalization;

namespace RenriLor.WorkRest.Infrastructure;

public sealed class SqliteScheduleRepository(string path) : IScheduleRepository
{
    /// <summary>
    /// Zero-padded year-month-day text sorts in the same order as the dates, which the ORDER BY on
    /// EffectiveFrom relies on.
    /// </summary>
    static string Date(DateOnly day) => day.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
    /// <summary>
    /// Keeps whole seconds and drops any fraction, so two times within the same second map to the
    /// same EffectiveLocal key; the text also sorts chronologically.
    /// </summary>
    static string Local(DateTime time) => time.ToString("yyyy-MM-dd'T'HH:mm:ss", CultureInfo.InvariantCulture);

    public async Task<IReadOnlyList<CrewSchedule>> ListAssignmentsAsync()
    {
        await using var c = await SqliteDatabase.OpenAsync(path);
        await using var cmd = c.CreateCommand();
        // The column order here must match the ordinal reads below, from 0 for CrewId to 9 for
        // Revision.
        cmd.CommandText = "SELECT CrewId,EffectiveFrom,Sea,Port,Anchor,SameAtAllPositions,Watchkeeper,Joined,LeftDate,Revision FROM CrewSchedule ORDER BY EffectiveFrom";
        await using var reader = await cmd.ExecuteReaderAsync();
        var rows = new List<CrewSchedule>();
        // Joined and LeftDate are nullable columns, so a database null becomes a null date; every
        // row passes through Validate before it is added.
        while (await reader.ReadAsync())
            rows.Add(new CrewSchedule(Guid.Parse(reader.GetString(0)), DateOnly.ParseExact(reader.GetString(1), "yyyy-MM-dd", CultureInfo.InvariantCulture,
                DateTimeStyles.None), reader.GetString(2), reader.GetString(3), reader.GetString(4), reader.GetInt32(5) != 0, reader.GetInt32(6) != 0,
                reader.IsDBNull(7) ? null : DateOnly.Parse(reader.GetString(7), CultureInfo.InvariantCulture),
                reader.IsDBNull(8) ? null : DateOnly.Parse(reader.GetString(8), CultureInfo.InvariantCulture), reader.GetInt32(9)).Validate());
        return rows;
    }

    public async Task<CrewSchedule> SaveAssignmentAsync(CrewSchedule schedule)
    {
        schedule.Validate();
        // Computed before the connection opens, so a revision already at its type's maximum throws
        // OverflowException without touching the database.
        var next = checked(schedule.Revision + 1);
        await using var c = await SqliteDatabase.OpenAsync(path);
        await using var cmd = c.CreateCommand();
        // Revision 0 inserts, and a row already present for the same crew and effective date is
        // left alone, affecting zero rows and so ending in a conflict. Any other revision updates
        // only while the stored Revision still equals the caller's: saving revision 3 writes 4 and
        // returns the record with Revision 4. The positional INSERT depends on the table's column
        // order.
        cmd.CommandText = schedule.Revision == 0
            ? "INSERT INTO CrewSchedule VALUES($crew,$date,$sea,$port,$anchor,$same,$watch,$joined,$left,$next) ON CONFLICT(CrewId,EffectiveFrom) DO NOTHING"
            : "UPDATE CrewSchedule SET Sea=$sea,Port=$port,Anchor=$anchor,SameAtAllPositions=$same,Watchkeeper=$watch,Joined=$joined,LeftDate=$left,Revision=$next WHERE CrewId=$crew AND EffectiveFrom=$date AND Revision=$expected";
        cmd.Parameters.AddWithValue("$crew", schedule.CrewId.ToString()); cmd.Parameters.AddWithValue("$date", Date(schedule.EffectiveFrom));
        // When SameAtAllPositions is set, Sea's value is stored for port and anchor too, whatever
        // those fields hold; all three are trimmed.
        cmd.Parameters.AddWithValue("$sea", schedule.Sea.Trim()); cmd.Parameters.AddWithValue("$port", (schedule.SameAtAllPositions ? schedule.Sea : schedule.Port).Trim());
        cmd.Parameters.AddWithValue("$anchor", (schedule.SameAtAllPositions ? schedule.Sea : schedule.Anchor).Trim());
        cmd.Parameters.AddWithValue("$same", schedule.SameAtAllPositions ? 1 : 0); cmd.Parameters.AddWithValue("$watch", schedule.Watchkeeper ? 1 : 0);
        cmd.Parameters.AddWithValue("$joined", schedule.Joined is { } j ? Date(j) : DBNull.Value);
        cmd.Parameters.AddWithValue("$left", schedule.Left is { } l ? Date(l) : DBNull.Value);
        cmd.Parameters.AddWithValue("$next", next);
        // Only the UPDATE text references $expected, so it is bound just in that case.
        if (schedule.Revision > 0) cmd.Parameters.AddWithValue("$expected", schedule.Revision);
        return await cmd.ExecuteNonQueryAsync() == 1 ? schedule with { Revision = next } : throw new RecordConflictException();
    }

    public async Task<IReadOnlyList<VesselStateChange>> ListStatesAsync()
    {
        await using var c = await SqliteDatabase.OpenAsync(path);
        await using var cmd = c.CreateCommand();
        cmd.CommandText = "SELECT EffectiveLocal,Position,UtcOffsetMinutes,Revision FROM VesselState ORDER BY EffectiveLocal";
        await using var reader = await cmd.ExecuteReaderAsync();
        var rows = new List<VesselStateChange>();
        // Position is stored as its integer value and cast back to ShipPosition.
        while (await reader.ReadAsync())
            rows.Add(new VesselStateChange(DateTime.ParseExact(reader.GetString(0), "yyyy-MM-dd'T'HH:mm:ss", CultureInfo.InvariantCulture,
                DateTimeStyles.None), (ShipPosition)reader.GetInt32(1), reader.GetInt32(2), reader.GetInt32(3)).Validate());
        return rows;
    }

    public async Task<VesselStateChange> SaveStateAsync(VesselStateChange change)
    {
        change.Validate();
        var next = checked(change.Revision + 1);
        await using var c = await SqliteDatabase.OpenAsync(path);
        await using var cmd = c.CreateCommand();
        // Same insert-or-guarded-update pattern as SaveAssignmentAsync, keyed only by the local
        // effective time at second precision.
        cmd.CommandText = change.Revision == 0
            ? "INSERT INTO VesselState VALUES($time,$position,$offset,$next) ON CONFLICT(EffectiveLocal) DO NOTHING"
            : "UPDATE VesselState SET Position=$position,UtcOffsetMinutes=$offset,Revision=$next WHERE EffectiveLocal=$time AND Revision=$expected";
        cmd.Parameters.AddWithValue("$time", Local(change.EffectiveLocal)); cmd.Parameters.AddWithValue("$position", (int)change.Position);
        cmd.Parameters.AddWithValue("$offset", change.UtcOffsetMinutes); cmd.Parameters.AddWithValue("$next", next);
        if (change.Revision > 0) cmd.Parameters.AddWithValue("$expected", change.Revision);
        return await cmd.ExecuteNonQueryAsync() == 1 ? change with { Revision = next } : throw new RecordConflictException();
    }

    public async Task DeleteStateAsync(VesselStateChange change)
    {
        await using var c = await SqliteDatabase.OpenAsync(path);
        await using var cmd = c.CreateCommand();
        // Deletes only the row whose revision still matches, so a record changed or removed since
        // it was read throws instead of being skipped; the change is not validated first.
        cmd.CommandText = "DELETE FROM VesselState WHERE EffectiveLocal=$time AND Revision=$revision";
        cmd.Parameters.AddWithValue("$time", Local(change.EffectiveLocal)); cmd.Parameters.AddWithValue("$revision", change.Revision);
        if (await cmd.ExecuteNonQueryAsync() != 1) throw new RecordConflictException();
    }
}
