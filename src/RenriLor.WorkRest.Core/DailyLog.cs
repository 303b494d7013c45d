/*
 * Holds one crew member's day as a string of half-hour slots, each '.' for rest, '?' for unknown,
 * or B, D, M or X for work, with the day's UTC offset in minutes. Hour totals count the matching
 * slots and halve them. Validate guards the record, and ToIntervals turns it into UTC activity
 * runs. ParseOffset and FormatOffset convert offsets to and from ±HH:mm text.
 */
using System.Globalization;

namespace RenriLor.WorkRest.Core;

public sealed record DailyLog(
    Guid CrewId,
    DateOnly Day,
    int UtcOffsetMinutes,
    string Slots,
    string Comment,
    int Revision = 0)
{
    public static string UnknownSlots => new('?', DayConverter.SlotCount);
    public double WorkHours => Slots.Count(c => c is 'B' or 'D' or 'M' or 'X') / 2.0;
    public double RestHours => Slots.Count(c => c == '.') / 2.0;
    public double UnknownHours => Slots.Count(c => c == '?') / 2.0;

    public DailyLog Validate()
    {
        if (CrewId == Guid.Empty || Day == DateOnly.MinValue || Day == DateOnly.MaxValue
            || UtcOffsetMinutes is < -14 * 60 or > 14 * 60 || Slots.Length != DayConverter.SlotCount
            || Slots.Any(c => c is not ('.' or '?' or 'B' or 'D' or 'M' or 'X'))
            || Comment.Length > 2000 || Revision < 0)
            throw new ArgumentException("Invalid daily record.");
        return this;
    }

    public ActivityInterval[] ToIntervals()
    {
        Validate();
        var start = new DateTimeOffset(Day.ToDateTime(TimeOnly.MinValue), TimeSpan.FromMinutes(UtcOffsetMinutes));
        var result = new List<ActivityInterval>();
        // Run-length grouping: j stops at the first differing slot, so adjacent B and M slots
        // become two separate Work intervals.
        for (var i = 0; i < DayConverter.SlotCount;)
        {
            var j = i + 1;
            while (j < DayConverter.SlotCount && Slots[j] == Slots[i]) j++;
            ActivityKind kind = Slots[i] switch
            {
                'B' or 'D' or 'M' or 'X' => ActivityKind.Work,
                '.' => ActivityKind.Rest,
                _ => ActivityKind.Unknown
            };
            // Slot i starts i*30 minutes after local midnight. With offset +180, slot 2 (01:00
            // local) starts at 22:00 UTC the day before.
            result.Add(new ActivityInterval(
                start.AddMinutes(i * 30).ToUniversalTime(),
                start.AddMinutes(j * 30).ToUniversalTime(),
                kind));
            i = j;
        }
        return result.ToArray();
    }

    public static int ParseOffset(string value)
    {
        // Example: "+05:30" gives 330 and "-14:00" gives -840. "+14:30", "5:30" and "+05:60" are
        // rejected.
        if (value.Length != 6 || value[0] is not ('+' or '-') || value[3] != ':' ||
            !int.TryParse(value.AsSpan(1, 2), NumberStyles.None, CultureInfo.InvariantCulture, out var h) ||
            !int.TryParse(value.AsSpan(4, 2), NumberStyles.None, CultureInfo.InvariantCulture, out var m) ||
            m > 59 || h > 14 || h * 60 + m > 14 * 60)
            throw new ArgumentException("Use UTC offset ±HH:mm (maximum ±14:00).");
        return (value[0] == '-' ? -1 : 1) * (h * 60 + m);
    }

    /// <summary>
    /// -90 formats as "-01:30" and 0 as "+00:00".
    /// </summary>
    public static string FormatOffset(int minutes) =>
        $"{(minutes < 0 ? '-' : '+')}{Math.Abs(minutes) / 60:00}:{Math.Abs(minutes) % 60:00}";
}

public sealed class RecordConflictException : Exception
{
    public RecordConflictException()
        : base("Record changed in another window. Reload before saving.") { }
}
