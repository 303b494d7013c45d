using ClosedXML.Excel;
using RenriLor.WorkRest.Core;

namespace RenriLor.WorkRest.Infrastructure;

/// <summary>
/// One crew member's line in the month's list: the sheet title and the day counts.
/// </summary>
public sealed record EngCrewRow(
    CrewMonth Month, string SheetTitle, int DaysAboard, int ViolationDays, int UnknownDays);

/// <summary>
/// Builds the 0602 seafarer monthly work and rest hours form from the crew's resolved days.
/// </summary>
public static class EngExport
{
    /// <summary>Who belongs to the month: not joined after its last day, not left before its first,
    /// and either assigned or with a logged day in it.</summary>
    public static bool InMonth(CrewMonth c, DateOnly first, DateOnly last) =>
        (c.Joined is null || c.Joined <= last)
        && (c.Left is null || c.Left >= first)
        && (c.Assignment is not null || c.Days.Keys.Any(d => d >= first && d <= last));

    /// <summary>The crew of the month in the given order — the row list and the sheet titles agree.</summary>
    public static IReadOnlyList<EngCrewRow> Rows(
        IReadOnlyList<CrewMonth> crew, int year, int month)
    {
        var first = new DateOnly(year, month, 1);
        // This is the last day of the month; for example, February 2024 gives 29 February.
        var last = first.AddMonths(1).AddDays(-1);
        var selected = crew.Where(c => InMonth(c, first, last)).ToList();
        // Titles are made from the filtered list so that titles[i] matches selected[i]. Filtering
        // or reordering after this line would pair rows with the wrong sheet titles.
        var titles = Eng0602Workbook.SheetTitles(selected.Select(c => c.Crew.Rank));
        return selected.Select((c, i) =>
        {
            // Days aboard counts only logged days inside the month, not the span between joining
            // and leaving.
            var days = c.Days.Where(d => d.Key >= first && d.Key <= last).ToList();
            // The breach count comes from the known logs and the entered prior rest, not from the
            // filtered day list counted above.
            var summary = ComplianceReview.Summarize(c.KnownLogs, first, last, c.PriorRest);
            return new EngCrewRow(
                c, titles[i], days.Count,
                summary.Days.Count(d => d.Kind == DayIssueKind.Violation),
                days.Count(d => d.Value.Log.Slots.Contains('?')));
        }).ToList();
    }

    /// <summary>
    /// One crew member's month: the slot line and comment of each day in the
    /// month, the rest of the six days before it, and the sign-on / sign-off
    /// days when they fall inside the month.
    /// </summary>
    public static EngCrewSheet Sheet(
        CrewMonth c, IReadOnlyList<VesselStateChange> states, int year, int month)
    {
        var first = new DateOnly(year, month, 1);
        var last = first.AddMonths(1).AddDays(-1);
        var slots = new Dictionary<DateOnly, string>();
        var comments = new Dictionary<DateOnly, string>();
        foreach (var (d, resolved) in c.Days.Where(d => d.Key >= first && d.Key <= last))
        {
            slots[d] = resolved.Log.Slots;
            comments[d] = CrewMonthData.Comment(resolved, states);
        }

        // The six days before the first: a fully known logged day gives its rest
        // hours, else the entered prior rest, else a full 24 hours.
        var prior = PriorRest.LastSixBefore(first)
            .Select(d => c.Days.TryGetValue(d, out var resolved) && !resolved.Log.Slots.Contains('?')
                ? resolved.Log.RestHours
                : c.PriorRest.TryGetValue(d, out var rest) ? rest : 24d)
            .ToList();
        // A sign-on outside the month becomes null, so a person who joined in an earlier month
        // gets no sign-on day on this sheet.
        DateOnly? signOn = c.Joined is { } j && j >= first && j <= last ? j : null;
        DateOnly? signOff = c.Left is { } l && l >= first && l <= last ? l : null;
        return new EngCrewSheet(c.Crew.Name, c.Crew.Rank, c.Watchkeeper, signOn, signOff, slots, comments, prior);
    }

    /// <summary>Warnings to show before the month's form is printed.</summary>
    public static IReadOnlyList<string> Notes(
        IReadOnlyList<EngCrewRow> selected, int unacknowledged,
        int year, int month, DateOnly today, string vessel)
    {
        var notes = new List<string>();
        if (string.IsNullOrWhiteSpace(vessel))
            notes.Add(Lang.T("Gemi adı girilmemiş; formdaki gemi adı boş kalacak.", "Vessel name is not entered; it will stay empty on the form."));
        var unnamed = selected.Where(r => string.IsNullOrWhiteSpace(r.Month.Crew.Name))
                              .Select(r => r.Month.Crew.Rank).ToList();
        // Ranks are listed here because these rows have no name to show.
        if (unnamed.Count > 0) notes.Add(Lang.T("İsmi girilmemiş personel: ", "Crew without a name: ") + string.Join(", ", unnamed));
        if (unacknowledged > 0)
            notes.Add(Lang.T($"{unacknowledged} kural dışı gün henüz açıklanmamış (PANEL).", $"{unacknowledged} non-compliant days are not explained yet (PANEL)."));
        var unknown = selected.Where(r => r.UnknownDays > 0)
                              .Select(r => $"{r.Month.Crew.Name} ({r.UnknownDays} {Lang.T("gün", "days")})").ToList();
        if (unknown.Count > 0)
            notes.Add(Lang.T("Bazı saatleri bilinmeyen günler var; o saatler formda boş (dinlenme gibi) görünecek: ", "Some days have unknown hours; those hours will look empty (like rest) on the form: ") + string.Join(", ", unknown));
        var lastOfMonth = new DateOnly(year, month, 1).AddMonths(1).AddDays(-1);
        // A month counts as unfinished only when its last day is after today. On the last day
        // itself, no note is added.
        if (lastOfMonth > today)
            notes.Add(Lang.T($"Ay henüz bitmedi: {today.AddDays(1):dd.MM.yyyy} sonrası boş olacak. Resmi çıktıyı ay sonunda alın.", $"The month has not ended: days from {today.AddDays(1):dd.MM.yyyy} will be empty. Take the official output at month end."));
        return notes;
    }
}
