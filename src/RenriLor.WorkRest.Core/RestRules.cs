namespace RenriLor.WorkRest.Core;

/// <summary>
/// Immutable prior-rest input for a crew member and day.
/// </summary>
public sealed record PriorRest
{
    /// <summary>
    /// Creates an immutable prior-rest record.
    /// </summary>
    /// <param name="CrewId">Unique identifier for the crew member.</param>
    /// <param name="Day">Calendar day for which prior rest is recorded.</param>
    /// <param name="RestHours">Hours of rest recorded for that day.</param>
    public PriorRest(Guid CrewId, DateOnly Day, double RestHours)
    {
        // Values are stored as given; range checks happen only in Validate.
        this.CrewId = CrewId;
        this.Day = Day;
        this.RestHours = RestHours;
    }

    /// <summary>
    /// Unique identifier for the crew member.
    /// </summary>
    public Guid CrewId { get; init; }
    /// <summary>
    /// Calendar day for which prior rest is recorded.
    /// </summary>
    public DateOnly Day { get; init; }
    /// <summary>
    /// Hours of rest recorded for that day.
    /// </summary>
    public double RestHours { get; init; }

    /// <summary>
    /// Validates that CrewId is not empty and RestHours is within [0, 24].
    /// </summary>
    /// <returns>The validated record.</returns>
    /// <exception cref="ArgumentException">Thrown if validation fails.</exception>
    public PriorRest Validate()
        => CrewId == Guid.Empty || RestHours < 0 || RestHours > 24 || double.IsNaN(RestHours)
            ? throw new ArgumentException("Dinlenme saati 0 ile 24 arasında olmalı.")
            : this;

    /// <summary>
    /// Returns dates for rest evaluation start (month start minus 1–6 days).
    /// </summary>
    /// <param name="monthStart">First day of the rest evaluation month.</param>
    /// <returns>Read-only list of six consecutive dates starting from monthStart.AddDays(-6).</returns>
    public static IReadOnlyList<DateOnly> LastSixBefore(DateOnly monthStart)
        => [.. Enumerable.Range(1, 6).Reverse().Select(i => monthStart.AddDays(-i))];

    /// <summary>
    /// Deconstructs the record into its components.
    /// </summary>
    /// <param name="CrewId">Unique identifier for the crew member.</param>
    /// <param name="Day">Calendar day for which prior rest is recorded.</param>
    /// <param name="RestHours">Hours of rest recorded for that day.</param>
    public void Deconstruct(out Guid CrewId, out DateOnly Day, out double RestHours)
    {
        CrewId = this.CrewId;
        Day = this.Day;
        RestHours = this.RestHours;
    }
}

/// <summary>
/// Deterministic violation/warning result for a crew rest day.
/// </summary>
/// <param name="Code">Rule-finding code such as DAILY_REST, WEEK_REST, WINDOW_REST, or CONTINUOUS_WORK.</param>
/// <param name="StartLocal">Local start time of the finding range.</param>
/// <param name="EndLocal">Local end time of the finding range.</param>
/// <param name="Hours">Duration of the finding window in hours.</param>
public sealed record RuleFinding(string Code, DateTime StartLocal, DateTime EndLocal, double Hours);

/// <summary>
/// Pure, deterministic driver and crew rest-rule evaluation over normalized local half-hour statuses.
/// Missing days are treated as unknown.
/// </summary>
public static class RestRules
{
    /// <summary>Number of half-hour slots per day, equal to 48.</summary>
    private const int Slots = DayConverter.SlotCount;

    /// <summary>
    /// Evaluates driver rest rules and returns deterministic findings within the requested range.
    /// </summary>
    /// <param name="logs">Daily activity logs for the crew member.</param>
    /// <param name="from">First day in the evaluation range.</param>
    /// <param name="to">Last day in the evaluation range (inclusive).</param>
    /// <returns>Read-only list of findings, ordered by start time and rule code.</returns>
    /// <exception cref="ArgumentException">Thrown if from > to.</exception>
    public static IReadOnlyList<RuleFinding> Evaluate(IEnumerable<DailyLog> logs, DateOnly from, DateOnly to)
    {
        if (to < from)
        {
            throw new ArgumentException("Invalid assessment range.");
        }

        // ToDictionary throws on two logs for the same day.
        var byDay = logs.ToDictionary(x => x.Day);
        // Six buffer days before the range give the first day's 7-day window its earlier days.
        var first = from.AddDays(-6);
        // Slot offset for a given day relative to the first day of the 6-day buffer before range start.
        int Offset(DateOnly d)
            => (d.DayNumber - first.DayNumber) * Slots;
        // Converts a slot index back to a local datetime.
        DateTime At(int slot)
            => first.ToDateTime(TimeOnly.MinValue).AddMinutes(slot * 30);

        // One day past the range lets the 24-hour windows starting late on the last day, and work
        // blocks crossing midnight, read real statuses.
        var last = to.AddDays(1);
        var days = new System.Text.StringBuilder();
        for (var day = first; day <= last; day = day.AddDays(1))
        {
            // Offset arithmetic assumes every day contributes exactly Slots characters, in day
            // order, with no gaps.
            days.Append(byDay.TryGetValue(day, out var log)
                ? log.Slots
                : DailyLog.UnknownSlots);
        }

        var statuses = days.ToString();
        var findings = new List<RuleFinding>();
        var continuous = new List<(string Code, int Start, int End, double Hours)>();
 
        // Evaluates all rule checks for each day (48 half-hour slots).
        for (var day = from; day <= to; day = day.AddDays(1))
        {
            var offset = Offset(day);
            var dayText = statuses.Substring(offset, Slots);
            // A day with any unknown slot gives no daily verdict rather than a guessed one.
            if (!dayText.Contains('?'))
            {
                // Each '.' is half an hour. For example, 18 rest slots give 9h, which is under 10
                // and is flagged.
                var rest = Count(dayText, '.') / 2.0;
                if (rest < 10)
                {
                    findings.Add(new("DAILY_REST", At(offset), At(offset + Slots), rest));
                }
            }

            // 288 slots are six days back, so this is the 7 days ending with this day. The offset
            // is never below 288 because the buffer starts six days earlier.
            var week = statuses.Substring(offset - 288, 7 * Slots);
            if (!week.Contains('?'))
            {
                var rest = Count(week, '.') / 2.0;
                if (rest < 77)
                {
                    findings.Add(new("WEEK_REST", At(offset - 288), At(offset + Slots), rest));
                }
            }

            // Every half-hour start within the day opens a 24-hour window. Later starts extend
            // into the following day.
            for (var slot = 0; slot < Slots; slot++)
            {
                var i = offset + slot;
                var window = statuses.Substring(i, Slots);
                if (!window.Contains('?'))
                {
                    var r = Count(window, '.');
                    // 20 slots is 10 hours. The run checks below apply only when total rest in the
                    // window reaches that.
                    if (r < 20)
                    {
                        continuous.Add(("WINDOW_REST", i, i + Slots, r / 2.0));
                    }
                    else
                    {
                        // Runs come back longest first, so these are the two longest rest blocks.
                        var runs = RestRuns(window);
                        var firstRun = runs.Count > 0 ? runs[0] : 0;
                        var second = runs.Count > 1 ? runs[1] : 0;
                        // 12 slots is 6 hours. Example: runs of 14 and 4 slots pass this (7h) but
                        // fail the split check below (9h).
                        if (firstRun < 12)
                        {
                            continuous.Add(("CONTINUOUS_REST", i, i + Slots, firstRun / 2.0));
                        }

                        if (firstRun + second < 20)
                        {
                            continuous.Add(("SPLIT_REST", i, i + Slots, (firstRun + second) / 2.0));
                        }
                    }
                }

                // i is at least 288 here, so i - 1 is in range. A block is reported only where it
                // starts right after rest, not after an unknown slot.
                if (IsWork(statuses[i]) && statuses[i - 1] == '.')
                {
                    var j = i;
                    // The scan may run past the current day, up to the end of the buffer.
                    while (j < statuses.Length && IsWork(statuses[j]))
                    {
                        j++;
                    }

                    // A block ending in unknown status or at the buffer end is not reported. More
                    // than 28 slots means over 14 hours.
                    if (j < statuses.Length && statuses[j] == '.' && j - i > 28)
                    {
                        continuous.Add(("CONTINUOUS_WORK", i, j, (j - i) / 2.0));
                    }
                }
            }
        }

        // Overlapping or touching windows of the same code collapse into one finding. Rest codes
        // keep the worst (smallest) hours and work keeps the largest. Example: windows at slots
        // 300–348 (9h) and 301–349 (8.5h) become 300–349 at 8.5h.
        foreach (var code in continuous.Select(x => x.Code).Distinct())
        {
            var ordered = continuous
                .Where(x => x.Code == code)
                .OrderBy(x => x.Start)
                .ToList();
            // Never empty, because the code was taken from this same list.
            var start = ordered[0].Start;
            var end = ordered[0].End;
            var hours = ordered[0].Hours;
            for (var i = 1; i < ordered.Count; i++)
            {
                var current = ordered[i];
                if (current.Start <= end)
                {
                    end = Math.Max(end, current.End);
                    hours = code == "CONTINUOUS_WORK"
                        ? Math.Max(hours, current.Hours)
                        : Math.Min(hours, current.Hours);
                }
                else
                {
                    findings.Add(new(code, At(start), At(end), hours));
                    start = current.Start;
                    end = current.End;
                    hours = current.Hours;
                }
            }

            // Flushes the last open group.
            findings.Add(new(code, At(start), At(end), hours));
        }

        return [.. findings.OrderBy(x => x.StartLocal).ThenBy(x => x.Code)];
    }

    /// <summary>
    /// Determines whether a given slot char represents a work status.
    /// </summary>
    /// <param name="c">Slot character: B, D, M, X, ., or ?.</param>
    /// <returns>True for work statuses (B, D, M, X); false for '.', '?', or any non-matching char.</returns>
    private static bool IsWork(char c)
        => c is 'B' or 'D' or 'M' or 'X';

    /// <summary>
    /// Counts occurrences of a specific character in a string.
    /// </summary>
    /// <param name="s">String to search.</param>
    /// <param name="c">Character to count.</param>
    private static int Count(string s, char c)
        => s.Count(x => x == c);

    /// <summary>
    /// Returns continuous run lengths of '.' characters in a window string, sorted descending.
    /// </summary>
    /// <param name="window">48-slot window string.</param>
    /// <returns>Sorted list of run lengths (largest first).</returns>
    private static List<int> RestRuns(string window)
    {
        var result = new List<int>();
        var run = 0;
        foreach (var c in window)
        {
            if (c == '.')
            {
                run++;
            }
            else
            {
                // Adjacent non-rest slots add no zero-length runs.
                if (run > 0)
                {
                    result.Add(run);
                }

                run = 0;
            }
        }

        // A rest run reaching the window's end is still counted.
        if (run > 0)
        {
            result.Add(run);
        }

        return [.. result.OrderByDescending(x => x)];
    }
}
