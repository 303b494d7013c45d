using RenriLor.WorkRest.Core;

namespace RenriLor.WorkRest.Infrastructure;

/// <summary>
/// The stage between the database and the grid: who is aboard, with what schedule, and
/// how each of their days resolved.
/// </summary>
///
/// <remarks>
/// Nothing here is rendered and nothing is written.
/// </remarks>
public sealed record CrewMonth(
    CrewMember Crew,
    // Null when the person has no schedule record.
    CrewSchedule? Assignment,
    IReadOnlyDictionary<DateOnly, ResolvedDay> Days,
    IReadOnlyDictionary<DateOnly, double>? Prior = null)
{
    /// <summary>
    /// Recorded rest hours keyed by day; empty when none were given.
    /// </summary>
    public IReadOnlyDictionary<DateOnly, double> PriorRest =>
        Prior ?? new Dictionary<DateOnly, double>();
    /// <summary>
    /// A person with no schedule record counts as a watchkeeper.
    /// </summary>
    public bool Watchkeeper => Assignment?.Watchkeeper ?? true;
    public DateOnly? Joined => Assignment?.Joined;
    public DateOnly? Left => Assignment?.Left;

    /// A crewmember is aboard on a day between joining and leaving, each bound inclusive
    /// when present; with nothing recorded, always aboard.
    public bool IsAboard(DateOnly day) =>
        Joined is { } j && day < j ? false :
        Left is { } l ? day <= l :
        true;

    /// The logs of the resolved days.
    public IReadOnlyList<DailyLog> KnownLogs =>
        Days.Values.Select(d => d.Log).ToList();
}

/// <summary>
/// Loads a whole crew's month for the grid.
/// </summary>
public sealed class CrewMonthData(
    ICrewRepository crew,
    SqliteDailyLogRepository logs,
    IScheduleRepository schedules,
    IWorkEventRepository? events = null,
    IPriorRestRepository? prior = null)
{
    private readonly IScheduleGenerator generator = new ScheduleGenerator();

    public async Task<(IReadOnlyList<CrewMonth> Crew, IReadOnlyList<VesselStateChange> States)>
        LoadAsync(DateOnly from, DateOnly to, DateOnly today)
    {
        // These are read once and shared by every crewmember. A missing repository gives an empty
        // list.
        var assignments = await schedules.ListAssignmentsAsync();
        var states = await schedules.ListStatesAsync();
        var eventList = events is null ? [] : await events.ListAsync();
        var priorList = prior is null ? [] : await prior.ListAsync();
        var result = new List<CrewMonth>();
        foreach (var person in await crew.ListAsync())
        {
            // ToDictionary throws if one person has two logs for the same day.
            var written = (await logs.ListAsync(person.Id, from, to))
                .ToDictionary(l => l.Day);

            var days = new Dictionary<DateOnly, ResolvedDay>();
            // Both ends are inclusive. If from is after to, no day is built.
            for (var d = from; d <= to; d = d.AddDays(1))
            {
                written.TryGetValue(d, out var log);
                // A future day is shown only when a log was already written for it.
                if (log is null && d > today)
                    continue;

                var resolved = generator.Resolve(
                    person.Id, d, assignments, states, log, eventList);

                // Days of these origins are left out of the month.
                if (resolved.Origin is DayOrigin.MissingDefinition or DayOrigin.NotAboard)
                    continue;
                // Skipped days leave gaps, so callers must not assume every date in the range has
                // an entry.
                days[d] = resolved;
            }

            // The record in force for this crewmember on the last day shown: the newest one
            // starting on or before that day.
            var latest = assignments
                .Where(a => a.CrewId == person.Id && a.EffectiveFrom <= to)
                .OrderByDescending(a => a.EffectiveFrom)
                .FirstOrDefault();

            // Only prior rest inside the window is kept. Two entries for the same day throw.
            var seam = priorList
                .Where(p => p.CrewId == person.Id && p.Day >= from && p.Day <= to)
                .ToDictionary(p => p.Day, p => p.RestHours);

            // latest is null when no record starts by the last day, which makes the person a
            // watchkeeper with no join or leave dates.
            result.Add(new CrewMonth(person, latest, days, seam));
        }

        return (result, states);
    }

    /// <summary>
    /// The comment shown for a day: the log's own for a written day, otherwise the one
    /// generated from the slots and the vessel states.
    /// </summary>
    public static string Comment(ResolvedDay day, IReadOnlyList<VesselStateChange> states)
    {
        // A logged day whose comment was generated automatically is regenerated, so it follows
        // later changes to the vessel states.
        if (day.Origin != DayOrigin.Manual || DayComment.IsAuto(day.Log.Comment))
            return DayComment.For(day.Log.Day, day.Log.Slots, states);
        return day.Log.Comment.Trim();
    }
}
