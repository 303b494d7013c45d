/*
 * Builds one crew member's half-hour work/rest log for a calendar day. ScheduleGenerator picks the
 * crew schedule in force and parses its sea, port and anchor patterns through WorkPattern into
 * per-slot work flags. It then walks the ship's position changes slot by slot to choose which
 * pattern applies. A supplied manual log replaces all of this, while work events and the day
 * comment are added afterwards only to generated days.
 */
using System.Text.RegularExpressions;

namespace RenriLor.WorkRest.Core;

public sealed record CrewSchedule(Guid CrewId, DateOnly EffectiveFrom, string Sea, string Port, string Anchor, bool SameAtAllPositions = false, bool Watchkeeper = true, DateOnly? Joined = null, DateOnly? Left = null, int Revision = 0)
{
    public CrewSchedule Validate()
    {
        if (CrewId == Guid.Empty || (Joined is not null && Left is not null && Left < Joined) || Revision < 0)
            throw new ArgumentException("Invalid crew assignment dates.");
        WorkPattern.Parse(Sea);
        // With one pattern for all positions, the port and anchor texts are not parsed at all.
        if (!SameAtAllPositions)
        {
            WorkPattern.Parse(Port);
            WorkPattern.Parse(Anchor);
        }
        return this;
    }
}

public sealed record VesselStateChange(DateTime EffectiveLocal, ShipPosition Position, int UtcOffsetMinutes, int Revision = 0)
{
    public VesselStateChange Validate()
    {
        // States are ship-local wall-clock times (Unspecified kind) lying exactly on a half-hour
        // boundary, down to the tick; the offset limit is ±14 hours.
        bool onHalfHour = EffectiveLocal.Kind == DateTimeKind.Unspecified && EffectiveLocal.Minute % 30 == 0 && EffectiveLocal.Second == 0 && EffectiveLocal.Ticks % TimeSpan.TicksPerSecond == 0;
        if (!onHalfHour || UtcOffsetMinutes is < -840 or > 840 || !Enum.IsDefined(Position) || Revision < 0)
            throw new ArgumentException("Ship state requires a local ship time at :00 or :30 and a valid UTC offset.");
        return this;
    }
}

public static class WorkPattern
{
    public static bool[] Parse(string text)
    {
        if (string.IsNullOrWhiteSpace(text)) throw new ArgumentException("Enter work ranges or OFF for a rest-only pattern.");
        var slots = new bool[DayConverter.SlotCount];
        if (text.Trim().Equals("OFF", StringComparison.OrdinalIgnoreCase)) return slots;
        static int Slot(int h, int s, bool end)
        {
            // Hour 24 is allowed only as an end written 24 or 24:00; the index is two slots per
            // hour plus one for :30, so 13:30 gives 27 and 24:00 gives 48.
            if (h is < 0 or > 24 || (s is not 0 and not 30) || (h == 24 && (!end || s != 0))) throw new ArgumentException("Invalid half-hour range.");
            return h * 2 + s / 30;
        }
        // Ranges split on commas or semicolons and are combined by union, so overlaps are
        // harmless.
        foreach (var raw in text.Split([',', ';'], StringSplitOptions.TrimEntries))
        {
            var r = Regex.Match(raw, @"^(\d{1,2})(?::(\d{2}))?\s*[-–]\s*(\d{1,2})(?::(\d{2}))?$");
            int Num(int group) => int.Parse(r.Groups[group].Value, System.Globalization.CultureInfo.InvariantCulture);
            if (!r.Success) throw new ArgumentException("Use ranges such as 08-12, 13-17 or 22:00-02:00. Minutes must be 00 or 30.");
            int i = Slot(Num(1), r.Groups[2].Success ? Num(2) : 0, false), e = Slot(Num(3), r.Groups[4].Success ? Num(4) : 0, true);
            if (i == e) throw new ArgumentException("Equal start and end do not define a shift; use 00-24 for a full day.");
            // An end of 00 means the midnight ending the day, so 22-00 fills from slot 44 to the
            // end.
            if (e == 0) e = DayConverter.SlotCount;
            // A start after the end wraps past midnight: 22:00-02:00 gives i=44 and e=4, filling
            // slots 44 onward and 0 to 3.
            if (e > i) for (int k = i; k < e; k++) slots[k] = true;
            else { for (int k = i; k < DayConverter.SlotCount; k++) slots[k] = true; for (int k = 0; k < e; k++) slots[k] = true; }
        }
        return slots;
    }
    /// <summary>
    /// Returns minutes since midnight, so 13:30 gives 810.
    /// </summary>
    public static int ParseTime(string text) => System.TimeOnly.TryParseExact(text, "HH:mm", System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.None, out var t) && t.Minute % 30 == 0 ? t.Hour * 60 + t.Minute : throw new ArgumentException("Use HH:mm at :00 or :30.");
}

public sealed record ResolvedDay(DailyLog Log, DayOrigin Origin);

public sealed class ScheduleGenerator : IScheduleGenerator
{
    public ResolvedDay Resolve(Guid crewId, DateOnly day, IReadOnlyList<CrewSchedule> assignments, IReadOnlyList<VesselStateChange> states, DailyLog? manual = null)
        => Resolve(crewId, day, assignments, states, manual, null);

    /// <summary>
    /// Only generated days receive events and a rebuilt comment; manual, undefined and not-aboard
    /// days return untouched, and the comment is rebuilt even when events is null.
    /// </summary>
    public ResolvedDay Resolve(
        Guid crewId,
        DateOnly day,
        IReadOnlyList<CrewSchedule> assignments,
        IReadOnlyList<VesselStateChange> states,
        DailyLog? manual,
        IReadOnlyList<WorkEvent>? events)
    {
        var result = ResolveCore(crewId, day, assignments, states, manual);
        if (result.Origin is not (DayOrigin.Defined or DayOrigin.MissingPosition)) return result;
        var slots = events is null
            ? result.Log.Slots
            : WorkEvents.Apply(result.Log.Slots, crewId, day, events);
        return result with { Log = result.Log with
        {
            Slots = slots,
            Comment = DayComment.For(day, slots, states)
        } };
    }

    private ResolvedDay ResolveCore(
        Guid crewId,
        DateOnly day,
        IReadOnlyList<CrewSchedule> assignments,
        IReadOnlyList<VesselStateChange> states,
        DailyLog? manual)
    {
        // A manual log overrides any schedule but must carry the requested crew and day.
        if (manual is not null) { manual.Validate(); if (manual.CrewId != crewId || manual.Day != day) throw new ArgumentException("Manual record key mismatch."); return new(manual, DayOrigin.Manual); }
        var empty = new DailyLog(crewId, day, 0, DailyLog.UnknownSlots, "", 0).Validate();
        // The schedule in force is the latest one starting on or before the day; equal start dates
        // keep input order because the sort is stable.
        var a = assignments.Where(x => x.CrewId == crewId && x.EffectiveFrom <= day).OrderByDescending(x => x.EffectiveFrom).FirstOrDefault();
        if (a is null) return new(empty, DayOrigin.MissingDefinition);
        a.Validate();
        // Outside the inclusive Joined–Left window the day counts as not aboard, even if a
        // schedule exists.
        if ((a.Joined is not null && day < a.Joined) || (a.Left is not null && day > a.Left)) return new(empty, DayOrigin.NotAboard);
        var sea = WorkPattern.Parse(a.Sea);
        var port = a.SameAtAllPositions ? sea : WorkPattern.Parse(a.Port);
        var anchor = a.SameAtAllPositions ? sea : WorkPattern.Parse(a.Anchor);
        var orderedStates = states.OrderBy(x => x.EffectiveLocal).ToArray();
        foreach (var s in orderedStates) s.Validate();
        if (orderedStates.Select(x => x.EffectiveLocal).Distinct().Count() != orderedStates.Length) throw new ArgumentException("Duplicate ship state time.");
        var slots = DailyLog.UnknownSlots.ToCharArray();
        int? offset = null;
        for (int i = 0; i < DayConverter.SlotCount; i++)
        {
            // Each slot is judged at its start: the last state at or before it applies, so a
            // change at 08:30 rules from slot 17, and states from earlier days carry over.
            var half = day.ToDateTime(TimeOnly.MinValue).AddMinutes(i * 30);
            var s = orderedStates.LastOrDefault(x => x.EffectiveLocal <= half);
            if (s is null) continue;
            // The offset is the one in force at the first covered slot; later changes that day do
            // not alter it.
            offset ??= s.UtcOffsetMinutes;
            var cells = s.Position == ShipPosition.Sea ? sea : s.Position == ShipPosition.Port ? port : anchor;
            slots[i] = cells[i] ? 'X' : '.';
        }
        // A slot left unknown, such as one before the first state, marks the day MissingPosition
        // instead of Defined.
        return new(empty with { Slots = new string(slots), UtcOffsetMinutes = offset ?? 0 }, slots.Contains('?') ? DayOrigin.MissingPosition : DayOrigin.Defined);
    }
}
