using RenriLor.WorkRest.Core;

namespace RenriLor.WorkRest.Tests;

public class DailyLogTests
{
    static readonly DailyLog Log = new(Guid.NewGuid(), new DateOnly(2026, 3, 10), 180,
        new string('.', 16) + new string('M', 2) + new string('X', 14) + new string('?', 16), "");

    [Fact]
    public void Validate_refuses_a_bad_record()
    {
        Assert.Same(Log, Log.Validate());
        Assert.Throws<ArgumentException>(() => (Log with { Slots = Log.Slots[1..] }).Validate());
        Assert.Throws<ArgumentException>(() => (Log with { Slots = "W" + Log.Slots[1..] }).Validate());
        Assert.Throws<ArgumentException>(() => (Log with { UtcOffsetMinutes = 841 }).Validate());
        Assert.Throws<ArgumentException>(() => (Log with { CrewId = Guid.Empty }).Validate());
        Assert.Throws<ArgumentException>(() => (Log with { Comment = new string('a', 2001) }).Validate());
    }

    [Fact]
    public void ToIntervals_merges_runs_and_converts_ship_time_to_utc()
    {
        var i = Log.ToIntervals();
        var utc = new DateTimeOffset(2026, 3, 9, 21, 0, 0, TimeSpan.Zero);
        Assert.Equal(
        [
            new ActivityInterval(utc, utc.AddHours(8), ActivityKind.Rest),
            new ActivityInterval(utc.AddHours(8), utc.AddHours(9), ActivityKind.Work),
            new ActivityInterval(utc.AddHours(9), utc.AddHours(16), ActivityKind.Work),
            new ActivityInterval(utc.AddHours(16), utc.AddHours(24), ActivityKind.Unknown),
        ], i);
        Assert.Equal((8d, 8d, 8d), (Log.RestHours, Log.WorkHours, Log.UnknownHours));
    }

    [Fact]
    public void Offsets_parse_and_format_as_signed_hours_and_minutes()
    {
        Assert.Equal(330, DailyLog.ParseOffset("+05:30"));
        Assert.Equal(-30, DailyLog.ParseOffset("-00:30"));
        Assert.Equal(840, DailyLog.ParseOffset("+14:00"));
        foreach (var bad in new[] { "05:30", "+5:30", "+14:30", "+03:60", "+0a:00", "+ 3:00" })
            Assert.Throws<ArgumentException>(() => DailyLog.ParseOffset(bad));
        Assert.Equal("-05:30", DailyLog.FormatOffset(-330));
        Assert.Equal("+00:00", DailyLog.FormatOffset(0));
    }
}

public class DayCommentTests
{
    [Fact]
    public void For_names_sea_port_and_the_work_letters_in_order_of_first_use()
    {
        var day = new DateOnly(2026, 3, 10);
        var states = new[]
        {
            new VesselStateChange(day.ToDateTime(new TimeOnly(12, 0)), ShipPosition.Anchor, 180),
            new VesselStateChange(day.ToDateTime(new TimeOnly(4, 0)), ShipPosition.Sea, 180),
        };
        // Nothing before 04:00 has a state; a bunker at 05:00; anchor counts as port.
        var slots = Slots.Day((10, 12, 'B'), (30, 32, 'X')).Remove(47, 1) + "?";
        Assert.Equal("S + B + P", DayComment.For(day, slots, states));
        Assert.True(DayComment.IsAuto(" S + P "));
        Assert.True(DayComment.IsAuto(""));
        Assert.False(DayComment.IsAuto("S + liman"));
    }
}

public class WorkEventTests
{
    static readonly DateOnly Day = new(2026, 3, 10);
    static readonly Guid Crew = Guid.NewGuid();
    static DateTime At(int h, int m = 0, int plusDays = 0) => Day.AddDays(plusDays).ToDateTime(new TimeOnly(h, m));
    static readonly WorkEvent Event = new(Guid.NewGuid(), 'B', At(22), At(1, 0, 1), [Crew], "Bunker");

    [Fact]
    public void Validate_refuses_bad_events()
    {
        Assert.Same(Event, Event.Validate());
        foreach (var bad in new[]
        {
            Event with { Code = 'Z' }, Event with { Id = Guid.Empty }, Event with { From = At(22, 15) },
            Event with { To = Event.From }, Event with { To = At(22, 30, 1) }, Event with { Crew = [] },
            Event with { Note = new string('n', 201) },
        })
            Assert.Throws<ArgumentException>(() => bad.Validate());
        // Extra work and exactly 24 hours pass.
        (Event with { Code = 'X', To = At(22, 0, 1) }).Validate();
    }

    [Fact]
    public void Times_rounds_down_and_crosses_midnight()
    {
        Assert.Equal((At(22), At(2, 0, 1)), WorkEvent.Times(Day, new TimeOnly(22, 10), new TimeOnly(2, 0)));
        Assert.Equal((At(8), At(8, 0, 1)), WorkEvent.Times(Day, new TimeOnly(8, 0), new TimeOnly(8, 20)));
    }

    [Fact]
    public void Apply_writes_each_day_its_part_of_the_crew_events()
    {
        var others = new WorkEvent(Guid.NewGuid(), 'D', At(0), At(6), [Guid.NewGuid()]);
        var blank = new string('.', 48);
        Assert.Equal(Slots.Day((44, 48, 'B')), WorkEvents.Apply(blank, Crew, Day, [Event, others]));
        Assert.Equal(Slots.Day((0, 2, 'B')), WorkEvent.Apply(blank, Crew, Day.AddDays(1), [Event]));
        // The later of two overlapping events wins.
        var drill = new WorkEvent(Guid.NewGuid(), 'D', At(23), At(23, 30), [Crew]);
        Assert.Equal(Slots.Day((44, 46, 'B'), (46, 47, 'D'), (47, 48, 'B')), WorkEvent.Apply(blank, Crew, Day, [Event, drill]));
    }

    [Fact]
    public void Split_slices_by_local_midnight()
    {
        var split = VesselStatus.Split(At(22), At(1, 0, 1));
        Assert.Equal((44, 48), split[Day]);
        Assert.Equal((0, 2), split[Day.AddDays(1)]);
        Assert.Equal((20, 21), Assert.Single(VesselStatus.Split(At(10, 5), At(10, 20))).Value);
        Assert.Throws<ArgumentException>(() => VesselStatus.Split(At(10), At(10)));
        Assert.Throws<ArgumentException>(() => VesselStatus.Split(At(10), At(10, 30, 1)));
    }

    [Fact]
    public void Mark_and_Runs_write_and_find_blocks()
    {
        var marked = VesselStatus.Mark(new string('.', 48), 2, 4);
        Assert.Equal(Slots.Day((2, 4, 'M')), marked);
        Assert.Throws<ArgumentException>(() => VesselStatus.Mark(marked, 4, 4));
        Assert.Throws<ArgumentException>(() => VesselStatus.Mark("...", 0, 1));
        Assert.Equal([('M', 2, 4), ('D', 4, 6), ('B', 40, 48)],
            WorkEvents.Runs(Slots.Day((2, 4, 'M'), (4, 6, 'D'), (10, 20, 'X'), (40, 48, 'B'))));
        Assert.Equal("24:00", WorkEvents.SlotTime(48));
        Assert.Equal("01:30", WorkEvents.SlotTime(3));
    }

    [Fact]
    public void Last_state_and_next_options_follow_the_record()
    {
        var states = new[]
        {
            new VesselStateChange(At(8), ShipPosition.Port, 180),
            new VesselStateChange(At(6), ShipPosition.Sea, 180),
            new VesselStateChange(At(12), ShipPosition.Anchor, 180),
        };
        Assert.Equal(ShipPosition.Port, VesselStatus.Last(states, At(11, 30))!.Position);
        Assert.Null(VesselStatus.Last(states, At(5)));
        Assert.Equal([ShipPosition.Sea], VesselStatus.NextOptions(ShipPosition.Port));
        Assert.Equal([ShipPosition.Port, ShipPosition.Anchor], VesselStatus.NextOptions(ShipPosition.Sea));
        Assert.Equal([ShipPosition.Sea, ShipPosition.Port], VesselStatus.NextOptions(ShipPosition.Anchor));
        Assert.Equal(3, VesselStatus.NextOptions(null).Count);
        Assert.Equal("Son değişiklik: 10.03.2026 12:00 demire varış (2 gün önce)", VesselStatus.LastChangeText(states[2], Day.AddDays(2)));
    }
}

public class DemoModeAndCrewTests
{
    [Fact]
    public void The_demo_window_runs_from_last_month_to_the_end_of_this_one()
    {
        var today = new DateOnly(2026, 3, 15);
        Assert.Equal(new DateOnly(2026, 2, 1), DemoMode.WindowStart(today));
        Assert.Equal(new DateOnly(2026, 3, 31), DemoMode.WindowEnd(today));
        Assert.True(DemoMode.IsDayAllowed(new DateOnly(2026, 2, 1), today));
        Assert.False(DemoMode.IsDayAllowed(new DateOnly(2026, 1, 31), today));
        Assert.False(DemoMode.IsMonthAllowed(2026, 4, today));
        Assert.Equal(new DateOnly(2025, 12, 1), DemoMode.WindowStart(new DateOnly(2026, 1, 5)));

        var inside = new DateTime(2026, 3, 31, 17, 30, 0);
        Assert.Equal(inside, DemoMode.Clamp(inside, today));
        Assert.Equal(new DateTime(2026, 2, 1), DemoMode.Clamp(new DateTime(2026, 1, 20, 9, 0, 0), today));
        Assert.Equal(new DateTime(2026, 3, 31), DemoMode.Clamp(new DateTime(2026, 4, 2, 9, 0, 0), today));
    }

    [Fact]
    public void Normalize_trims_and_refuses_blank_names()
    {
        var crew = new CrewMember(Guid.NewGuid(), Guid.NewGuid(), "  Ali Veli ", " COOK");
        Assert.Equal(crew with { Name = "Ali Veli", Rank = "COOK" }, CrewValidation.Normalize(crew));
        Assert.Throws<ArgumentException>(() => CrewValidation.Normalize(crew with { Name = "   " }));
        Assert.Throws<ArgumentException>(() => CrewValidation.Normalize(crew with { Rank = new string('R', 81) }));
        Assert.Throws<ArgumentException>(() => CrewValidation.Normalize(crew with { VesselId = Guid.Empty }));
    }
}
