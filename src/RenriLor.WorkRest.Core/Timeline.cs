/*
 * Checks activity intervals for order and overlap, and sums the hours they cover inside a window.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace RenriLor.WorkRest.Core;

public static class Timeline
{
    public static ActivityInterval[] Validate(IEnumerable<ActivityInterval> source)
    {
        var ordered = source.OrderBy(x => x.Start).ToArray();
        for (int i = 0; i < ordered.Length; i++)
        {
            if (ordered[i].End <= ordered[i].Start) throw new ArgumentException("Non-positive interval");
            // Touching intervals are allowed; only a start before the previous end counts as an
            // overlap.
            if (i > 0 && ordered[i].Start < ordered[i - 1].End) throw new ArgumentException("Overlapping intervals");
        }
        return ordered;
    }

    public static double Hours(IEnumerable<ActivityInterval> source, DateTimeOffset from, DateTimeOffset to, ActivityKind? kind = null)
    {
        if (to <= from) throw new ArgumentException("Invalid window");
        return Validate(source)
            .Where(x => x.Kind != ActivityKind.Unknown && (!kind.HasValue || x.Kind == kind.Value))
            .Sum(x => Math.Max(0, ((x.End < to ? x.End : to) - (x.Start > from ? x.Start : from)).TotalHours));
    }
}
