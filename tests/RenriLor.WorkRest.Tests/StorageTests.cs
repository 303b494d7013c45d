/*
 * Exercises the storage layer against a DataFolder's SQLite database: demo seeding, the
 * repositories, loading a range of resolved days per crew member, and deleting a crew member.
 * Daily logs, schedules and vessel states are saved by passing their current revision back: a new
 * record is stored at revision 1, a save of the latest copy raises the revision by one, and a copy
 * with an older revision is refused with RecordConflictException. Events, prior rest and
 * acknowledgements instead replace the row with the same key. Dates are placed relative to
 * DataFolder.Today.
 */
using RenriLor.WorkRest.Core;
using RenriLor.WorkRest.Infrastructure;

namespace RenriLor.WorkRest.Tests;

public class DemoSeederTests
{
    [Fact]
    public async Task An_empty_desk_gets_the_sample_ship_once()
    {
        // SeededAsync returns a folder already holding the demo ship.
        using var folder = await DataFolder.SeededAsync();
        var crew = await new SqliteCrewRepository(folder.Db).ListAsync();
        // Crew come back sorted by name.
        Assert.Equal(["Ahmet Demir", "Ali Yıldız", "Mehmet Kaya"], crew.Select(c => c.Name));
        var schedules = new SqliteScheduleRepository(folder.Db);
        Assert.Equal(3, (await schedules.ListAssignmentsAsync()).Count);
        Assert.Equal(7, (await schedules.ListStatesAsync()).Count);
        Assert.Equal(6, (await new SqliteWorkEventRepository(folder.Db).ListAsync()).Count);
        Assert.Equal(18, (await new SqlitePriorRestRepository(folder.Db).ListAsync()).Count);
        // The seed holds one acknowledgement in the last 30 days, and the log for that crew member
        // and day has 16 work hours.
        var acks = await new SqliteComplianceAckRepository(folder.Db).ListAsync(DataFolder.Today.AddDays(-30), DataFolder.Today);
        var ack = Assert.Single(acks);
        var logs = new SqliteDailyLogRepository(folder.Db);
        Assert.Equal(16, (await logs.GetAsync(ack.CrewId, ack.Day))!.WorkHours);
        var settings = folder.Settings.Load();
        Assert.Equal((true, "M/V DEMO"), (settings.DemoSeeded, settings.Vessel));

        // A second call returns false and adds no crew.
        Assert.False(await DemoSeeder.SeedIfEmptyAsync(folder.Path, DataFolder.Today));
        Assert.Equal(3, (await new SqliteCrewRepository(folder.Db).ListAsync()).Count);
    }

    [Fact]
    public async Task A_desk_that_already_has_crew_is_only_marked()
    {
        using var folder = new DataFolder();
        await new SqliteCrewRepository(folder.Db).SaveAsync(new CrewMember(Guid.NewGuid(), Guid.NewGuid(), "Veli", "MASTER"));
        // An existing crew member stops the seeding, but the DemoSeeded setting is still set.
        Assert.False(await DemoSeeder.SeedIfEmptyAsync(folder.Path, DataFolder.Today));
        Assert.True(folder.Settings.Load().DemoSeeded);
        Assert.Single(await new SqliteCrewRepository(folder.Db).ListAsync());
    }
}

public class RepositoryTests
{
    /// <summary>
    /// Day is DataFolder.Today, which the demo day filter in the daily log test must accept.
    /// </summary>
    static readonly DateOnly Day = DataFolder.Today;

    [Fact]
    public async Task Crew_are_normalised_and_the_demo_stops_at_three()
    {
        using var folder = new DataFolder();
        // The repository is limited to DemoMode.MaxCrew members; the test expects that limit to be
        // three.
        var repo = new SqliteCrewRepository(folder.Db, DemoMode.MaxCrew);
        var vessel = Guid.NewGuid();
        // Name and rank are padded with spaces, and the saved values are trimmed.
        var first = new CrewMember(Guid.NewGuid(), vessel, "  Zeki ", " COOK ");
        await repo.SaveAsync(first);
        await repo.SaveAsync(first with { Id = Guid.NewGuid(), Name = "Ayşe" });
        await repo.SaveAsync(first with { Id = Guid.NewGuid(), Name = "Bora" });
        // A fourth new id goes past the limit.
        await Assert.ThrowsAsync<DemoLimitException>(() => repo.SaveAsync(first with { Id = Guid.NewGuid(), Name = "Can" }));
        // Updating an existing id is allowed at the limit, and it renames that member.
        await repo.SaveAsync(first with { Name = "Zeki Öz" });
        // The renamed first member now sorts last, since the list is ordered by name.
        Assert.Equal(["Ayşe", "Bora", "Zeki Öz"], (await repo.ListAsync()).Select(c => c.Name));
        Assert.Equal("COOK", (await repo.ListAsync())[2].Rank);
    }

    [Fact]
    public async Task Daily_logs_save_by_revision_and_refuse_stale_copies()
    {
        using var folder = new DataFolder();
        var crew = await AddCrewAsync(folder);
        // Only days that DemoMode.IsDayAllowed accepts relative to Day can be saved.
        var repo = new SqliteDailyLogRepository(folder.Db, d => DemoMode.IsDayAllowed(d, Day));
        var log = new DailyLog(crew, Day, 180, Slots.Day((16, 24, 'X')), "");

        // A new log is stored at revision 1.
        var saved = await repo.SaveAsync(log);
        Assert.Equal(1, saved.Revision);
        // Saving the original copy again conflicts with the stored revision.
        await Assert.ThrowsAsync<RecordConflictException>(() => repo.SaveAsync(log));
        var updated = await repo.SaveAsync(saved with { Comment = "S" });
        Assert.Equal(2, updated.Revision);
        // The revision 1 copy is stale once revision 2 is stored.
        await Assert.ThrowsAsync<RecordConflictException>(() => repo.SaveAsync(saved));
        Assert.Equal(updated, await repo.GetAsync(crew, Day));

        // One refused or repeated day stops the whole batch before anything is written.
        var next = log with { Day = Day.AddDays(1) };
        // The second entry's day, 31 January 2026, fails the day filter.
        await Assert.ThrowsAsync<DemoLimitException>(() => repo.SaveBatchAsync([next, log with { Day = new DateOnly(2026, 1, 31) }]));
        // Two entries for the same crew member and day are refused.
        await Assert.ThrowsAsync<ArgumentException>(() => repo.SaveBatchAsync([next, next]));
        // A conflict part-way through a batch rolls back its earlier rows.
        await Assert.ThrowsAsync<RecordConflictException>(() => repo.SaveBatchAsync([next, log]));
        // next was new, but log is stale, so the batch is undone and next is absent.
        Assert.Null(await repo.GetAsync(crew, next.Day));

        // Deleting needs the current revision, so the revision 1 copy conflicts.
        await Assert.ThrowsAsync<RecordConflictException>(() => repo.DeleteManualAsync(saved));
        // The original, never-saved copy is refused with ArgumentException rather than a conflict.
        await Assert.ThrowsAsync<ArgumentException>(() => repo.DeleteManualAsync(log));
        await repo.DeleteManualAsync(updated);
        // After the deletion, no log remains in the three days around Day.
        Assert.Empty(await repo.ListAsync(crew, Day.AddDays(-1), Day.AddDays(1)));
    }

    [Fact]
    public async Task Schedules_and_vessel_states_save_update_and_delete_by_revision()
    {
        using var folder = new DataFolder();
        var crew = await AddCrewAsync(folder);
        var repo = new SqliteScheduleRepository(folder.Db);
        // SameAtAllPositions makes the stored port and anchor patterns copies of the first
        // pattern, '08-12'.
        var schedule = new CrewSchedule(crew, Day, "08-12", "port", "anchor", SameAtAllPositions: true, Joined: Day);
        var saved = await repo.SaveAssignmentAsync(schedule);
        Assert.Equal(saved with { Port = "08-12", Anchor = "08-12" }, Assert.Single(await repo.ListAssignmentsAsync()));
        // Saving the original again conflicts.
        await Assert.ThrowsAsync<RecordConflictException>(() => repo.SaveAssignmentAsync(schedule));
        // With SameAtAllPositions cleared, port and anchor keep their own text; the update takes
        // revision 2.
        var left = await repo.SaveAssignmentAsync(saved with { Left = Day.AddDays(9), SameAtAllPositions = false, Port = "OFF", Anchor = "OFF" });
        Assert.Equal(2, left.Revision);
        await Assert.ThrowsAsync<RecordConflictException>(() => repo.SaveAssignmentAsync(saved));
        Assert.Equal(left, Assert.Single(await repo.ListAssignmentsAsync()));

        var state = await repo.SaveStateAsync(new VesselStateChange(Day.ToDateTime(new TimeOnly(6, 30)), ShipPosition.Anchor, -60));
        // A copy of the state with revision 0 conflicts with the stored one.
        await Assert.ThrowsAsync<RecordConflictException>(() => repo.SaveStateAsync(state with { Revision = 0 }));
        // Updating the current copy replaces the single stored state.
        var moved = await repo.SaveStateAsync(state with { Position = ShipPosition.Port });
        Assert.Equal(moved, Assert.Single(await repo.ListStatesAsync()));
        // Deleting the stale copy conflicts, while the current copy can be deleted.
        await Assert.ThrowsAsync<RecordConflictException>(() => repo.DeleteStateAsync(state));
        await repo.DeleteStateAsync(moved);
        Assert.Empty(await repo.ListStatesAsync());
    }

    [Fact]
    public async Task Events_prior_rest_and_acknowledgements_replace_by_key()
    {
        using var folder = new DataFolder();
        var crew = await AddCrewAsync(folder);

        var events = new SqliteWorkEventRepository(folder.Db);
        // The event covers this crew member and an unknown id, and its note is padded with spaces.
        var e = new WorkEvent(Guid.NewGuid(), 'M', Day.ToDateTime(new TimeOnly(8, 0)), Day.ToDateTime(new TimeOnly(9, 30)), [crew, Guid.NewGuid()], " Limana varış ");
        await events.SaveAsync(e);
        // Saving with the same Id replaces the code and note instead of adding a row.
        await events.SaveAsync(e with { Code = 'D', Note = "Talim" });
        var stored = Assert.Single(await events.ListAsync());
        Assert.Equal(('D', "Talim"), (stored.Code, stored.Note));
        // The crew list comes back as it was given.
        Assert.Equal(e.Crew, stored.Crew);
        await events.DeleteAsync(e.Id);
        Assert.Empty(await events.ListAsync());

        var prior = new SqlitePriorRestRepository(folder.Db);
        // Prior rest is keyed by crew member and day, so the later 9.5 h replaces 14 h for Day.
        await prior.SaveAsync([new PriorRest(crew, Day, 14), new PriorRest(crew, Day.AddDays(-1), 12)]);
        await prior.SaveAsync([new PriorRest(crew, Day, 9.5)]);
        Assert.Equal(9.5, (await prior.ListAsync()).Single(p => p.Day == Day).RestHours);
        // 25 hours is more than a day holds and is refused.
        await Assert.ThrowsAsync<ArgumentException>(() => prior.SaveAsync([new PriorRest(crew, Day, 25)]));
        // Deleting by crew member and day leaves the other day in place.
        await prior.DeleteAsync(crew, Day);
        Assert.Equal([Day.AddDays(-1)], (await prior.ListAsync()).Select(p => p.Day));

        var acks = new SqliteComplianceAckRepository(folder.Db);
        // Acknowledgements are keyed by crew member and day; the second save replaces the first
        // and its note is trimmed.
        await acks.SaveAsync(new ComplianceAck(crew, Day, "ilk", Day));
        await acks.SaveAsync(new ComplianceAck(crew, Day, "  telafi verildi ", Day.AddDays(1)));
        Assert.Equal(new ComplianceAck(crew, Day, "telafi verildi", Day.AddDays(1)), Assert.Single(await acks.ListAsync(Day, Day)));
        // The listing filters on the acknowledged day, not the later fourth date, so a range after
        // Day returns nothing.
        Assert.Empty(await acks.ListAsync(Day.AddDays(1), Day.AddDays(5)));
        // A note made only of whitespace is refused, and so is a note of 501 characters.
        await Assert.ThrowsAsync<ArgumentException>(() => acks.SaveAsync(new ComplianceAck(crew, Day, "   ", Day)));
        await Assert.ThrowsAsync<ArgumentException>(() => acks.SaveAsync(new ComplianceAck(crew, Day, new string('n', 501), Day)));
        await acks.DeleteAsync(crew, Day);
        Assert.Empty(await acks.ListAsync(Day, Day));
    }

    /// <summary>
    /// Saves a crew member with a fresh vessel id and returns the member's id, for tests whose rows
    /// must refer to a crew member.
    /// </summary>
    internal static async Task<Guid> AddCrewAsync(DataFolder folder)
    {
        var id = Guid.NewGuid();
        await new SqliteCrewRepository(folder.Db).SaveAsync(new CrewMember(id, Guid.NewGuid(), "Deniz", "OILER"));
        return id;
    }
}

public class CrewMonthTests
{
    /// <summary>
    /// The crew repository gets a limit of 3, the same count the seed creates.
    /// </summary>
    static CrewMonthData Data(DataFolder f) => new(new SqliteCrewRepository(f.Db, 3), new SqliteDailyLogRepository(f.Db),
        new SqliteScheduleRepository(f.Db), new SqliteWorkEventRepository(f.Db), new SqlitePriorRestRepository(f.Db));

    [Fact]
    public async Task LoadAsync_resolves_the_seeded_months()
    {
        using var folder = await DataFolder.SeededAsync();
        var today = DataFolder.Today;
        // The range starts before the seeded schedules and ends after today.
        var (crew, states) = await Data(folder).LoadAsync(new DateOnly(2026, 1, 26), new DateOnly(2026, 3, 31), today);
        Assert.Equal(7, states.Count);
        var chief = crew[0];
        Assert.Equal("Ahmet Demir", chief.Crew.Name);
        // Before the schedule starts nothing is shown, future days neither; the prior rest stays.
        Assert.Equal((new DateOnly(2026, 2, 1), today), (chief.Days.Keys.Min(), chief.Days.Keys.Max()));
        // Six prior rest entries come back for the first crew member.
        Assert.Equal(6, chief.PriorRest.Count);
        // 1 February is filled from the day pattern 08-12 and 13-17.
        Assert.Equal(Slots.Day((16, 24, 'X'), (26, 34, 'X')), chief.Days[new DateOnly(2026, 2, 1)].Log.Slots);
        // Nine days before today, the seed holds a manual log.
        Assert.Equal(DayOrigin.Manual, chief.Days[today.AddDays(-9)].Origin);
        // Eight days before today, a drill at 10:00-11:00 cuts into the morning work, and the day
        // stays Defined.
        Assert.Equal(Slots.Day((16, 20, 'X'), (20, 22, 'D'), (22, 24, 'X'), (26, 34, 'X')), chief.Days[today.AddDays(-8)].Log.Slots);
        Assert.Equal(DayOrigin.Defined, chief.Days[today.AddDays(-8)].Origin);
        Assert.False(chief.Watchkeeper);

        var cook = crew[1];
        // The second crew member's days begin on 5 February, and IsAboard is false for the day
        // before.
        Assert.Equal(new DateOnly(2026, 2, 5), cook.Days.Keys.Min());
        Assert.False(cook.IsAboard(new DateOnly(2026, 2, 4)));

        // A day written ahead of today is shown.
        await new SqliteDailyLogRepository(folder.Db).SaveAsync(new DailyLog(chief.Crew.Id, today.AddDays(3), 180, Slots.Day(), ""));
        (crew, _) = await Data(folder).LoadAsync(today, today.AddDays(5), today);
        Assert.Equal([today, today.AddDays(3)], crew[0].Days.Keys.Order());
    }

    [Fact]
    public void Comment_regenerates_automatic_text_and_keeps_a_written_one()
    {
        var day = DataFolder.Today;
        var states = new[] { new VesselStateChange(day.ToDateTime(TimeOnly.MinValue), ShipPosition.Port, 180) };
        var log = new DailyLog(Guid.NewGuid(), day, 180, Slots.Day((0, 2, 'M')), "S", 1);
        // On a manual day, the comment 'S' is replaced by text generated from the slots and the
        // port state.
        Assert.Equal("M + P", CrewMonthData.Comment(new ResolvedDay(log, DayOrigin.Manual), states));
        // Other written text on a manual day is kept, trimmed.
        Assert.Equal("Pilot geç geldi", CrewMonthData.Comment(new ResolvedDay(log with { Comment = " Pilot geç geldi " }, DayOrigin.Manual), states));
        // On a Defined day, the stored comment is replaced by generated text.
        Assert.Equal("M + P", CrewMonthData.Comment(new ResolvedDay(log with { Comment = "elle" }, DayOrigin.Defined), states));
    }
}

public class CrewDeletionTests
{
    [Fact]
    public async Task Deleting_a_person_takes_their_rows_and_keeps_shared_events()
    {
        using var folder = await DataFolder.SeededAsync();
        var crew = await new SqliteCrewRepository(folder.Db).ListAsync();
        var chief = crew[0].Id;
        var events = new SqliteWorkEventRepository(folder.Db);
        // An event for the first crew member alone, added to the six seeded events.
        var own = new WorkEvent(Guid.NewGuid(), 'X', DataFolder.Today.ToDateTime(new TimeOnly(20, 0)), DataFolder.Today.ToDateTime(new TimeOnly(21, 0)), [chief]);
        await events.SaveAsync(own);

        // The last count, 7, is the six seeded events plus this member's own event.
        Assert.Equal(new CrewDeletionInfo(1, 1, 1, 6, 7), await CrewDeletion.CountAsync(folder.Db, chief));
        await CrewDeletion.DeleteAsync(folder.Db, chief);

        // After the deletion, every count for that member is zero.
        Assert.Equal(new CrewDeletionInfo(0, 0, 0, 0, 0), await CrewDeletion.CountAsync(folder.Db, chief));
        var left = await events.ListAsync();
        // The member's own event is gone, while the six shared events remain.
        Assert.Equal(6, left.Count);
        // Each remaining event now lists only the two other crew members.
        Assert.All(left, e => Assert.Equal(new[] { crew[1].Id, crew[2].Id }.Order(), e.Crew.Order()));
        Assert.Equal(2, (await new SqliteCrewRepository(folder.Db).ListAsync()).Count);
        // The third crew member still counts six events, the six shared ones.
        Assert.Equal(new CrewDeletionInfo(1, 0, 1, 6, 6), await CrewDeletion.CountAsync(folder.Db, crew[2].Id));
    }
}
