using System.Globalization;
using ClosedXML.Excel;
using RenriLor.WorkRest.Core;

namespace RenriLor.WorkRest.Infrastructure;

/// <summary>Personnel fields stamped above the grid. The compliance signature belongs to the detected profile
/// (see <see cref="FormHeader"/>); these are what the person supplies, and are never stored — the form is the
/// record, the logbook holds the raw data.</summary>
public sealed record HeaderValues(string? CrewName, string? Rank);

/// <summary>
/// DaysWritten counts every day that had a logbook entry, even one whose cells were all skipped.
/// CellsWritten includes cells that were cleared.
/// </summary>
public sealed record FillReport(int DaysWritten, int CellsWritten, IReadOnlyList<string> Warnings);

/// <summary>
/// Writes a month of work/rest values into the PERSONNEL'S OWN approved file.
///
/// Non-negotiable properties of this writer:
/// <list type="bullet">
/// <item>The template file is opened read-only and is never saved over.</item>
/// <item>Only cells the profile maps are touched; every other cell keeps its original value, style and formula.</item>
/// <item>A mapped cell that holds a formula is refused rather than overwritten: the write stops with an error.</item>
/// <item>Days the company has not entered are left untouched, never filled with a guessed value.</item>
/// </list>
/// </summary>
public static class FilledFormWriter
{
    /// <param name="daySlots">One encoded day per date, drawn from the logbook. Dates absent from the
    /// dictionary are "no data" and leave their cells untouched.</param>
    public static FillReport Write(
        string template,
        string destination,
        FormProfile profile,
        GridProfile grid,
        int year,
        int month,
        IReadOnlyDictionary<DateOnly, string> daySlots,
        HeaderValues? header = null)
    {
        // Saving to the template's own path would overwrite the personnel's approved file.
        if (Path.GetFullPath(template).Equals(Path.GetFullPath(destination), StringComparison.OrdinalIgnoreCase))
            throw new ArgumentException("Şablonun üzerine yazılamaz.");
        // Only the extension is checked; the file's content is left for the loader to reject.
        if (!Path.GetExtension(template).Equals(".xlsx", StringComparison.OrdinalIgnoreCase))
            throw new NotSupportedException("Yalnızca .xlsx şablonları desteklenir.");

        // Defence in depth behind the review screen — these are the conditions the design forbids outright,
        // regardless of which UI invokes the writer.
        if (!profile.UserApproved) throw new InvalidOperationException("Profil onaylanmamış.");
        // This is checked again here and not only on load, because a profile built in memory never
        // passes through FormProfileStore.
        SymbolMapping.Validate(profile);
        // The comparison is ordinal, so the stored hash must be the uppercase hex that Fingerprint
        // produces.
        if (ExcelFormScanner.Fingerprint(template) != profile.TemplateSha256)
            throw new InvalidOperationException("Şablon profil onayından sonra değişmiş. Profili yeniden onaylayın.");
        // A longer grid is allowed: a 31-row grid in a 28-day month leaves rows 29–31 as the
        // template has them. A shorter grid is refused.
        var days = DateTime.DaysInMonth(year, month);
        if (grid.DayCount < days)
            throw new InvalidOperationException($"Profil {grid.DayCount} gün içeriyor, seçilen ay {days} gün.");

        var warnings = new List<string>();
        var daysWritten = 0;
        var cellsWritten = 0;

        using var book = XlsxLoader.Open(template);
        var ws = book.Worksheet(grid.Sheet);

        for (var d = 1; d <= days; d++)
        {
            // Absence of data is not a day off — it must never become one — so the row is left untouched;
            // the header above the grid is still filled.
            if (!daySlots.TryGetValue(new DateOnly(year, month, d), out var slots)) continue;
            // With FirstDayRow 10, day 5 lands on row 14.
            var row = grid.FirstDayRow + d - 1;
            var values = FormWriteRules.CellValues(profile, grid, slots, warnings);
            for (var i = 0; i < values.Count; i++)
            {
                if (!values[i].Write) continue;
                // With FirstSlotColumn 3 and ColumnsPerCell 2, slot 4 lands on column 11, the left
                // cell of its merge.
                var cell = ws.Cell(row, grid.FirstSlotColumn + i * grid.ColumnsPerCell);
                // Throwing here happens before SaveAs, so nothing is written to the destination.
                if (cell.HasFormula)
                    // A formula cell is refused, never overwritten.
                    throw new InvalidOperationException($"{cell.Address} bir formül; üzerine yazılmadı.");

                // A null value clears only the contents; the cell keeps its style and number
                // format.
                if (values[i].Text is null) cell.Clear(XLClearOptions.Contents);
                else cell.Value = values[i].Text!;
                cellsWritten++;
            }

            daysWritten++;
        }

        // The header is stamped before SaveAs, so a formula in a header cell also aborts the whole
        // fill with nothing saved.
        WriteHeader(ws, profile.Header, header, year, month, warnings);

        book.SaveAs(destination);
        return new FillReport(daysWritten, cellsWritten, warnings);
    }

    /// <summary>Stamps each personnel field at the coordinate its own authority defined. A field without an
    /// address is skipped rather than inventing a cell.</summary>
    private static void WriteHeader(
        IXLWorksheet ws, FormHeader? map, HeaderValues? values, int year, int month, List<string> warnings)
    {
        // With no header map, nothing is stamped and no warnings are added.
        if (map is null) return;

        void Stamp(string? address, string label, Action<IXLCell> write)
        {
            if (string.IsNullOrWhiteSpace(address)) return;
            var cell = ws.Cell(address.Trim());
            if (cell.HasFormula)
                throw new InvalidOperationException($"{label} hücresi ({cell.Address}) bir formül; üzerine yazılmadı.");
            write(cell);
        }

        // This is stored as a DateTime, so the cell's own number format decides how it is shown.
        Stamp(map.FirstDateCell, "İlk tarih", c => c.Value = new DateTime(year, month, 1));
        // The period is stored as text; with the invariant culture, month names come out in
        // English whatever the machine's culture.
        Stamp(map.PeriodCell, "Dönem", c => c.Value = new DateTime(year, month, 1).ToString(map.PeriodFormat, CultureInfo.InvariantCulture));

        // Only null skips the stamp; an empty name is still written. The warning appears only when
        // the form has a name cell.
        if (values?.CrewName is { } name) Stamp(map.CrewNameCell, "Ad", c => c.Value = name);
        else if (!string.IsNullOrWhiteSpace(map.CrewNameCell))
            warnings.Add("Personel adı verilmedi; ad hücresi yazılmadı.");

        if (values?.Rank is { } rank) Stamp(map.RankCell, "Görev", c => c.Value = rank);
        else if (!string.IsNullOrWhiteSpace(map.RankCell))
            warnings.Add("Görev verilmedi; görev hücresi yazılmadı.");
    }
}
