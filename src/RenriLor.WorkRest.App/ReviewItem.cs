using RenriLor.WorkRest.Core;

namespace RenriLor.WorkRest.App;

/// <summary>One flagged day of one crew member in the PANEL lists, with its explanation if any.</summary>
public sealed record ReviewItem(CrewMember Crew, DayIssue Issue, ComplianceAck? Ack)
{
    public override string ToString() => $"{Crew.Name} · {Issue.Day:dd.MM.yyyy} · {Issue.Summary}";
}

/// <summary>One crew member's line in the PANEL summary grid; each member is a column.</summary>
public sealed record CrewSummaryRow(
    string Name, string Rank, int RecordedDays, string Work, string MinDailyRest, string MinWeekRest, string Issues);
