/*
 * Declares record types for vessels, crew, activity intervals, findings and assessments, plus an
 * engine that only checks whether the timeline fully covers its window and never reports findings.
 */
using System;
using System.Collections.Generic;

namespace RenriLor.WorkRest.Core;

public sealed record Vessel(Guid Id, string Name, string TimeZoneId);
public sealed record CrewMember(Guid Id, Guid VesselId, string Name, string Rank);
public sealed record ActivityInterval(DateTimeOffset Start, DateTimeOffset End, ActivityKind Kind);
public sealed record WorkRestRecord(Guid Id, Guid CrewId, ActivityInterval Interval, string Source);
public sealed record Finding(string Code, DateTimeOffset Start, DateTimeOffset End, string Detail);
public sealed record Assessment(AssessmentStatus Status, IReadOnlyList<Finding> Findings, string RuleVersion);

public sealed class UnvalidatedComplianceEngine : IComplianceEngine
{
    public Assessment Evaluate(IReadOnlyList<ActivityInterval> timeline, DateTimeOffset from, DateTimeOffset to)
    {
        if (to <= from) throw new ArgumentException("Invalid assessment range");
        // The window starts six days before the start of the range. For a one-day range from
        // midnight to midnight, the window spans 168 hours, and known activity must cover every
        // hour exactly to get NotValidated; otherwise the result is InsufficientData.
        var windowStart = from.AddDays(-6);
        return new(Timeline.Hours(timeline, windowStart, to) == (to - windowStart).TotalHours
            ? AssessmentStatus.NotValidated : AssessmentStatus.InsufficientData, Array.Empty<Finding>(), "unvalidated-draft");
    }
}
