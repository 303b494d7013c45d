/*
 * Checks a form profile's grids and symbol rules, then turns one cell's text into a canonical
 * code. On both sides, matching trims the text and ignores case, and a blank cell takes the
 * profile's blank code. The half-hour symbol has no translation rule, so IsHalfHour tests it
 * separately and the caller checks it before TryTranslate.
 */
namespace RenriLor.WorkRest.Core;

/// <summary>
/// Checks form profiles and translates a form's cell symbols into the canonical
/// daily codes; unmatched symbols become "don't know" (?).
/// </summary>
public static class SymbolMapping
{
    /// <summary>Every code the canonical daily format can contain.</summary>
    public const string CanonicalCodes = "X.MDB?";

    public static void Validate(FormProfile profile)
    {
        if (string.IsNullOrWhiteSpace(profile.Id) || string.IsNullOrWhiteSpace(profile.Name))
            throw new ArgumentException("Profile id and name are required.");
        // Codes are single characters, checked by membership in CanonicalCodes.
        if (!CanonicalCodes.Contains(profile.BlankCode)) throw new ArgumentException($"Unknown blank code: {profile.BlankCode}");
        if (profile.Grids.Count == 0) throw new ArgumentException("At least one grid is required.");
        foreach (var grid in profile.Grids)
        {
            if (string.IsNullOrWhiteSpace(grid.Sheet)) throw new ArgumentException("Grid sheet is required.");
            if (grid.DayCount is < 28 or > 31) throw new ArgumentException("Day count must be 28 to 31.");
            if (grid.FirstDayRow < 1 || grid.FirstSlotColumn < 1) throw new ArgumentException("Grid positions are 1-based.");
            if (grid.ColumnsPerCell is < 1 or > 4) throw new ArgumentException("Bir saat kutusu en fazla 4 sütun genişliğinde olabilir. 1. adımda 00-01 saat kutusunun sütununu kontrol edin.");
        }
        // Symbols are compared trimmed and case-insensitively, so "x" and " X " count as
        // duplicates, matching the lookup in TryTranslate.
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var rule in profile.Symbols)
        {
            var symbol = rule.Symbol?.Trim();
            if (string.IsNullOrEmpty(symbol)) throw new ArgumentException("Empty symbol.");
            if (!seen.Add(symbol)) throw new ArgumentException("Duplicate symbol: " + symbol);
            if (!CanonicalCodes.Contains(rule.Code)) throw new ArgumentException($"Unknown code: {rule.Code}");
        }

        // A half-hour symbol, when present, must not be blank and must differ
        // from every ordinary symbol.
        if (profile.HalfHourSymbol is not null
            && (profile.HalfHourSymbol.Trim().Length == 0 || seen.Contains(profile.HalfHourSymbol.Trim())))
            throw new ArgumentException("Yarım saat sembolü boş olamaz ve başka bir sembolle aynı olamaz.");
    }

    public static bool IsHalfHour(FormProfile profile, string? cellText)
    {
        var half = profile.HalfHourSymbol;
        // A null cell never matches, and a null HalfHourSymbol means the form has no half-hour
        // mark.
        return half is not null && string.Equals(cellText?.Trim(), half.Trim(), StringComparison.OrdinalIgnoreCase);
    }

    public static bool TryTranslate(FormProfile profile, string? cellText, out char code)
    {
        var text = cellText?.Trim();
        // Empty or whitespace cells are a successful match to BlankCode, not an unknown.
        if (string.IsNullOrEmpty(text)) { code = profile.BlankCode; return true; }
        // The first matching rule wins; the duplicate check in Validate leaves at most one
        // candidate.
        var rule = profile.Symbols.FirstOrDefault(r => string.Equals(r.Symbol.Trim(), text, StringComparison.OrdinalIgnoreCase));
        // Unmatched text yields '?' and false, so the caller can add a warning.
        code = rule?.Code ?? '?';
        return rule is not null;
    }
}
