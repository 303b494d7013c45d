/*
 * Builds a small workbook on disk, pairs it with an approved FormProfile fingerprinted from that
 * file, then checks the scanner, the monthly export into the form, the export's refusals and the
 * picture-renaming loader. The profile puts the grid at row 10, column 3, one row per day for 31
 * days and two columns per hour, so day d and hour h land at row 9 + d, column 3 + 2h. Seeded logs
 * cover only 1 and 2 March 2026, so the other 29 days of the month have no log.
 */
using System.IO.Compression;
using ClosedXML.Excel;
using RenriLor.WorkRest.Core;
using RenriLor.WorkRest.Infrastructure;

namespace RenriLor.WorkRest.Tests;

public class OwnFormTests
{
    /// <summary>
    /// One crew id shared by the seeded logs and the export call, so the export finds the two
    /// logged days.
    /// </summary>
    static readonly Guid Crew = Guid.NewGuid();

    /// <summary>A company form: a merged title, the header cells and a 31-day hour grid from C10, two columns an hour.</summary>
    static string MakeForm(DataFolder folder, Action<IXLWorksheet>? change = null)
    {
        // Every call writes the same file name, so a later call with a change overwrites the
        // template that an earlier profile was fingerprinted from.
        var path = Path.Combine(folder.Path, "company-form.xlsx");
        using var book = new XLWorkbook();
        var ws = book.AddWorksheet("Form");
        ws.Cell("A1").Value = "WORK AND REST HOURS";
        ws.Range("A1:D1").Merge();
        ws.Cell("A2").Value = "Name";
        // A formula outside the grid: the scanner test expects HasFormula on E2, and the export
        // test still accepts this form.
        ws.Cell("E2").FormulaA1 = "LEN(B2)";
        // C10:D10 is the two-column cell for 1 March, hour 0; the scanner reports width 2 here and
        // width 1 for C11.
        ws.Range("C10:D10").Merge();
        ws.Cell(12, 5).Value = "K";                                 // 3 March, 01:00, filled by hand
        // Runs after the fixed content, so a change can overwrite grid cells, as the formula test
        // does with C10.
        change?.Invoke(ws);
        book.SaveAs(path);
        return path;
    }

    /// <summary>
    /// The fingerprint is taken from the file as it is at call time, so this must be called after
    /// the template's last write; UserApproved is true here and the refusal test flips it with a
    /// with expression.
    /// </summary>
    static FormProfile Approved(string template) => new("company", "Company form", ExcelFormScanner.Fingerprint(template),
        [new GridProfile("Form", 10, 31, 3, GridGranularity.Hour, 2)],
        [new SymbolRule("X", 'X', "Work"), new SymbolRule("M", 'M', "Manoeuvre")], '.', true, "/",
        new FormHeader(FirstDateCell: "B4", CrewNameCell: "B2", RankCell: "B3", PeriodCell: "B5"));

    static async Task<SqliteDailyLogRepository> LogsAsync(DataFolder folder)
    {
        // The crew member is saved before the logs: 1 March has work 00:00-01:00 and a manoeuvre
        // 01:00-01:30, while 2 March has only 'B' from 00:00 to 01:00, a code the profile does not
        // map.
        var logs = new SqliteDailyLogRepository(folder.Db);
        await new SqliteCrewRepository(folder.Db).SaveAsync(new CrewMember(Crew, Guid.NewGuid(), "Ali", "COOK"));
        await logs.SaveAsync(new DailyLog(Crew, new DateOnly(2026, 3, 1), 180, Slots.Day((0, 2, 'X'), (2, 3, 'M')), ""));
        await logs.SaveAsync(new DailyLog(Crew, new DateOnly(2026, 3, 2), 180, Slots.Day((0, 2, 'B')), ""));
        return logs;
    }

    [Fact]
    public void The_scanner_reads_sheets_merges_cells_and_the_fingerprint()
    {
        using var folder = new DataFolder();
        var form = MakeForm(folder);
        Assert.Equal(["Form"], ExcelFormScanner.Sheets(form));
        // MergedArea returns the merged range with its first and last column for a cell inside a
        // merge, and null for an unmerged cell.
        Assert.Equal(("A1:D1", 1, 4), ExcelFormScanner.MergedArea(form, "Form", 1, 3));
        Assert.Null(ExcelFormScanner.MergedArea(form, "Form", 2, 1));
        Assert.Equal(2, ExcelFormScanner.MergedWidth(form, "Form", 10, 3));
        Assert.Equal(1, ExcelFormScanner.MergedWidth(form, "Form", 11, 3));
        var cells = ExcelFormScanner.ReadRange(form, "Form", "A2:E2");
        Assert.Equal(5, cells.Count);
        Assert.Equal(new ScannedCell("Form", "A2", "Name", false), cells[0]);
        Assert.True(cells[4].HasFormula);
        // The fingerprint is the uppercase hex SHA-256 of the file's bytes, so any saved change to
        // the file changes it.
        Assert.Equal(Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(File.ReadAllBytes(form))), ExcelFormScanner.Fingerprint(form));
    }

    [Fact]
    public async Task The_month_is_written_into_the_approved_form_and_days_without_a_log_stay()
    {
        using var folder = new DataFolder();
        var form = MakeForm(folder);
        var destination = Path.Combine(folder.Path, "filled.xlsx");
        var result = await MonthlyFormExport.ExportAsync(await LogsAsync(folder), Crew, 2026, 3, form, destination,
            Approved(form), new HeaderValues("Ali", null));

        Assert.Equal((2, 47), (result.Report.DaysWritten, result.Report.CellsWritten));
        // 29 is March's 31 days minus the two logged ones.
        Assert.Equal(29, result.MissingDays.Count);
        // 'B' is the only unmapped code, so exactly one warning quotes it.
        Assert.Single(result.Report.Warnings, w => w.Contains("'B'"));
        Assert.Contains(result.Report.Warnings, w => w.StartsWith("Görev verilmedi"));
        using var book = new XLWorkbook(destination);
        var ws = book.Worksheet("Form");
        // Row 10 is 1 March: C10 (hour 0, all 'X') gets 'X', E10 (hour 1, half 'M' and half rest)
        // gets '/', and G10 (hour 2, rest) stays empty.
        Assert.Equal(("X", "/", ""), (ws.Cell(10, 3).GetString(), ws.Cell(10, 5).GetString(), ws.Cell(10, 7).GetString()));
        Assert.Equal("", ws.Cell(11, 3).GetString());            // bunkering has no symbol on this form
        // 3 March has no log, so the hand-written 'K' at E12 is left in place.
        Assert.Equal("K", ws.Cell(12, 5).GetString());
        // HeaderValues gives null as its second value, so B3 stays empty; B5 holds the month as
        // MM/yy.
        Assert.Equal(("Ali", "", "03/26"), (ws.Cell("B2").GetString(), ws.Cell("B3").GetString(), ws.Cell("B5").GetString()));
        Assert.Equal(new DateTime(2026, 3, 1), ws.Cell("B4").GetDateTime());
        Assert.True(ws.Cell("A1").IsMerged());
        // The template itself still reads the same; only the destination file was written.
        Assert.Equal("K", new XLWorkbook(form).Worksheet("Form").Cell(12, 5).GetString());
    }

    [Fact]
    public async Task The_writer_refuses_what_would_spoil_the_approved_form()
    {
        using var folder = new DataFolder();
        var logs = await LogsAsync(folder);
        var form = MakeForm(folder);
        var profile = Approved(form);
        var destination = Path.Combine(folder.Path, "filled.xlsx");
        Task Export(FormProfile p, string target) => MonthlyFormExport.ExportAsync(logs, Crew, 2026, 3, form, target, p);

        // Each of these is refused: an unapproved profile, no grids, a destination equal to the
        // template, or a 30-day grid for a 31-day month.
        await Assert.ThrowsAsync<InvalidOperationException>(() => Export(profile with { UserApproved = false }, destination));
        await Assert.ThrowsAsync<InvalidOperationException>(() => Export(profile with { Grids = [] }, destination));
        await Assert.ThrowsAsync<ArgumentException>(() => Export(profile, form));
        await Assert.ThrowsAsync<InvalidOperationException>(() => Export(profile with { Grids = [profile.Grids[0] with { DayCount = 30 }] }, destination));

        // Rewrites the template in place with an extra cell, so the earlier profile's fingerprint
        // no longer matches.
        MakeForm(folder, ws => ws.Cell("Z1").Value = "changed");
        var changed = await Assert.ThrowsAsync<InvalidOperationException>(() => Export(profile, destination));
        Assert.Contains("değişmiş", changed.Message);

        // A fresh profile matches this file's fingerprint, so only the formula in grid cell C10
        // causes the refusal.
        form = MakeForm(folder, ws => ws.Cell(10, 3).FormulaA1 = "1+1");
        var formula = await Assert.ThrowsAsync<InvalidOperationException>(() => Export(Approved(form), destination));
        Assert.Contains("formül", formula.Message);
        // None of the refused exports left a destination file behind.
        Assert.False(File.Exists(destination));
    }

    [Fact]
    public void The_loader_renames_pictures_that_Excel_refuses()
    {
        using var folder = new DataFolder();
        var png = Convert.FromBase64String("iVBORw0KGgoAAAANSUhEUgAAAAEAAAABCAYAAAAfFcSJAAAADUlEQVR42mP8z8BQDwAEhQGAhKmMIQAAAABJRU5ErkJggg==");
        // Adds a named picture so the saved package holds a drawing part.
        var form = MakeForm(folder, ws => ws.AddPicture(new MemoryStream(png), "Logo").MoveTo(ws.Cell("F1")));
        using (var zip = ZipFile.Open(form, ZipArchiveMode.Update))
        {
            // The whole XML is read before the entry is deleted, so the new entry created under
            // the same name holds only the edited text.
            var entry = zip.Entries.Single(e => e.FullName.StartsWith("xl/drawings/drawing"));
            string xml;
            using (var reader = new StreamReader(entry.Open())) xml = reader.ReadToEnd();
            var name = entry.FullName;
            entry.Delete();
            using var writer = new StreamWriter(zip.CreateEntry(name).Open());
            // The new picture name holds a colon and a slash; the loader is expected to replace it
            // with 'Picture 1' rather than fail.
            writer.Write(xml.Replace("name=\"Logo\"", "name=\"Logo: A/B\""));
        }
        using var book = XlsxLoader.Open(form);
        Assert.Equal("Picture 1", book.Worksheet("Form").Pictures.Single().Name);
        Assert.Equal(["Form"], ExcelFormScanner.Sheets(form));
    }
}
