namespace RenriLor.WorkRest.Core;

/// <summary>
/// Optional draft split-rest policy thresholds.
/// </summary>
/// <param name="MaximumPeriods">Maximum number of rest periods.</param>
/// <param name="MinimumLongestPeriod">Minimum length of the longest rest period.</param>
public sealed record SplitRestPolicy(int MaximumPeriods, TimeSpan MinimumLongestPeriod);

/// <summary>
/// Result of split-rest detection over a range.
/// </summary>
/// <param name="PeriodCount">Number of separate rest periods in range.</param>
/// <param name="LongestPeriod">Length of the longest period.</param>
/// <param name="MeetsDraftPolicy">True when both thresholds pass.</param>
public sealed record SplitRestResult(int PeriodCount, TimeSpan LongestPeriod, bool MeetsDraftPolicy);

/// <summary>
/// Evaluates whether uninterrupted rest periods visible in closed intervals satisfy draft split-rest
/// criteria. This is an optional operational policy; it is not a legal compliance claim.
/// </summary>
public sealed class SplitRestEvaluator : ISplitRestEvaluator
{
    /// <inheritdoc />
    public SplitRestResult Evaluate(
        IReadOnlyList<ActivityInterval> rows,
        DateTimeOffset from,
        DateTimeOffset to,
        SplitRestPolicy policy)
    {
        // A zero MinimumLongestPeriod is accepted, so a range with no rest can still pass the
        // policy.
        if (to <= from || policy.MaximumPeriods < 1 || policy.MinimumLongestPeriod < TimeSpan.Zero)
        {
            throw new ArgumentException("Invalid draft policy or range");
        }

        var periods = new List<(DateTimeOffset Start, DateTimeOffset End)>();
        foreach (var interval in Timeline
                     .Validate(rows)
                     .Where(x =>
                         x.Kind is ActivityKind.Rest
                         && x.Start < to
                         && x.End > from))
        {
            var start = interval.Start < from ? from : interval.Start;
            var end = interval.End > to ? to : interval.End;
            // Periods are joined only when the previous one ends exactly where this one starts.
            // Any gap starts a new period, and each new period counts against MaximumPeriods.
            if (periods.Count > 0 && periods[^1].End == start)
            {
                periods[^1] = (periods[^1].Start, end);
            }
            else
            {
                periods.Add((start, end));
            }
        }

        // With no rest in range, the longest period is zero. The result then passes only when
        // MinimumLongestPeriod is zero.
        var longest = periods.Count == 0
            ? TimeSpan.Zero
            : periods.Max(x => x.End - x.Start);

        // Example: periods of 4h and 7h with policy (2, 6h) give count 2, longest 7h, and a pass.
        return new SplitRestResult(
            periods.Count,
            longest,
            periods.Count <= policy.MaximumPeriods
            && longest >= policy.MinimumLongestPeriod);
    }
}
