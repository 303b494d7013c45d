/*
 * Stores one DailyLog row per crew member and day in SQLite, using Revision as an optimistic
 * concurrency token. Each method opens and disposes its own connection through
 * SqliteDatabase.OpenAsync. Days are written as invariant yyyy-MM-dd text, so SQL string
 * comparison follows date order. All writes pass through SaveBatchAsync, which inserts logs at
 * revision 0, updates others only while the stored revision still matches, and returns copies
 * carrying the new revision.
 */
using System.Globalization;
using Microsoft.Data.Sqlite;
using RenriLor.WorkRest.Core;

namespace RenriLor.WorkRest.Infrastructure;

/// <summary>
/// When dayAllowed is supplied, SaveBatchAsync checks it against every day being written; when it
/// is null, no day is rejected.
/// </summary>
public sealed class SqliteDailyLogRepository(string path, Func<DateOnly, bool>? dayAllowed = null) : IDailyLogRepository
{
    public async Task<DailyLog?> GetAsync(Guid crewId, DateOnly day)
    {
        await using var c = await SqliteDatabase.OpenAsync(path);
        await using var cmd = c.CreateCommand();
        cmd.CommandText = """
            SELECT UtcOffsetMinutes,Slots,Comment,Revision
            FROM DailyLog WHERE CrewId=$crew AND Day=$day
            """;
        cmd.Parameters.AddWithValue("$crew", crewId.ToString());
        cmd.Parameters.AddWithValue(
            "$day",
            day.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture));
        await using var reader = await cmd.ExecuteReaderAsync();
        // Returns null when no row matches; otherwise the row is built from the stored columns and
        // passed through Validate before it is returned.
        return await reader.ReadAsync()
            ? new DailyLog(
                crewId,
                day,
                reader.GetInt32(0),
                reader.GetString(1),
                reader.GetString(2),
                reader.GetInt32(3)).Validate()
            : null;
    }

    public async Task<IReadOnlyList<DailyLog>> ListAsync(Guid crewId, DateOnly from, DateOnly to)
    {
        await using var c = await SqliteDatabase.OpenAsync(path);
        await using var cmd = c.CreateCommand();
        // BETWEEN includes both ends, so from later than to returns an empty list.
        cmd.CommandText = """
            SELECT Day,UtcOffsetMinutes,Slots,Comment,Revision
            FROM DailyLog
            WHERE CrewId=$crew AND Day BETWEEN $from AND $to
            ORDER BY Day
            """;
        cmd.Parameters.AddWithValue("$crew", crewId.ToString());
        cmd.Parameters.AddWithValue(
            "$from",
            from.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture));
        cmd.Parameters.AddWithValue(
            "$to",
            to.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture));
        await using var reader = await cmd.ExecuteReaderAsync();
        var result = new List<DailyLog>();
        while (await reader.ReadAsync())
        {
            result.Add(new DailyLog(
                    crewId,
                    DateOnly.ParseExact(
                        reader.GetString(0),
                        "yyyy-MM-dd",
                        CultureInfo.InvariantCulture),
                    reader.GetInt32(1),
                    reader.GetString(2),
                    reader.GetString(3),
                    reader.GetInt32(4))
                .Validate());
        }

        return result;
    }

    public async Task<DailyLog> SaveAsync(DailyLog log)
    {
        // Single saves reuse the batch checks, and the one-element result carries the new
        // revision.
        var saved = await SaveBatchAsync([log]);
        return saved[0];
    }

    public async Task DeleteManualAsync(DailyLog log)
    {
        log.Validate();
        // Revision 0 marks a log that was never saved, so there is no stored row to delete.
        if (log.Revision < 1)
            throw new ArgumentException("Only a persisted manual day can be reset.");
        await using var c = await SqliteDatabase.OpenAsync(path);
        await using var cmd = c.CreateCommand();
        cmd.CommandText =
            """
            DELETE FROM DailyLog
            WHERE CrewId=$crew AND Day=$day AND Revision=$revision
            """;
        cmd.Parameters.AddWithValue("$crew", log.CrewId.ToString());
        cmd.Parameters.AddWithValue(
            "$day",
            log.Day.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture));
        cmd.Parameters.AddWithValue("$revision", log.Revision);
        // Zero rows affected means the row is gone or its revision has moved on since this log was
        // read.
        if (await cmd.ExecuteNonQueryAsync() != 1)
            throw new RecordConflictException();
    }

    public async Task<IReadOnlyList<DailyLog>> SaveBatchAsync(IReadOnlyList<DailyLog> logs)
    {
        foreach (var log in logs)
            log.Validate();
        // All checks run before the connection opens, so a rejected batch writes nothing.
        if (dayAllowed != null && logs.Any(l => !dayAllowed(l.Day)))
            throw new DemoLimitException(DemoMode.MonthLimitMessage());
        // Batches with the same crew and day pair more than once are refused before anything is
        // written.
        var keys = logs.Select(x => (x.CrewId, x.Day)).Distinct().Count();
        if (keys != logs.Count)
            throw new ArgumentException("Duplicate day in batch.");
        await using var c = await SqliteDatabase.OpenAsync(path);
        await using var tx = c.BeginTransaction();
        var saved = new List<DailyLog>();
        foreach (var log in logs)
        {
            // checked throws OverflowException at int.MaxValue rather than wrapping, and a log
            // read at revision 3 is written as 4.
            var next = checked(log.Revision + 1);
            await using var cmd = c.CreateCommand();
            cmd.Transaction = tx;
            // Revision 0 takes the insert path, where ON CONFLICT DO NOTHING turns an already
            // existing row into zero affected rows; any other revision takes the update path,
            // which matches only the revision the caller read.
            cmd.CommandText = log.Revision == 0
                ? """
                    INSERT INTO DailyLog(CrewId,Day,UtcOffsetMinutes,Slots,Comment,Revision)
                    VALUES($crew,$day,$offset,$slots,$comment,$next)
                    ON CONFLICT(CrewId,Day) DO NOTHING
                    """
                : """
                    UPDATE DailyLog SET UtcOffsetMinutes=$offset,Slots=$slots,
                    Comment=$comment,Revision=$next
                    WHERE CrewId=$crew AND Day=$day AND Revision=$expected
                    """;
            cmd.Parameters.AddWithValue("$crew", log.CrewId.ToString());
            cmd.Parameters.AddWithValue(
                "$day",
                log.Day.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture));
            cmd.Parameters.AddWithValue("$offset", log.UtcOffsetMinutes);
            cmd.Parameters.AddWithValue("$slots", log.Slots);
            cmd.Parameters.AddWithValue("$comment", log.Comment);
            cmd.Parameters.AddWithValue("$next", next);
            if (log.Revision > 0)
                cmd.Parameters.AddWithValue("$expected", log.Revision);
            // A conflict throws before Commit, so disposing the transaction rolls back every
            // earlier row of the batch.
            if (await cmd.ExecuteNonQueryAsync() != 1)
                throw new RecordConflictException();
            // The caller's log is left unchanged; the returned copy carries the revision now
            // stored and must be used for the next save.
            saved.Add(log with { Revision = next });
        }

        tx.Commit();
        return saved;
    }
}
