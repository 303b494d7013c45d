using RenriLor.WorkRest.Core;

namespace RenriLor.WorkRest.Infrastructure;

/// <summary>
/// Invented data for a demonstration, and only for one.
///
/// <para>
/// Writes three crew members, their schedules, a month of vessel states and work events,
/// the rest before the window and two long days, one of them acknowledged. It runs only
/// on a desk that has no crew members and has not been seeded before.
/// </para>
/// </summary>
public static class DemoSeeder
{
    /// <summary>The demonstration vessel's fixed id.</summary>
    static readonly Guid VesselId = Guid.Parse("93f97255-dc86-4c44-a926-f12e0080402c");

    /// <summary>
    /// This is ship time as minutes ahead of UTC: 180 minutes is 3 hours. Every state and log
    /// written below uses it.
    /// </summary>
    const int ShipUtcMinutes = 180;

    /// <summary>Writes the people, their schedules and a historical month; returns false when the desk is occupied or already seeded.</summary>
    public static async Task<bool> SeedIfEmptyAsync(string dataDirectory, DateOnly today)
    {
        var settings = new VesselSettingsStore(Path.Combine(dataDirectory, "settings.json"));
        // The flag is checked first, so a seeded desk is never queried.
        if (settings.Load().DemoSeeded)
            return false;

        // Seed only an empty desk.
        var db = Path.Combine(dataDirectory, "workrest.db");
        var crewRepo = new SqliteCrewRepository(db, 3);
        if ((await crewRepo.ListAsync()).Count > 0)
        {
            // The database already has people: mark it so this is not tried again.
            settings.Save(settings.Load() with { DemoSeeded = true });
            return false;
        }

        var start = DemoMode.WindowStart(today);

        var chief = new CrewMember(
            Guid.NewGuid(), VesselId, "Ahmet Demir", "FITTER");
        var second = new CrewMember(
            Guid.NewGuid(), VesselId, "Mehmet Kaya", "2ND ENGINEER");
        var third = new CrewMember(
            Guid.NewGuid(), VesselId, "Ali Yıldız", "COOK");

        foreach (var crewmember in new[] { chief, second, third })
            await crewRepo.SaveAsync(crewmember);

        var schedules = new SqliteScheduleRepository(db);

        await schedules.SaveAssignmentAsync(new CrewSchedule(
            chief.Id, start,
            "08-12, 13-17", "08-12, 13-17", "08-12, 13-17",
            true, false,
            null,
            null,
            0));

        await schedules.SaveAssignmentAsync(new CrewSchedule(
            second.Id, start,
            "04-08, 16-20", "08-12, 13-17", "04-08, 16-20",
            false, true,
            null,
            null,
            0));

        // The cook joins four days into the window.
        await schedules.SaveAssignmentAsync(new CrewSchedule(
            third.Id, start,
            "06:30-08:30, 10-13, 15-18",
            "06:30-08:30, 10-13, 15-18",
            "06:30-08:30, 10-13, 15-18",
            true, false,
            start.AddDays(4),
            null,
            0));

        // At sea from the start of the window.
        await schedules.SaveStateAsync(new VesselStateChange(
            Dt(start, 0), ShipPosition.Sea, ShipUtcMinutes, 0));

        // The month before today, as days back, hour and position.
        var movements = new (int Back, int Hour, ShipPosition Position)[]
        {
            (20, 14, ShipPosition.Port),
            (14, 6, ShipPosition.Anchor),
            (13, 10, ShipPosition.Sea),
            (9, 16, ShipPosition.Port),
            (6, 8, ShipPosition.Sea),
            (3, 20, ShipPosition.Port),
        };
        foreach (var (back, hour, position) in movements)
        {
            await schedules.SaveStateAsync(new VesselStateChange(
                Dt(today.AddDays(-back), hour), position, ShipUtcMinutes, 0));
        }

        var events = new SqliteWorkEventRepository(db);
        var all = new[] { chief.Id, second.Id, third.Id };
        // Every event names all three, which lets the deletion show an event being shared.
        async Task Note(char code, int back, int h1, int h2, string note) =>
            await events.SaveAsync(new WorkEvent(Guid.NewGuid(), code,
                Dt(today.AddDays(-back), h1), Dt(today.AddDays(-back), h2), all, note));
        await Note('M', back: 13, h1: 10, h2: 12, "Limana varış");
        await Note('M', back: 9,  h1: 16, h2: 18, "Seyire çıkış");
        await Note('D', back: 8,  h1: 10, h2: 11, "Yangın talimi");
        await Note('B', back: 5,  h1: 9,  h2: 12, "Bunker alımı");
        await Note('M', back: 6,  h1: 8,  h2: 10, "Limana varış");
        await Note('M', back: 3,  h1: 20, h2: 22, "Seyire çıkış");

        // The rest recorded on the six days before the window, for every crew member.
        var prior = new SqlitePriorRestRepository(db);
        // restHours is indexed by position, so it needs as many entries as LastSixBefore returns.
        // Six days alternate 15 and 14 hours of rest.
        var seam = PriorRest.LastSixBefore(start);
        var restHours = new[] { 15.0, 14.0, 15.0, 14.0, 15.0, 14.0 };
        await prior.SaveAsync(all.SelectMany(id =>
            seam.Select((d, i) => new PriorRest(id, d, restHours[i]))).ToList());

        // Two long days: one acknowledged, one left open.
        var logs = new SqliteDailyLogRepository(db, null);
        var ackDay = today.AddDays(-9);
        var openDay = today.AddDays(-2);
        // LongDay gives 48 half-hour slots: 12 resting, 32 working and 4 resting. That is 16 hours
        // of work and 8 of rest.
        await logs.SaveAsync(new DailyLog(
            chief.Id, ackDay, ShipUtcMinutes, LongDay(), "Seyire çıkış manevrası uzadı", 0));
        await logs.SaveAsync(new DailyLog(
            second.Id, openDay, ShipUtcMinutes, LongDay(), "", 0));
        // The acknowledgement is dated the day after the long day it covers.
        await new SqliteComplianceAckRepository(db).SaveAsync(new ComplianceAck(
            chief.Id, ackDay, "Manevra uzadı; ertesi gün telafi dinlenmesi verildi.", ackDay.AddDays(1)));

        // The flag is written only after everything above has succeeded.
        settings.Save(settings.Load() with { Vessel = "M/V DEMO", ImoFlag = "DEMO", DemoSeeded = true });
        return true;

        // The hour must be 0 to 23. Every hour used here is at most 22.
        static DateTime Dt(DateOnly d, int h) => d.ToDateTime(new TimeOnly(h, 0));

        // Half-hour slots: at work from 06:00 to 22:00.
        static string LongDay() => new string('.', 12) + new string('X', 32) + new string('.', 4);
    }
}
