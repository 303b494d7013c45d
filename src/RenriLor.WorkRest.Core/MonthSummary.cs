namespace RenriLor.WorkRest.Core;

/// <summary>One crew member's month as ComplianceReview.Summarize sees it: the recorded days, the
/// work done, the lowest daily and seven-day rest, and the days that broke or question a rule.</summary>
public sealed record MonthSummary(
    int RecordedDays,
    double WorkHours,
    double? MinDailyRest,
    double? MinWeekRest,
    IReadOnlyList<DayIssue> Days);

/// <summary>A day with a breach or a question: its reasons and a one-line summary.</summary>
public sealed record DayIssue(DateOnly Day, DayIssueKind Kind, IReadOnlyList<string> Lines, string Summary);
