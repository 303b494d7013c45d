namespace RenriLor.WorkRest.Core;

/// <summary>
/// Tüm yüzeylerin paylaştığı dil anahtarı: açıkken İngilizce, kapalıyken
/// Türkçe metin döner.
/// </summary>
public static class Lang
{
    /// <summary>
    /// This is process-wide state, so flipping it changes text for every caller.
    /// </summary>
    public static bool English { get; set; }
    public static string T(string tr, string en) => English ? en : tr;
}
