/*
 * Reads ENG 06-02 duty workbooks and turns them into crew and schedule records. Read scans each
 * worksheet and turns the 24 hourly cells of each day into a 48-character code, two characters per
 * hour. It also picks up sign-on and sign-off days, comments and the first and last duty days.
 * Plan merges a person's sheets from every file and month, works out joined and left dates, fills
 * in rest days and chooses sea and port watches. ApplyAsync takes that plan and saves crew,
 * assignments, optional daily logs and an earlier record start.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using ClosedXML.Excel;
using RenriLor.WorkRest.Core;

namespace RenriLor.WorkRest.Infrastructure;

/// <summary>
/// Reads filled ENG 06-02 duty sheets (one per person per month) into planned
/// assignments and day-by-day sign-on/off, and writes the plan into the crew and
/// schedule repositories.
/// </summary>
public static class EngFormImporter
{
    /// <summary>Vessel id given to crew created by an import.</summary>
    public static readonly Guid WorkspaceVesselId = Guid.Parse("93f97255-dc86-4c44-a926-f12e0080402c");

    /// <summary>
    /// Removes every whitespace character, so "Chief Engineer" and "ChiefEngineer" compare equal
    /// when ranks and duties are matched.
    /// </summary>
    private static string Compact(string s) => new(s.Where(c => !char.IsWhiteSpace(c)).ToArray());

    /// <summary>Read every filled ENG form sheet in the workbook.</summary>
    public static IReadOnlyList<ImportedSheet> Read(string path)
    {
        // The workbook is disposed when Read returns, so every value is read out of the cells
        // inside the loop.
        using var wb = XlsxLoader.Open(path);
        var result = new List<ImportedSheet>();
        foreach (var ws in wb.Worksheets)
        {
            if (ws.Cell("AM5").IsEmpty()) continue;                  // no name on the sheet
            if (ws.Cell("AM7").IsEmpty() && ws.Cell("A14").IsEmpty()) continue; // nobody sailed
            // A sheet with no name in AM5, with nobody in AM7 or A14, or with no readable period
            // is skipped and adds nothing to the result.
            if (PreviousMonthReader.Period(ws) is not { } period) continue;     // no month to read

            var month = new DateOnly(period.Year, period.Month, 1);
            var days = new Dictionary<DateOnly, string>();
            var comments = new Dictionary<DateOnly, string>();
            DateOnly? signOn = null, signOff = null;
            int halves = 0;

            for (int d = 1; d <= DateTime.DaysInMonth(month.Year, month.Month); d++)
            {
                var date = month.AddDays(d - 1);
                // Day 1 sits on row 14, so day 31 sits on row 44.
                int row = 13 + d;
                // Every other column from F carries one token per hour, 24 in all.
                var tokens = new string[24];
                // Columns 6, 8, …, 52 (F through AZ) give the hours 00 to 23.
                for (int i = 0; i < 24; i++) tokens[i] = ws.Cell(row, 6 + 2 * i).GetString().Trim().ToUpperInvariant();
                // "SIGN ON"/"SIGN OFF" split across two cells, and merged "SIGNON".
                for (int i = 0; i < 24; i++)
                {
                    // Spaces are removed only for this test, so "SIGN ON" in one cell and "SIGNON"
                    // are handled the same way. A later day overwrites an earlier one, so the last
                    // sign-on or sign-off in the month wins.
                    var t = tokens[i].Replace(" ", "");
                    if (t == "SIGNON" || t == "SIGNOFF")
                    {
                        tokens[i] = "";
                        if (t == "SIGNON") signOn = date; else signOff = date;
                    }
                    else if (t == "SIGN")
                    {
                        tokens[i] = "";
                        // Looks ahead for the matching "ON" or "OFF" cell and skips blank cells.
                        // Any other non-empty token ends the search, and the lone "SIGN" is then
                        // dropped with no date recorded.
                        for (int k = i + 1; k < 24; k++)
                        {
                            if (tokens[k] == "ON")  { tokens[k] = ""; signOn = date; break; }
                            if (tokens[k] == "OFF") { tokens[k] = ""; signOff = date; break; }
                            if (tokens[k].Length > 0) break;
                        }
                    }
                }

                var sb = new StringBuilder();
                bool anything = false;
                for (int b = 0; b < 24; b++)
                {
                    // "/" marks only the first half hour and is counted in halves. X, P and S fill
                    // the whole hour with X, and M, D and B fill it with their own letter. Any
                    // other token leaves "..". For example, "X" at 08 followed by "/" at 09 gives
                    // "XXX.".
                    char c1 = '.', c2 = '.';
                    switch (tokens[b])
                    {
                        case "/": c1 = 'X'; halves++; break;
                        case "X": case "P": case "S": c1 = c2 = 'X'; break;
                        case "M": case "D": case "B": c1 = c2 = tokens[b][0]; break;
                    }
                    if (c1 != '.') anything = true;
                    sb.Append(c1).Append(c2);
                }
                // Days with no marks are left out, so they never become a sheet's first or last
                // duty day.
                if (anything) days[date] = sb.ToString();
                // Column BE on the same row holds the comment for that day.
                var cmt = ws.Cell("BE" + row).GetString().Trim();
                if (cmt.Length > 0) comments[date] = cmt;
            }

            var ordered = days.Keys.Order().ToList();
            // True when J7 holds an X or when Q7 is blank.
            bool free = ws.Cell("J7").GetString().Trim().ToUpperInvariant() == "X"
                        || ws.Cell("Q7").GetString().Trim().Length == 0;
            // Name (AM5) and duty (AM6) are upper-cased with Turkish rules, so "i" becomes "İ";
            // person keys and ordering depend on this.
            result.Add(new ImportedSheet(path, ws.Cell("AM5").GetString().Trim().ToUpper(CultureInfo.GetCultureInfo("tr-TR")),
                ws.Cell("AM6").GetString().Trim().ToUpper(CultureInfo.GetCultureInfo("tr-TR")), free, month, signOn, signOff, days, comments,
                ordered.Count > 0 ? ordered[0] : null, ordered.Count > 0 ? ordered[^1] : null, halves));
        }
        return result;
    }

    /// <summary>Turns a work string back into "08-12, 13-17" style ranges.</summary>
    public static string ToRanges(string work)
    {
        // An even slot prints the whole hour, an odd slot prints ":30", and the end slot prints
        // "24". For example, slot 17 gives "08:30".
        string Time(int slot) => slot == DayConverter.SlotCount ? "24" : (slot % 2 == 0 ? $"{slot / 2:00}" : $"{slot / 2:00}:30");
        var ranges = new List<string>();
        int i = 0;
        while (i < DayConverter.SlotCount)
        {
            // Only '1' counts as work. A run from slot 16 up to slot 24 becomes "08-12".
            if (work[i] != '1') { i++; continue; }
            int j = i;
            while (j < DayConverter.SlotCount && work[j] == '1') j++;
            ranges.Add(Time(i) + "-" + Time(j));
            i = j;
        }
        return string.Join(", ", ranges);
    }

    /// <summary>Builds the crew and schedule records the workbook implies.</summary>
    public static ImportPlan Plan(IReadOnlyList<string> files, IReadOnlyList<CrewMember> crew, IReadOnlyList<CrewSchedule> assignments)
    {
        var errors = new List<string>();
        var perFile = new Dictionary<string, List<ImportedSheet>>();
        foreach (var f in files)
        {
            try
            {
                // Each file is read on its own. A failing or empty file adds one error with its
                // name, and the other files are still read.
                var sheets = Read(f).ToList();
                if (sheets.Count == 0) { errors.Add($"{Path.GetFileName(f)}: {Lang.T("doldurulmuş ENG 06-02 sayfası bulunamadı.", "no filled ENG 06-02 sheet found.")}"); continue; }
                perFile[f] = sheets;
            }
            catch (Exception e) when (e is not OutOfMemoryException) { errors.Add($"{Path.GetFileName(f)}: {e.GetBaseException().Message}"); }
        }
        var all = perFile.Values.SelectMany(s => s).ToList();
        // With no readable sheets, the plan carries only the errors.
        if (all.Count == 0) return new ImportPlan([], [], errors);
        var earliest = all.Min(s => s.Month);

        // The earliest duty day on any sheet in the file, used to tell someone who joined later
        // from someone present from the start.
        DateOnly? FirstDayInFile(string file)
        {
            var firstDays = perFile[file].Where(s => s.First is not null).Select(s => s.First!.Value).ToList();
            return firstDays.Count != 0 ? firstDays.Min() : null;
        }

        var people = new List<ImportPerson>();
        // Sheets are grouped by the key of the name, so one person's months from several files
        // merge.
        foreach (var group in all.GroupBy(s => PreviousMonthReader.Key(s.Name)))
        {
            var parts = group.OrderBy(s => s.Month).ThenBy(s => s.File, StringComparer.Ordinal).ToList();
            // Joined is the earliest sign-on; without one, the first duty day counts only
            // when the person started later than the file or than the earliest month.
            var first = parts[0]; var last = parts[^1];
            DateOnly? joined = null;
            var signOns = parts.Where(s => s.SignOn is not null).Select(s => s.SignOn!.Value).ToList();
            if (signOns.Count > 0) joined = signOns.Min();
            else if (first.First is { } firstDay)
            {
                // Example: the file's first duty is on the 1st and this person's first is on the
                // 10th, so joined is the 10th. If both fall on the 1st and the month is the
                // earliest, joined stays null.
                if ((FirstDayInFile(first.File) is { } fileStart && firstDay > fileStart) || first.Month > earliest)
                    joined = firstDay;
            }
            DateOnly? left = null;
            var signOffs = parts.Where(s => s.SignOff is not null).Select(s => s.SignOff!.Value).ToList();
            if (signOffs.Count > 0) left = signOffs.Max();
            else if (last.Last is { } endDay)           // a later sheet for the same duty in the file means a relief
            {
                string duty = Compact(last.Duty);
                // A relief is another sheet in the same file with the same compacted duty whose
                // first duty day comes after this person's last duty day.
                if (perFile[last.File].Any(o => !ReferenceEquals(o, last) && Compact(o.Duty) == duty && o.First is { } otherFirst && otherFirst > endDay))
                    left = endDay;
            }
            var slots = new Dictionary<DateOnly, string>();
            var comments = new Dictionary<DateOnly, string>();
            foreach (var part in parts)
            {
                // Parts are ordered by month, then by file, so a later part overwrites an earlier
                // one on the same day.
                foreach (var (d, v) in part.Days) slots[d] = v;
                foreach (var (d, c) in part.Comments) comments[d] = c;
            }
            // Within its own sheets a day either has a duty or it's a rest day; fill rest
            // days from joining up to each sheet's last duty day, never past leaving.
            foreach (var part in parts)
            {
                if (part.Last is not { } lastDay) continue;
                var from = part.Month;
                if (joined is { } jn && jn > from) from = jn;
                // A rest day is added only inside the sheet's own month, only where no duty code
                // exists, and never after left. The fill starts at the later of the month start
                // and joined.
                for (var d = from; d <= lastDay; d = d.AddDays(1))
                    if (d.Month == part.Month.Month && !slots.ContainsKey(d)
                        && (left is not { } lf || d <= lf))
                        slots[d] = new string('.', DayConverter.SlotCount);
            }

            // The most frequent daily pattern becomes the sea watch.
            string? worked = slots.Values.Where(v => v.Any(c => c != '.')).Select(v => new string(v.Select(c => c == '.' ? '0' : '1').ToArray()))
                .GroupBy(x => x).OrderByDescending(g => g.Count()).FirstOrDefault()?.Key;
            // Each duty day is reduced to a 0/1 mask and the most common mask wins; on a tie, the
            // mask seen first wins. Fallback ranges are used when no day has duty.
            var sea = worked is null ? "08-12, 20-24" : ToRanges(worked);
            var port = "08-12, 13-17";
            // A null match means ApplyAsync will create a new crew member.
            var member = crew.FirstOrDefault(c => PreviousMonthReader.Key(c.Name) == group.Key);
            // Someone else in the same rank hands over their watches.
            var handedOver = crew.Where(c => PreviousMonthReader.Key(c.Name) != group.Key && Compact(c.Rank) == Compact(last.Duty))
                .Select(c => assignments.Where(a => a.CrewId == c.Id).OrderByDescending(a => a.EffectiveFrom).FirstOrDefault())
                .FirstOrDefault(a => a is not null);
            // Takes the newest assignment of the first crew member, in list order, who has a
            // different key, the same compacted rank as the last duty, and any assignment at all.
            // Its sea and port ranges replace the derived ones.
            if (handedOver is not null) { sea = handedOver.Sea; port = handedOver.Port; }
            // If either range fails to parse, both go back to the default ranges.
            try { WorkPattern.Parse(sea); WorkPattern.Parse(port); }
            catch (ArgumentException) { sea = "08-12, 20-24"; port = "08-12, 13-17"; }

            // Name, duty and the watch flag come from the latest part, and half hours are summed
            // over all parts.
            people.Add(new ImportPerson(last.Name, last.Duty, last.Watchkeeper, sea, port, joined, left,
                first.Month, slots, comments,
                parts.Select(s => s.Month).Distinct().Order().ToList(),
                parts.Sum(s => s.HalfHours), member));
        }
        return new ImportPlan([.. people.OrderBy(p => p.Name, StringComparer.CurrentCulture)],
            all.Select(s => s.Month).Distinct().Order().ToList(), errors);
    }

    /// <summary>
    /// Writes the plan. Existing crew keep their id; new ones are created. <paramref name="includeHours"/>
    /// also writes the day-by-day work pattern.
    /// </summary>
    public static async Task<ImportResult> ApplyAsync(ImportPlan plan, bool includeHours,
        ICrewRepository crew, IScheduleRepository schedules, SqliteDailyLogRepository logs, VesselSettingsStore settings)
    {
        // Assignments are loaded once, before any are saved in the loop.
        var existing = await schedules.ListAssignmentsAsync();
        int created = 0, updated = 0, daysWritten = 0;
        foreach (var p in plan.People)
        {
            var member = p.Existing;
            if (member is null)
            {
                // New members are placed on WorkspaceVesselId, with "-" as the rank when the duty
                // is empty.
                member = new CrewMember(Guid.NewGuid(), WorkspaceVesselId, p.Name, p.Duty.Length > 0 ? p.Duty : "-");
                await crew.SaveAsync(member);
                created++;
            }
            else updated++;
            var prior = existing.Where(a => a.CrewId == member.Id).OrderByDescending(a => a.EffectiveFrom).FirstOrDefault();
            if (prior is null)
                await schedules.SaveAssignmentAsync(new CrewSchedule(member.Id, p.FirstMonth, p.Sea, p.Port, p.Port, false, p.Watchkeeper, p.Joined, p.Left));
            else
            {
                // Keeps the earlier of the imported and stored joined dates. Left is replaced only
                // when the import found one, and the prior sea and port ranges are kept.
                DateOnly? joined = p.Joined is { } j && (prior.Joined is null || j < prior.Joined) ? j : prior.Joined;
                await schedules.SaveAssignmentAsync(prior with
                {
                    Watchkeeper = p.Watchkeeper, Joined = joined, Left = p.Left ?? prior.Left
                });
            }
            if (!includeHours) continue;
            foreach (var month in p.Months)
            {
                // Last day of the month.
                var to = month.AddMonths(1).AddDays(-1);
                var stored = (await logs.ListAsync(member.Id, month, to)).ToDictionary(l => l.Day);
                var rows = new List<DailyLog>();
                foreach (var (day, code) in p.Slots.Where(x => x.Key >= month && x.Key <= to).OrderBy(x => x.Key))
                {
                    stored.TryGetValue(day, out var existingLog);
                    string comment = p.Comments.GetValueOrDefault(day) ?? "";
                    if (comment.Length > 2000) comment = comment[..2000];
                    // The offset is taken from the local time zone at noon on that day, in
                    // minutes, and clamped to ±840.
                    int utcOffset = Math.Clamp((int)TimeZoneInfo.Local.GetUtcOffset(day.ToDateTime(new TimeOnly(12, 0))).TotalMinutes, -14 * 60, 14 * 60);
                    // The stored revision is passed along, or 0 when the day has no stored log.
                    rows.Add(new DailyLog(member.Id, day, utcOffset, code, comment, existingLog?.Revision ?? 0));
                }
                // Stored logs in this month with no imported day are removed through
                // DeleteManualAsync, so the month matches the import.
                var notImported = stored.Values.Where(l => !p.Slots.ContainsKey(l.Day)).ToList();
                foreach (var drop in notImported) await logs.DeleteManualAsync(drop);
                if (rows.Count > 0)
                {
                    await logs.SaveBatchAsync(rows);
                    daysWritten += rows.Count;
                }
            }
        }
        // The record start only ever moves earlier. A missing or unparseable value is replaced,
        // and the date is written as yyyy-MM-dd.
        if (plan.Months.Count > 0)
        {
            var earliest = plan.Months.Min();
            var current = settings.Load();
            if (!DateOnly.TryParse(current.RecordStart, CultureInfo.InvariantCulture, DateTimeStyles.None, out var recordStart) || earliest < recordStart)
                settings.Save(current with { RecordStart = earliest.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture) });
        }
        // Counts of created and updated members, written days, and distinct months in the plan.
        return new ImportResult(created, updated, daysWritten, plan.Months.Count);
    }
}
