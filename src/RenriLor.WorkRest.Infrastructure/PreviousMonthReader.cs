/*
 * Reads a workbook of filled ENG 06-02 forms and returns, for each crew member, the hours of rest
 * on the days that PriorRest.LastSixBefore gives for the first day of the month after the form's
 * period. Read keeps only sheets with a name in AM5 and a period in AM7 or A14. It takes the
 * period from the first sheet that Period can read. It then matches sheets to people with Key and
 * sums each day row with RestOfRow. Crew with no matching sheet, or a blank name, go to Missing.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using ClosedXML.Excel;
using RenriLor.WorkRest.Core;

namespace RenriLor.WorkRest.Infrastructure;

public static class PreviousMonthReader
{
    /// <summary>
    /// Turns a 1-based column number into letters. For 28: (27 % 26) gives 'B', n becomes 1, then
    /// (0 % 26) gives 'A', so the result is "AB".
    /// </summary>
    static string Col(int n) { var s = ""; while (n > 0) { s = (char)(65 + (n - 1) % 26) + s; n = (n - 1) / 26; } return s; }
    static readonly CultureInfo Tr = CultureInfo.GetCultureInfo("tr-TR");
    /// <summary>
    /// Turkish upper-casing maps "i" to "İ", so a name typed in lower case still matches the AM5
    /// label.
    /// </summary>
    public static string Key(string name) => name.Trim().ToUpper(Tr);
    public static double RestOfRow(IXLWorksheet ws, int row)
    {
        // Work marks X/M/D/B/P/S count a full hour, "/" half an hour.
        var work = 0.0;
        // Hour c sits in every second column from F, so the 24 cells run F, H, J and on to AZ
        // (52). Blank or unknown marks count as rest, which keeps the result between 0 and 24.
        for (var c = 0; c < 24; c++)
        {
            var d = ws.Cell(Col(6 + 2 * c) + row).GetString().Trim().ToUpperInvariant();
            if (d == "X" || d == "M" || d == "D" || d == "B" || d == "P" || d == "S") work += 1;
            else if (d == "/") work += 0.5;
        }
        return 24 - work;
    }
    /// <summary>
    /// Returns null when neither cell gives a date. Numbers of 20000 or less are not read as date
    /// serials and fall through to text parsing.
    /// </summary>
    internal static DateOnly? Period(IXLWorksheet ws)
    {
        // Prefer the merged label (AM7) over the mirror (A14); a formula whose
        // cached value is blank is skipped.
        foreach (string addr in new[] { "AM7", "A14" })
        {
            var c = ws.Cell(addr);
            if (c.IsEmpty()) continue;
            if (c.HasFormula && c.CachedValue.IsBlank) continue;
            var v = c.Value;
            if (v.IsDateTime) return DateOnly.FromDateTime(v.GetDateTime());
            if (v.IsNumber && v.GetNumber() > 20000) return DateOnly.FromDateTime(DateTime.FromOADate(v.GetNumber()));
            var text = c.GetString().Trim();
            // "03/24" matches "MM/yy" and gives March 2024, and the day becomes 1.
            if (DateTime.TryParseExact(text, new[] { "MM/yy", "M/yy", "MM/yyyy", "M/yyyy" },
                    CultureInfo.InvariantCulture, DateTimeStyles.None, out var label)) return DateOnly.FromDateTime(label);
            if (DateTime.TryParse(text, Tr, DateTimeStyles.None, out var d))
                return DateOnly.FromDateTime(d);
        }
        return null;
    }
    public static PriorReadResult Read(string path, IReadOnlyList<CrewMember> crew)
    {
        using var book = XlsxLoader.Open(path);
        var sheets = book.Worksheets
            .Where(w => !w.Cell("AM5").IsEmpty() &&
                        (!w.Cell("AM7").IsEmpty() || !w.Cell("A14").IsEmpty())).ToList();
        if (sheets.Count == 0) throw new InvalidDataException(
            Lang.T("Dosyada doldurulmuş ENG 06-02 sayfası bulunamadı.",
                   "No filled ENG 06-02 sheet was found in the file."));
        // The first sheet whose period can be read decides the period, and the other sheets are
        // not checked against it.
        var period = sheets.Select(Period).FirstOrDefault(p => p.HasValue);
        if (period is null) throw new InvalidDataException(
            Lang.T("Formun dönemi (AM7 veya A14) okunamadı.",
                   "The form period (AM7 or A14) could not be read."));
        var month = new DateOnly(period.Value.Year, period.Value.Month, 1);
        // The next month's first day is the bound, so the days come from the end of the form's
        // month.
        var days = PriorRest.LastSixBefore(month.AddMonths(1));
        var matches = new List<PriorMatch>();
        var missing = new List<CrewMember>();
        foreach (var person in crew)
        {
            var mine = string.IsNullOrWhiteSpace(person.Name)
                ? new List<IXLWorksheet>()
                // Match each form to its crew member by name.
                : sheets.Where(w => Key(w.Cell("AM5").GetString()) == Key(person.Name)).ToList();
            if (mine.Count == 0) { missing.Add(person); continue; }
            // Hours of rest are a minimum measure: if two forms of the same person
            // disagree, the smaller wins.
            var restByDay = days.Select(d => mine.Min(
                    w => RestOfRow(w, 14 + d.Day - 1))).ToList();
            matches.Add(new PriorMatch(person, restByDay));
        }
        return new PriorReadResult(period.Value.Year, period.Value.Month, days, matches, missing);
    }
}
public sealed record PriorReadResult(int Year, int Month,
    IReadOnlyList<DateOnly> Days, IReadOnlyList<PriorMatch> Matches,
    IReadOnlyList<CrewMember> Missing);
