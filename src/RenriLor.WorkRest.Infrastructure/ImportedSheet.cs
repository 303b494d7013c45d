namespace RenriLor.WorkRest.Infrastructure;

/// <summary>One crew sheet as read from an imported workbook: the person, the
/// month, the day slot lines and their comments.</summary>
public sealed record ImportedSheet(
    string File,
    string Name,
    string Duty,
    bool Watchkeeper,
    DateOnly Month,
    DateOnly? SignOn,
    DateOnly? SignOff,
    IReadOnlyDictionary<DateOnly, string> Days,
    IReadOnlyDictionary<DateOnly, string> Comments,
    DateOnly? First,
    DateOnly? Last,
    int HalfHours);
