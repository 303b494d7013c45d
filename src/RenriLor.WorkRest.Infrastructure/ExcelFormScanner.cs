using ClosedXML.Excel;

namespace RenriLor.WorkRest.Infrastructure;

/// <summary>
/// One worksheet cell as the scanner sees it. The address is kept as text so the same record can feed both
/// the profile detector (rows, columns, formulas) and the output preview (what the approved file looked like).
/// </summary>
public sealed record ScannedCell(string Sheet, string Address, string Text, bool HasFormula);

/// <summary>
/// Opens the PERSONNEL'S approved .xlsx — never writes to it, never regenerates it. Styles, merged cells and
/// every formula are left on disk exactly as the issuing authority made them; only the filled copy is written
/// elsewhere (<see cref="FilledFormWriter"/>).
/// </summary>
public static class ExcelFormScanner
{
    /// <summary>SHA-256 of the original bytes, pinned when a profile is approved so a silently swapped
    /// template cannot be filled against a stale profile.</summary>
    public static string Fingerprint(string path) =>
        Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(System.IO.File.ReadAllBytes(path)));

    /// <summary>
    /// Each call opens and disposes the whole workbook, so names come from a fresh read of the file
    /// on disk.
    /// </summary>
    public static IReadOnlyList<string> Sheets(string path)
    {
        using var book = XlsxLoader.Open(path);
        return book.Worksheets.Select(w => w.Name).ToList();
    }

    /// <summary>How many columns a cell actually spans in its sheet. The issuing authority merges the day-number
    /// band, so a layout must SEE the merge before allocating columns.</summary>
    public static int MergedWidth(string path, string sheet, int row, int column)
    {
        // The file is reloaded on every call, so probing many cells costs one full load per cell.
        using var book = XlsxLoader.Open(path);
        var cell = book.Worksheet(sheet).Cell(row, column);
        // A cell outside any merge counts as one column, so callers can multiply by the width
        // without a special case.
        return cell.IsMerged() ? cell.MergedRange().ColumnCount() : 1;
    }

    /// <summary>Whole rectangle a cell belongs to, for the inspector — a merged cell is the unit a person
    /// reads and alters, not the single cell that happens to hold the text. Null when the cell stands alone.</summary>
    public static (string Address, int FirstColumn, int Columns)? MergedArea(string path, string sheet, int row, int column)
    {
        using var book = XlsxLoader.Open(path);
        var cell = book.Worksheet(sheet).Cell(row, column);
        if (!cell.IsMerged()) return null;
        var range = cell.MergedRange();
        // FirstColumn is the merge's left edge, which can lie left of the queried column when that
        // column sits inside the merge.
        return (range.RangeAddress.ToString() ?? "", range.FirstColumn().ColumnNumber(), range.ColumnCount());
    }

    public static IReadOnlyList<ScannedCell> ReadRange(string path, string sheet, string range)
    {
        using var book = XlsxLoader.Open(path);
        return book.Worksheet(sheet).Range(range).Cells()
            .Select(c => new ScannedCell(
                Sheet: sheet,
                Address: c.Address.ToString() ?? string.Empty,
                // Formatted, not raw: this text is what the person reviewing the approved file will recognise,
                // so a date is shown as a date rather than its serial number.
                Text: c.GetFormattedString(),
                HasFormula: c.HasFormula))
            .ToList();
    }
}
