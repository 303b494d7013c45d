using RenriLor.WorkRest.Core;

namespace RenriLor.WorkRest.Infrastructure;

/// <summary>Outcome of a whole-month export: what was written plus which days had no logbook entry and were
/// therefore left untouched.</summary>
public sealed record MonthlyExportResult(FillReport Report, IReadOnlyList<DateOnly> MissingDays);

/// <summary>
/// Gathers a month of logbook entries and fills the personnel's own approved form
/// with them. Days the company never entered are deliberately left out of the dictionary and therefore
/// left untouched in the form — the writer never invents a day off (logbook prohibitions).
/// </summary>
public static class MonthlyFormExport
{
    /// <summary>
    /// This makes one awaited repository call per day, in date order.
    /// </summary>
    public static async Task<IReadOnlyDictionary<DateOnly, string>> CollectAsync(IDailyLogRepository logs, Guid crewId, int year, int month)
    {
        var result = new Dictionary<DateOnly, string>();
        for (var day = 1; day <= DateTime.DaysInMonth(year, month); day++)
        {
            var date = new DateOnly(year, month, day);
            var log = await logs.GetAsync(crewId, date);
            // Days without a log are left out of the dictionary rather than mapped to an empty
            // string. The writer reads an absent key as "no data".
            if (log is not null) result[date] = log.Slots;
        }

        return result;
    }

    public static async Task<MonthlyExportResult> ExportAsync(
        IDailyLogRepository logs, Guid crewId, int year, int month,
        string template, string destination, FormProfile profile, HeaderValues? header = null)
    {
        // profile.Grids[0] on an imported zero-grid profile would throw; one clear Turkish message beats
        // a raw index exception.
        if (profile.Grids.Count == 0)
            throw new InvalidOperationException("Profilde ızgara tanımlı değil.");

        var slots = await CollectAsync(logs, crewId, year, month);
        // This is built from the same dictionary the writer receives, so it lists exactly the days
        // the writer leaves untouched.
        var missing = Enumerable.Range(1, DateTime.DaysInMonth(year, month))
            .Select(d => new DateOnly(year, month, d))
            .Where(d => !slots.ContainsKey(d))
            .ToList();
        // Only the first grid is filled; any further grids in the profile are not written here.
        return new MonthlyExportResult(
            FilledFormWriter.Write(template, destination, profile, profile.Grids[0], year, month, slots, header),
            missing);
    }
}

/// <summary>A crew record joined with its rest figures.</summary>
public sealed record PriorMatch(CrewMember Crew, IReadOnlyList<double> Rest);
