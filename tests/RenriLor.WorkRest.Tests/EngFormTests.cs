using ClosedXML.Excel;
using RenriLor.WorkRest.Core;
using RenriLor.WorkRest.Infrastructure;

namespace RenriLor.WorkRest.Tests;

/// <summary>The March 2026 form of the sample ship, made as EXCEL ÇIKTI makes it, on the embedded template.</summary>
public sealed class MarchExport : IAsyncLifetime
{
    public static readonly DateOnly Today = new(2026, 3, 31);
    public DataFolder Folder { get; private set; } = null!;
    public string File => Path.Combine(Folder.Path, "ENG-06-02_2026-03.xlsx");
    public IReadOnlyList<EngCrewRow> Rows { get; private set; } = [];

    public async Task InitializeAsync()
    {
        Folder = await DataFolder.SeededAsync(Today);
        var schedules = new SqliteScheduleRepository(Folder.Db);
        var crew = await new SqliteCrewRepository(Folder.Db).ListAsync();
        var assignments = await schedules.ListAssignmentsAsync();
        // The cook signs on on 3 March, the second engineer signs off on 29 March.
        await schedules.SaveAssignmentAsync(assignments.Single(a => a.CrewId == crew[1].Id) with { Joined = new DateOnly(2026, 3, 3) });
        await schedules.SaveAssignmentAsync(assignments.Single(a => a.CrewId == crew[2].Id) with { Left = new DateOnly(2026, 3, 29) });

        var data = new CrewMonthData(new SqliteCrewRepository(Folder.Db, 3), new SqliteDailyLogRepository(Folder.Db), schedules,
            new SqliteWorkEventRepository(Folder.Db), new SqlitePriorRestRepository(Folder.Db));
        var (months, states) = await data.LoadAsync(new DateOnly(2026, 2, 23), new DateOnly(2026, 4, 1), Today);
        Rows = EngExport.Rows(months, 2026, 3);
        var sheets = Rows.Select(r => EngExport.Sheet(r.Month, states, 2026, 3)).ToList();
        await System.IO.File.WriteAllBytesAsync(File, Eng0602Workbook.Build(Eng0602Workbook.DefaultTemplate(), "M/V DEMO", "DEMO", 2026, 3, sheets));
    }

    public Task DisposeAsync()
    {
        Folder.Dispose();
        return Task.CompletedTask;
    }
}

public class EngExportTests(MarchExport export) : IClassFixture<MarchExport>
{
    [Fact]
    public void The_form_has_a_sheet_per_crew_member_with_hours_comments_and_sign_marks()
    {
        using var book = new XLWorkbook(export.File);
        Assert.Equal(["FITTER", "COOK", "2ND ENGINEER"], book.Worksheets.Select(w => w.Name));
        var chief = book.Worksheet("FITTER");
        Assert.Equal(("Ahmet Demir", "FITTER", "X", ""), (chief.Cell("AM5").GetString(), chief.Cell("AM6").GetString(), chief.Cell("Q7").GetString(), chief.Cell("J7").GetString()));
        Assert.Equal("03/26", chief.Cell("AM7").GetFormattedString());
        Assert.Equal(new DateTime(2026, 3, 1), chief.Cell("A14").GetDateTime());
        // 1 March at sea: 08-12 and 13-17; hour 8 is column V, hour 12 is AD (empty), hour 13 is AF.
        Assert.Equal(("X", "", "X"), (chief.Cell("V14").GetString(), chief.Cell("AD14").GetString(), chief.Cell("AF14").GetString()));
        Assert.Equal(("M", "M"), (chief.Cell("Z31").GetString(), chief.Cell("AB31").GetString()));   // 18 March 10-12
        Assert.Equal(("X", "D", "X"), (chief.Cell("X36").GetString(), chief.Cell("Z36").GetString(), chief.Cell("AB36").GetString()));   // 23 March
        Assert.Equal("B", chief.Cell("X39").GetString());                                            // 26 March 09:00
        Assert.Equal(("S", "S + P", "Seyire çıkış manevrası uzadı"), (chief.Cell("BE14").GetString(), chief.Cell("BE24").GetString(), chief.Cell("BE35").GetString()));
        Assert.Equal("BB14+16+16+16+16+16+16", chief.Cell("BN14").FormulaA1);
        Assert.Equal("BB15+16+16+16+16+16+BB14", chief.Cell("BN15").FormulaA1);
        Assert.Equal("SUM(BB14:BB20)", chief.Cell("BN20").FormulaA1);
        Assert.Equal(16, chief.Cell("BB14").Value.GetNumber());

        var cook = book.Worksheet("COOK");
        Assert.Equal(("", "/", "X", "/"), (cook.Cell("R15").GetString(), cook.Cell("R16").GetString(), cook.Cell("T16").GetString(), cook.Cell("V16").GetString()));
        Assert.Equal(("SIGN", "ON"), (cook.Cell("AP16").GetString(), cook.Cell("AR16").GetString()));
        var second = book.Worksheet("2ND ENGINEER");
        Assert.Equal("X", second.Cell("J7").GetString());
        Assert.Equal(("SIGN", "OFF", ""), (second.Cell("AX42").GetString(), second.Cell("AZ42").GetString(), second.Cell("J43").GetString()));
    }

    [Fact]
    public void Rows_count_the_month_and_Build_needs_crew()
    {
        Assert.Equal([31, 29, 29], export.Rows.Select(r => r.DaysAboard));
        Assert.Equal([1, 0, 1], export.Rows.Select(r => r.ViolationDays));
        Assert.Throws<ArgumentException>(() => Eng0602Workbook.Build(Eng0602Workbook.DefaultTemplate(), "", "", 2026, 3, []));
    }

    [Fact]
    public void Notes_warn_before_printing()
    {
        var rows = new[] { export.Rows[0] with { UnknownDays = 2 } };
        var notes = EngExport.Notes(rows, 1, 2026, 3, new DateOnly(2026, 3, 20), "");
        Assert.Equal(4, notes.Count);
        Assert.StartsWith("Gemi adı girilmemiş", notes[0]);
        Assert.StartsWith("1 kural dışı gün", notes[1]);
        Assert.EndsWith("Ahmet Demir (2 gün)", notes[2]);
        Assert.StartsWith("Ay henüz bitmedi: 21.03.2026", notes[3]);
        Assert.Empty(EngExport.Notes([export.Rows[0]], 0, 2026, 3, MarchExport.Today, "M/V DEMO"));
    }

    [Fact]
    public async Task The_import_reads_the_form_back_into_crew_schedules_and_days()
    {
        using var fresh = new DataFolder();
        fresh.Settings.Save(new VesselSettings(RecordStart: "2026-06-01"));
        var crewRepo = new SqliteCrewRepository(fresh.Db);
        var schedules = new SqliteScheduleRepository(fresh.Db);
        var plan = EngFormImporter.Plan([export.File], [], []);
        Assert.Empty(plan.Errors);
        Assert.Equal([new DateOnly(2026, 3, 1)], plan.Months);
        var cook = plan.People.Single(p => p.Duty == "COOK");
        Assert.Equal(("ALİ YILDIZ", new DateOnly(2026, 3, 3), (DateOnly?)null), (cook.Name, cook.Joined, cook.Left));
        Assert.Equal(new DateOnly(2026, 3, 29), plan.People.Single(p => p.Duty == "2ND ENGINEER").Left);

        var logs = new SqliteDailyLogRepository(fresh.Db);
        var result = await EngFormImporter.ApplyAsync(plan, true, crewRepo, schedules, logs, fresh.Settings);
        Assert.Equal(new ImportResult(3, 0, 31 + 29 + 29, 1), result);
        var crew = await crewRepo.ListAsync();
        var chief = crew.Single(c => c.Rank == "FITTER");
        var schedule = (await schedules.ListAssignmentsAsync()).Single(a => a.CrewId == chief.Id);
        Assert.Equal(("08-12, 13-17", false), (schedule.Sea, schedule.Watchkeeper));
        var drill = await logs.GetAsync(chief.Id, new DateOnly(2026, 3, 23));
        Assert.Equal(Slots.Day((16, 20, 'X'), (20, 22, 'D'), (22, 24, 'X'), (26, 34, 'X')), drill!.Slots);
        Assert.Equal("Seyire çıkış manevrası uzadı", (await logs.GetAsync(chief.Id, new DateOnly(2026, 3, 22)))!.Comment);
        Assert.Equal("2026-03-01", fresh.Settings.Load().RecordStart);

        // Against the ship's own crew the names match.
        var own = await new SqliteCrewRepository(export.Folder.Db).ListAsync();
        Assert.All(EngFormImporter.Plan([export.File], own, []).People, p => Assert.NotNull(p.Existing));

        var blank = Path.Combine(fresh.Path, "bos.xlsx");
        await File.WriteAllBytesAsync(blank, Eng0602Workbook.DefaultTemplate());
        var none = EngFormImporter.Plan([blank], own, []);
        Assert.Empty(none.People);
        Assert.Contains("doldurulmuş ENG 06-02 sayfası bulunamadı", Assert.Single(none.Errors));
    }

    [Fact]
    public async Task Last_months_form_gives_six_rest_values_per_matched_person()
    {
        var own = (await new SqliteCrewRepository(export.Folder.Db).ListAsync()).ToList();
        var stranger = new CrewMember(Guid.NewGuid(), Guid.NewGuid(), "Zeynep Ak", "OILER");
        var read = PreviousMonthReader.Read(export.File, [.. own, stranger]);
        Assert.Equal((2026, 3), (read.Year, read.Month));
        Assert.Equal(Enumerable.Range(26, 6).Select(d => new DateOnly(2026, 3, d)), read.Days);
        Assert.Equal([stranger], read.Missing);
        Assert.Equal([16d, 16, 14, 16, 16, 16], read.Matches[0].Rest);
        Assert.Equal([13d, 16, 14, 8, 24, 24], read.Matches[2].Rest);

        var blank = Path.Combine(export.Folder.Path, "bos.xlsx");
        await File.WriteAllBytesAsync(blank, Eng0602Workbook.DefaultTemplate());
        Assert.Throws<InvalidDataException>(() => PreviousMonthReader.Read(blank, own));
    }

    [Fact]
    public void HourCell_and_SheetTitles_follow_the_form_rules()
    {
        Assert.Equal(["M", "M", "X", "/", "/", ""], new[] { "XM", "MX", "XX", "X.", "?B", ".?" }.Select(p => Eng0602Workbook.HourCell(p, 0)));
        Assert.Equal(["2ND ENG-OILER", "2nd eng-oiler (2)", "PERSONEL", "PERSONEL (2)", "CHIEF-COOK AND STEWARD OF"],
            Eng0602Workbook.SheetTitles(["2ND ENG / OILER", "2nd eng/oiler", " ", "", "CHIEF: COOK AND STEWARD OF THE GALLEY"]));
    }
}
