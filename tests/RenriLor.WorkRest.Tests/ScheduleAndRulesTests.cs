/*
 * Checks the day model, which is built on 48 half-hour slots per day where slot i covers minutes
 * 30i to 30i + 30. ScheduleGenerator.Resolve takes, for each half hour, the pattern for the ship's
 * position at that time from the crew schedule, overlays that crew member's events and reports how
 * the day was obtained. WorkPattern turns text ranges into 48 flags. RestRules and
 * ComplianceReview judge logs against the 10 h daily, 77 h weekly and 14 h continuous-work limits
 * quoted in their messages. In slot strings '.' is rest, '?' is unknown and other letters are
 * kinds of work.
 */
using RenriLor.WorkRest.Core;

namespace RenriLor.WorkRest.Tests;

public class ScheduleGeneratorTests
{
    static readonly Guid Crew = Guid.NewGuid();
    static readonly DateOnly Day = new(2026, 3, 10);
    /// <summary>
    /// The sea pattern is 00-04 and 12-16, the port pattern 08-12 and 13-17, and the anchor pattern
    /// OFF; the date is five days before Day.
    /// </summary>
    static readonly CrewSchedule Watch = new(Crew, Day.AddDays(-5), "00-04, 12-16", "08-12, 13-17", "OFF");
    /// <summary>
    /// Every state carries an offset of 180 minutes, which Resolve copies into the log.
    /// </summary>
    static VesselStateChange State(int hour, ShipPosition p, DateOnly? day = null) =>
        new((day ?? Day).ToDateTime(new TimeOnly(hour, 0)), p, 180);

    [Fact]
    public void Resolve_takes_the_pattern_of_each_position_and_applies_events()
    {
        // The ship is at sea from the day before until noon, then in port.
        var states = new[] { State(0, ShipPosition.Sea, Day.AddDays(-1)), State(12, ShipPosition.Port) };
        var manoeuvre = new WorkEvent(Guid.NewGuid(), 'M', Day.ToDateTime(new TimeOnly(10, 0)),
            Day.ToDateTime(new TimeOnly(11, 0)), [Crew]);
        // It keeps the 11:00 end but belongs to another crew member, so its 04:00-11:00 span must
        // not show in this crew member's slots.
        var other = manoeuvre with { Id = Guid.NewGuid(), Crew = [Guid.NewGuid()], From = Day.ToDateTime(new TimeOnly(4, 0)) };

        var r = new ScheduleGenerator().Resolve(Crew, Day, [Watch], states, null, [manoeuvre, other]);

        // Sea watch 00-04 before noon, port day work 13-17 after it; the manoeuvre at 10-11.
        Assert.Equal(DayOrigin.Defined, r.Origin);
        // Slots 0-8 are the sea watch 00-04. After noon the sea watch 12-16 (slots 24-32) gives
        // way to port work 13-17 (slots 26-34). Port work 08-12 (slots 16-24) does not apply
        // before noon. Slots 20-22 are the manoeuvre.
        Assert.Equal(Slots.Day((0, 8, 'X'), (20, 22, 'M'), (26, 34, 'X')), r.Log.Slots);
        Assert.Equal(180, r.Log.UtcOffsetMinutes);
        Assert.Equal("S + M + P", r.Log.Comment);
    }

    [Fact]
    public void Resolve_uses_one_pattern_everywhere_when_same_at_all_positions()
    {
        // With SameAtAllPositions the anchor day gets the sea watches 00-04 and 12-16, and the
        // empty anchor text causes no error.
        var same = Watch with { Port = "anything", Anchor = "", SameAtAllPositions = true };
        var r = new ScheduleGenerator().Resolve(Crew, Day, [same], [State(0, ShipPosition.Anchor)]);
        Assert.Equal(Slots.Day((0, 8, 'X'), (24, 32, 'X')), r.Log.Slots);
    }

    [Fact]
    public void Resolve_keeps_a_manual_day_and_refuses_another_key()
    {
        // A manual log with its own offset of 60, its own comment and revision 3.
        var manual = new DailyLog(Crew, Day, 60, Slots.Day((0, 2, 'B')), "kendi notu", 3);
        var generator = new ScheduleGenerator();
        var r = generator.Resolve(Crew, Day, [Watch], [State(0, ShipPosition.Sea)], manual,
            [new WorkEvent(Guid.NewGuid(), 'M', Day.ToDateTime(new TimeOnly(10, 0)), Day.ToDateTime(new TimeOnly(11, 0)), [Crew])]);
        // The manual day takes precedence over both the schedule and the manoeuvre event, and the
        // same instance comes back.
        Assert.Equal(DayOrigin.Manual, r.Origin);
        Assert.Same(manual, r.Log);
        // A manual log for a different day than the one asked for is refused.
        Assert.Throws<ArgumentException>(() => generator.Resolve(Crew, Day.AddDays(1), [Watch], [], manual));
    }

    [Fact]
    public void Resolve_marks_days_it_cannot_fill()
    {
        var g = new ScheduleGenerator();
        var sea = new[] { State(0, ShipPosition.Sea) };

        var none = g.Resolve(Crew, Day, [], sea);
        // With no schedule, every slot stays unknown.
        Assert.Equal((DayOrigin.MissingDefinition, DailyLog.UnknownSlots), (none.Origin, none.Log.Slots));

        // Joining after Day means not aboard, while leaving on Day still gives a Defined day.
        var ashore = g.Resolve(Crew, Day, [Watch with { Joined = Day.AddDays(1) }], sea);
        Assert.Equal((DayOrigin.NotAboard, DailyLog.UnknownSlots), (ashore.Origin, ashore.Log.Slots));
        Assert.Equal(DayOrigin.Defined, g.Resolve(Crew, Day, [Watch with { Left = Day }], sea).Origin);

        // No state before 06:00: those slots stay unknown, and the first state sets the offset.
        var late = g.Resolve(Crew, Day, [Watch], [new VesselStateChange(Day.ToDateTime(new TimeOnly(6, 0)), ShipPosition.Sea, -120)]);
        Assert.Equal(DayOrigin.MissingPosition, late.Origin);
        // From slot 12 the sea pattern applies, so only its 12-16 watch at slots 24-32 is marked;
        // the 00-04 watch lies in the unknown part.
        Assert.Equal(new string('?', 12) + Slots.Day((24, 32, 'X'))[12..], late.Log.Slots);
        Assert.Equal(-120, late.Log.UtcOffsetMinutes);

        // Two states at the same instant are refused.
        Assert.Throws<ArgumentException>(() => g.Resolve(Crew, Day, [Watch], [State(0, ShipPosition.Sea), State(0, ShipPosition.Port)]));
    }
}

public class WorkPatternTests
{
    /// <summary>
    /// Returns the indices of the flagged half hours, so a result compares as a list of slot
    /// numbers.
    /// </summary>
    static int[] Worked(string text) =>
        WorkPattern.Parse(text).Select((w, i) => (w, i)).Where(x => x.w).Select(x => x.i).ToArray();

    [Fact]
    public void Parse_reads_ranges_midnight_off_and_full_day()
    {
        // 08-12 gives slots 16-23 and 13-17 gives slots 26-33; ';' separates ranges, as ',' does
        // in the Watch schedule.
        Assert.Equal([.. Enumerable.Range(16, 8), .. Enumerable.Range(26, 8)], Worked("08-12; 13-17"));
        // A range crossing midnight and written with an en dash wraps: 22:00-24:00 is slots 44-47
        // and 00:00-02:00 is slots 0-3.
        Assert.Equal([0, 1, 2, 3, 44, 45, 46, 47], Worked("22:00–02:00"));
        // 06:30 is slot 13, and an end at 08 stops before slot 16.
        Assert.Equal([13, 14, 15], Worked("06:30-08"));
        Assert.Empty(Worked(" off "));
        // 00-24 is the full day, while 00-00 is refused below.
        Assert.Equal(48, Worked("00-24").Length);
    }

    /// <summary>
    /// Refused: empty text, a trailing separator, a zero-length range, a quarter hour, a start at
    /// 24, hours past 24 and words.
    /// </summary>
    [Theory]
    [InlineData("")]
    [InlineData("08-12,")]
    [InlineData("00-00")]
    [InlineData("08:15-12")]
    [InlineData("24-02")]
    [InlineData("25-26")]
    [InlineData("sabah")]
    public void Parse_refuses_what_is_not_a_half_hour_range(string text) =>
        Assert.Throws<ArgumentException>(() => WorkPattern.Parse(text));

    [Fact]
    public void ParseTime_takes_half_hours_only()
    {
        // The result is minutes after midnight: 13 * 60 + 30 = 810.
        Assert.Equal(13 * 60 + 30, WorkPattern.ParseTime("13:30"));
        Assert.Throws<ArgumentException>(() => WorkPattern.ParseTime("13:15"));
        // Text without a colon is refused.
        Assert.Throws<ArgumentException>(() => WorkPattern.ParseTime("1330"));
    }
}

public class ComplianceReviewTests
{
    static readonly Guid Crew = Guid.NewGuid();
    static readonly DateOnly Day = new(2026, 3, 10);
    /// <summary>
    /// Every log uses offset 180 and an empty comment.
    /// </summary>
    static DailyLog Log(DateOnly day, string slots) => new(Crew, day, 180, slots, "");

    [Fact]
    public void A_long_drill_day_is_a_violation_with_one_line_per_breach_and_the_drill_note()
    {
        // 06:00-22:00 at work, a drill at its start: 8 h rest and 16 h unbroken work.
        var slots = Slots.Day((12, 14, 'D'), (14, 44, 'X'));
        // Slots 12-14 'D' and 14-44 'X' make 32 work slots (16 h), leaving 16 rest slots (8 h);
        // the drill slots count toward the unbroken work run.
        var findings = RestRules.Evaluate([Log(Day, slots)], Day, Day);
        Assert.Contains(findings, f => f.Code == "DAILY_REST" && f.Hours == 8);
        Assert.Contains(findings, f => f.Code == "CONTINUOUS_WORK" && f.Hours == 16
            && f.StartLocal == Day.ToDateTime(new TimeOnly(6, 0)) && f.EndLocal == Day.ToDateTime(new TimeOnly(22, 0)));

        var s = ComplianceReview.Summarize([Log(Day, slots)], Day, Day);
        var issue = Assert.Single(s.Days);
        Assert.Equal((Day, DayIssueKind.Violation), (issue.Day, issue.Kind));
        // The rolling 24-hour window repeats the daily shortfall, so it is not quoted again.
        Assert.Equal(["Günlük dinlenme 8 saat (en az 10).",
            "10.03 06:00–10.03 22:00: 16 saat kesintisiz çalışma (en fazla 14).",
            ComplianceReview.DrillNote], issue.Lines);
        Assert.Equal("talim günü · günlük dinlenme 8 saat (en az 10)", issue.Summary);
        // MinWeekRest is null here, where only one day is known.
        Assert.Equal((1, 16d, 8d, (double?)null), (s.RecordedDays, s.WorkHours, s.MinDailyRest, s.MinWeekRest));
    }

    [Fact]
    public void Seven_day_rest_is_completed_by_prior_rest()
    {
        var log = Log(Day, Slots.Day((0, 24, 'X')));      // 12 h rest
        // On its own the day meets the 10 h daily minimum, and no seven-day total is judged.
        Assert.Empty(ComplianceReview.Summarize([log], Day, Day).Days);

        var prior = Enumerable.Range(1, 6).ToDictionary(i => Day.AddDays(-i), _ => 10.5);
        // Six prior days at 10.5 h plus this day's 12 h give 63 + 12 = 75 h, under 77, although
        // every day meets 10 h.
        var s = ComplianceReview.Summarize([log], Day, Day, prior);
        var issue = Assert.Single(s.Days);
        Assert.Equal(DayIssueKind.Violation, issue.Kind);
        Assert.Equal("7 günlük dinlenme 75 saat (en az 77).", issue.Lines[0]);
        Assert.Equal("7 günlük dinlenme 75 saat (en az 77)", issue.Summary);
        Assert.Equal(75, s.MinWeekRest);

        var full = Enumerable.Range(1, 6).ToDictionary(i => Day.AddDays(-i), _ => 11d);
        // At 11 h each, the week is 66 + 12 = 78 h, above 77.
        Assert.Empty(ComplianceReview.Summarize([log], Day, Day, full).Days);
    }

    [Fact]
    public void RestRules_finds_a_short_week_from_seven_logged_days()
    {
        // Seven days of exactly 10 h rest: no daily breach, 70 h in the week.
        var logs = Enumerable.Range(0, 7).Select(i => Log(Day.AddDays(-i), Slots.Day((0, 28, 'X')))).ToList();
        // Each day has 28 work slots (14 h) and so 10 h of rest, giving 70 h over seven days.
        var findings = RestRules.Evaluate(logs, Day, Day);
        Assert.Equal(70, Assert.Single(findings).Hours);
        // The weekly finding starts at midnight six days before Day, the first of the seven days.
        Assert.Equal(("WEEK_REST", Day.AddDays(-6).ToDateTime(TimeOnly.MinValue)), (findings[0].Code, findings[0].StartLocal));
        // Seven days of 11 h just meet the 77 h minimum.
        Assert.Empty(RestRules.Evaluate(logs.Select(l => l with { Slots = Slots.Day((0, 26, 'X')) }), Day, Day));
        // An end date before the start date is refused.
        Assert.Throws<ArgumentException>(() => RestRules.Evaluate(logs, Day, Day.AddDays(-1)));
    }

    [Fact]
    public void A_short_rolling_24_hours_is_a_warning_not_a_violation()
    {
        // 10 h rest on each calendar day, but 08:00 to 08:00 next day holds only 8 h of rest.
        var logs = new[]
        {
            Log(Day, Slots.Day((16, 24, 'X'), (28, 48, 'X'))),
            Log(Day.AddDays(1), Slots.Day((0, 4, 'X')))
        };
        // Day works 08-12 and 14-24 (14 h) and so rests 10 h; the next day works 00-02. The window
        // from 08:00 holds 12:00-14:00 on Day and 02:00-08:00 the next day: 2 + 6 = 8 h.
        var s = ComplianceReview.Summarize(logs, Day, Day.AddDays(1));
        var issue = Assert.Single(s.Days);
        // The warning is dated on the day the short window starts.
        Assert.Equal((Day, DayIssueKind.Warning), (issue.Day, issue.Kind));
        Assert.Contains(issue.Lines, l => l.Contains("24 saatlik dönemde 8 saat dinlenme"));
        Assert.EndsWith("kayan 24 saat kontrolü uyarısı", issue.Summary);
        // The daily minimum is the lower of 10 h on Day and 22 h on the next day.
        Assert.Equal(10, s.MinDailyRest);
    }

    [Fact]
    public void A_day_with_unknown_slots_gives_no_verdict_but_counts_as_recorded()
    {
        // 40 work slots and 8 unknown ones: 20 h of work is counted, but rest cannot be judged.
        var log = Log(Day, new string('X', 40) + new string('?', 8));
        Assert.Empty(RestRules.Evaluate([log], Day, Day));
        var s = ComplianceReview.Summarize([log], Day, Day);
        Assert.Empty(s.Days);
        // MinDailyRest stays null because the only day has unknown slots.
        Assert.Equal((1, 20d, (double?)null), (s.RecordedDays, s.WorkHours, s.MinDailyRest));
    }
}
