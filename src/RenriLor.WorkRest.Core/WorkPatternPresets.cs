namespace RenriLor.WorkRest.Core;

/// <summary>A named work pattern with its Turkish and English button labels.</summary>
public sealed record WorkPatternPreset(string Pattern, string LabelTr, string LabelEn);

public static class WorkPatternPresets
{
    /// <summary>Comparison of the two spellings this app shows and accepts: text written here
    /// without a minute part ("04") and the digital-clock one ("04:00").</summary>
    private static string Normalize(string text) =>
        (text ?? "").Replace(" ", "").Replace(":00", "");

    /// <summary>
    /// Returns null when no preset matches.
    /// </summary>
    public static WorkPatternPreset? Find(string text) =>
        All.FirstOrDefault(p => Normalize(p.Pattern) == Normalize(text));

    public static readonly IReadOnlyList<WorkPatternPreset> All =
    [
        new("00-04, 12-16", "Vardiya 00-04 / 12-16", "Watch 00-04 / 12-16"),
        new("04-08, 16-20", "Vardiya 04-08 / 16-20", "Watch 04-08 / 16-20"),
        new("08-12, 20-24", "Vardiya 08-12 / 20-24", "Watch 08-12 / 20-24"),
        new("08-12, 13-17", "Gündüz 08-12 / 13-17", "Day work 08-12 / 13-17"),
    ];
}
