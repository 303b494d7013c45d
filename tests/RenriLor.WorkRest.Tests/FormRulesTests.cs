using RenriLor.WorkRest.Core;

namespace RenriLor.WorkRest.Tests;

public class FormRulesTests
{
    static readonly GridProfile HourGrid = new("Form", 10, 31, 3, GridGranularity.Hour);
    static readonly FormProfile Profile = new("p", "Form", "hash", [HourGrid],
        [new("X", 'X', "Work"), new("m", 'M', "Manoeuvre"), new("D", 'D', "Drill")], '.', true, "/");

    [Fact]
    public void Validate_refuses_profiles_that_would_read_ambiguously()
    {
        SymbolMapping.Validate(Profile);
        foreach (var bad in new[]
        {
            Profile with { Symbols = [.. Profile.Symbols, new(" x ", 'B', "Bunker")] },
            Profile with { Symbols = [new("K", 'K', "?")] },
            Profile with { HalfHourSymbol = "M" },
            Profile with { HalfHourSymbol = " " },
            Profile with { BlankCode = ' ' },
            Profile with { Grids = [] },
            Profile with { Grids = [HourGrid with { ColumnsPerCell = 5 }] },
            Profile with { Grids = [HourGrid with { DayCount = 27 }] },
            Profile with { Id = "" },
        })
            Assert.Throws<ArgumentException>(() => SymbolMapping.Validate(bad));
    }

    [Fact]
    public void TryTranslate_matches_trimmed_symbols_and_blank_cells()
    {
        Assert.True(SymbolMapping.TryTranslate(Profile, " M ", out var code));
        Assert.Equal('M', code);
        Assert.True(SymbolMapping.TryTranslate(Profile, null, out code));
        Assert.Equal('.', code);
        Assert.False(SymbolMapping.TryTranslate(Profile, "Q", out code));
        Assert.Equal('?', code);
        Assert.True(SymbolMapping.IsHalfHour(Profile, " / "));
        Assert.False(SymbolMapping.IsHalfHour(Profile with { HalfHourSymbol = null }, "/"));
    }

    [Fact]
    public void DecodeDay_reads_hour_cells_and_marks_what_it_cannot_place()
    {
        var cells = Enumerable.Repeat("", 24).ToArray();
        cells[8] = "x"; cells[9] = "/"; cells[10] = "Q";
        var (slots, warnings) = SlotDecoder.DecodeDay(Profile, HourGrid, cells);
        Assert.Equal(Slots.Day((16, 18, 'X'), (18, 22, '?')), slots);
        Assert.Equal(2, warnings.Count);
        Assert.Contains("'Q'", warnings[1]);
        Assert.Throws<ArgumentException>(() => SlotDecoder.DecodeDay(Profile, HourGrid, cells[1..]));

        var half = HourGrid with { Granularity = GridGranularity.HalfHour };
        var halfCells = Enumerable.Repeat("", 48).ToArray();
        halfCells[5] = "D";
        Assert.Equal(Slots.Day((5, 6, 'D')), SlotDecoder.DecodeDay(Profile, half, halfCells).Slots);
    }

    [Fact]
    public void CellValues_joins_half_hours_into_hour_cells()
    {
        var warnings = new List<string>();
        var day = Slots.Day((0, 1, 'X'), (2, 3, 'X'), (3, 4, 'M'), (4, 6, 'B'), (7, 8, '?'));
        var cells = FormWriteRules.CellValues(Profile, HourGrid, day, warnings);
        Assert.Equal(24, cells.Count);
        Assert.Equal(new CellWrite(true, "/"), cells[0]);        // half an hour of work
        Assert.Equal(new CellWrite(true, "m"), cells[1]);        // X and M: the M is written
        Assert.Equal(new CellWrite(false), cells[2]);            // B has no symbol here
        Assert.Equal(new CellWrite(false), cells[3]);            // one half unknown
        Assert.Equal(new CellWrite(true), cells[4]);             // rest: written empty
        Assert.Equal(2, warnings.Count);

        warnings.Clear();
        var noHalf = FormWriteRules.CellValues(Profile with { HalfHourSymbol = null }, HourGrid, day, warnings);
        Assert.False(noHalf[0].Write);
        Assert.Contains("yarım saat sembolü yok", warnings[0]);

        var halfHour = FormWriteRules.CellValues(Profile, HourGrid with { Granularity = GridGranularity.HalfHour }, day, warnings);
        Assert.Equal(48, halfHour.Count);
        Assert.Equal(new CellWrite(true, "X"), halfHour[0]);
        Assert.Throws<ArgumentException>(() => FormWriteRules.CellValues(Profile, HourGrid, day[1..], warnings));
    }
}

public class TimelineTests
{
    static readonly DateTimeOffset T0 = new(2026, 3, 10, 0, 0, 0, TimeSpan.Zero);
    static ActivityInterval I(double from, double to, ActivityKind kind) => new(T0.AddHours(from), T0.AddHours(to), kind);

    [Fact]
    public void Hours_clips_to_the_window_and_skips_unknown_time()
    {
        var rows = new[] { I(-2, 2, ActivityKind.Rest), I(2, 10, ActivityKind.Work), I(10, 12, ActivityKind.Unknown) };
        Assert.Equal(10, Timeline.Hours(rows, T0, T0.AddHours(24)));
        Assert.Equal(2, Timeline.Hours(rows, T0, T0.AddHours(24), ActivityKind.Rest));
        Assert.Throws<ArgumentException>(() => Timeline.Validate([I(0, 5, ActivityKind.Rest), I(4, 6, ActivityKind.Work)]));
        Assert.Throws<ArgumentException>(() => Timeline.Validate([I(3, 3, ActivityKind.Rest)]));
        Assert.Throws<ArgumentException>(() => Timeline.Hours(rows, T0, T0));
    }

    [Fact]
    public void The_draft_engine_only_says_whether_the_seven_days_are_known()
    {
        var engine = new UnvalidatedComplianceEngine();
        var known = new[] { I(-6 * 24, 12, ActivityKind.Rest), I(12, 24, ActivityKind.Work) };
        var full = engine.Evaluate(known, T0, T0.AddHours(24));
        Assert.Equal((AssessmentStatus.NotValidated, 0, "unvalidated-draft"), (full.Status, full.Findings.Count, full.RuleVersion));
        Assert.Equal(AssessmentStatus.InsufficientData, engine.Evaluate(known[1..], T0, T0.AddHours(24)).Status);
        Assert.Throws<ArgumentException>(() => engine.Evaluate(known, T0, T0));
    }

    [Fact]
    public void SplitRestEvaluator_counts_rest_periods_joining_touching_ones()
    {
        ISplitRestEvaluator evaluator = new SplitRestEvaluator();
        var rows = new[]
        {
            I(0, 2, ActivityKind.Rest), I(2, 4, ActivityKind.Rest), I(4, 10, ActivityKind.Work),
            I(10, 17, ActivityKind.Rest), I(17, 30, ActivityKind.Work),
        };
        var policy = new SplitRestPolicy(2, TimeSpan.FromHours(6));
        Assert.Equal(new SplitRestResult(2, TimeSpan.FromHours(7), true), evaluator.Evaluate(rows, T0, T0.AddHours(24), policy));
        Assert.Equal(new SplitRestResult(2, TimeSpan.FromHours(3), false), evaluator.Evaluate(rows, T0.AddHours(1), T0.AddHours(13), policy));
        Assert.False(evaluator.Evaluate(rows, T0, T0.AddHours(24), policy with { MaximumPeriods = 1 }).MeetsDraftPolicy);
        Assert.Throws<ArgumentException>(() => evaluator.Evaluate(rows, T0, T0.AddHours(24), policy with { MaximumPeriods = 0 }));
    }
}
