/*
 * Persists work events in SQLite, one row each. Times are stored as minute-precision invariant
 * text and the crew as a comma-joined list of identifiers. Saves are unconditional upserts by Id,
 * so the last write wins, and deletes ignore ids that are not present.
 */
using Microsoft.Data.Sqlite;
using RenriLor.WorkRest.Core;
using System.Globalization;

namespace RenriLor.WorkRest.Infrastructure;

public sealed class SqliteWorkEventRepository(string path)
    : IWorkEventRepository
{
    /// <summary>
    /// Seconds and fractions are dropped on save, so an event read back starts and ends on whole
    /// minutes; zero-padded text also makes ORDER BY FromLocal chronological.
    /// </summary>
    const string Format = "yyyy-MM-dd HH:mm";
    static string T(DateTime t) => t.ToString(Format, CultureInfo.InvariantCulture);
    static DateTime P(string s) => DateTime.ParseExact(s, Format, CultureInfo.InvariantCulture,
        DateTimeStyles.None);

    public async Task<IReadOnlyList<WorkEvent>> ListAsync()
    {
        await using var c = await SqliteDatabase.OpenAsync(path);
        await using var cmd = c.CreateCommand();
        cmd.CommandText = "SELECT Id,Code,FromLocal,ToLocal,CrewIds,Note FROM WorkEvent ORDER BY FromLocal";
        await using var r = await cmd.ExecuteReaderAsync();
        var list = new List<WorkEvent>();
        // Only the first character of the stored Code is kept. RemoveEmptyEntries turns an empty
        // CrewIds string into an empty list instead of trying to parse an empty Guid.
        while (await r.ReadAsync()) list.Add(new(Guid.Parse(r.GetString(0)), r.GetString(1)[0],
            P(r.GetString(2)), P(r.GetString(3)),
            r.GetString(4).Split(',', StringSplitOptions.RemoveEmptyEntries).Select(Guid.Parse).ToList(),
            r.GetString(5)));
        return list;
    }

    public async Task SaveAsync(WorkEvent e)
    {
        e.Validate();
        await using var c = await SqliteDatabase.OpenAsync(path);
        await using var cmd = c.CreateCommand();
        // An existing Id has every other column overwritten with the new values, with no revision
        // check.
        cmd.CommandText = """
INSERT INTO WorkEvent(Id,Code,FromLocal,ToLocal,CrewIds,Note) VALUES($id,$code,$from,$to,$crew,$note)
ON CONFLICT(Id) DO UPDATE SET Code=excluded.Code,FromLocal=excluded.FromLocal,ToLocal=excluded.ToLocal,CrewIds=excluded.CrewIds,Note=excluded.Note
""";
        cmd.Parameters.AddWithValue("$id", e.Id.ToString());
        cmd.Parameters.AddWithValue("$code", e.Code.ToString());
        cmd.Parameters.AddWithValue("$from", T(e.From));
        cmd.Parameters.AddWithValue("$to", T(e.To));
        cmd.Parameters.AddWithValue("$crew", string.Join(",", e.Crew));
        cmd.Parameters.AddWithValue("$note", e.Note.Trim());
        await cmd.ExecuteNonQueryAsync();
    }

    public async Task DeleteAsync(Guid id)
    {
        await using var c = await SqliteDatabase.OpenAsync(path);
        await using var cmd = c.CreateCommand();
        cmd.CommandText = "DELETE FROM WorkEvent WHERE Id=$id";
        cmd.Parameters.AddWithValue("$id", id.ToString());
        // The affected row count is not checked, so deleting an unknown id does nothing.
        await cmd.ExecuteNonQueryAsync();
    }
}
