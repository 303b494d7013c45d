/*
 * Reads the vessel's position history and converts times into half-hour day slots. Last finds the
 * state in force at a given moment, and the label methods plus NextOptions drive choosing the next
 * state change. RoundDown, Split and Mark form the slot path: round to the half hour, cut a span
 * into per-day [first, end) slot indexes, then write a code over those slots. WorkEvent.Apply
 * depends on Split for its day ranges.
 */
namespace RenriLor.WorkRest.Core;

/// <summary>Aracın sicil kaydı geçmişinden tek bir andaki durumu okur; bilinmiyorsa hüküm üretmez.</summary>
public static class VesselStatus
{
    /// <summary>
    /// Changes after nowLocal are ignored, and the result is null if none fall at or before it;
    /// OrderBy is stable, so among changes with equal times the later one in the list wins.
    /// </summary>
    public static VesselStateChange? Last(IReadOnlyList<VesselStateChange> states, DateTime nowLocal) =>
        states.Where(s => s.EffectiveLocal <= nowLocal).OrderBy(s => s.EffectiveLocal).LastOrDefault();

    public static string Name(ShipPosition p) => p switch
    {
        ShipPosition.Sea => Lang.T("Seyir", "At sea"),
        ShipPosition.Port => Lang.T("Liman", "In port"),
        _ => Lang.T("Demir", "At anchor")
    };

    public static string Verb(ShipPosition p) => p switch
    {
        ShipPosition.Sea => Lang.T("seyire çıkış", "departure"),
        ShipPosition.Port => Lang.T("limana varış", "port arrival"),
        _ => Lang.T("demire varış", "anchoring")
    };

    public static string ChangeTitle(ShipPosition p) => p switch
    {
        ShipPosition.Sea => Lang.T("Seyire çıkış (full away)", "Departure (full away)"),
        ShipPosition.Port => Lang.T("Limana varış (all fast)", "Port arrival (all fast)"),
        _ => Lang.T("Demire varış (demir atıldı)", "Anchoring (anchor down)")
    };

    /// <summary>Kayıtlı durumdan başlat, yanlış sırayı seçtirme: Limanda→Seyir, Seyirde→Liman/Demir,
    /// Demirde→Seyir/Liman.</summary>
    public static IReadOnlyList<ShipPosition> NextOptions(ShipPosition? current) => current switch
    {
        ShipPosition.Sea => [ShipPosition.Port, ShipPosition.Anchor],
        ShipPosition.Port => [ShipPosition.Sea],
        ShipPosition.Anchor => [ShipPosition.Sea, ShipPosition.Port],
        _ => [ShipPosition.Sea, ShipPosition.Port, ShipPosition.Anchor]
    };

    public static string LastChangeText(VesselStateChange last, DateOnly today)
    {
        // Counts calendar days, not elapsed hours, so a change at 23:59 yesterday reads as 1 day;
        // a zero or negative count, meaning a future date, is shown as today.
        var gun = today.DayNumber - DateOnly.FromDateTime(last.EffectiveLocal).DayNumber;
        var ago = gun <= 0 ? "bugün" : gun + " gün önce";
        var tr = $"Son değişiklik: {last.EffectiveLocal:dd.MM.yyyy HH:mm} {Verb(last.Position)} ({ago})";
        return Lang.T(tr, $"Last change: {last.EffectiveLocal:dd.MM.yyyy HH:mm} {Verb(last.Position)} ({(gun <= 0 ? "today" : gun + " days ago")})");
    }

    /// <summary>Saat ızgarası manevra aralığını 30 dk'ya yuvarlar (aşağı).</summary>
    public static DateTime RoundDown(DateTime t) => new(t.Year, t.Month, t.Day, t.Hour, t.Minute < 30 ? 0 : 30, 0);

    /// <summary>Bir an→an aralığını gün gün dilimler: her gün için o günün [İlk, Bitiş) slot indeksleri.
    /// Gün sınırı yerel gece yarısıdır.</summary>
    public static IReadOnlyDictionary<DateOnly, (int First, int End)> Split(DateTime from, DateTime to)
    {
        // These limits are checked on the raw times, before rounding.
        if (to <= from) throw new ArgumentException("Manevra bitişi başlangıçtan sonra olmalı.");
        if (to - from > TimeSpan.FromHours(24)) throw new ArgumentException("Manevra 24 saatten uzun olamaz.");
        var dilim = new Dictionary<DateOnly, (int First, int End)>();
        var f = RoundDown(from);
        var t = RoundDown(to);
        // When both ends round into the same half hour, as with 10:05–10:20, one slot
        // (10:00–10:30) is still returned.
        if (t == f) t = f.AddMinutes(30);
        // The rounded span is at most 24 hours, so there are at most two entries: 23:00 to 01:30
        // next day gives the first day (46, 48) and the next day (0, 3).
        while (f < t)
        {
            var d = DateOnly.FromDateTime(f);
            var sonraki = d.AddDays(1).ToDateTime(TimeOnly.MinValue);
            var bitis = t < sonraki ? t : sonraki;
            int ilk = (int)((f - d.ToDateTime(TimeOnly.MinValue)).TotalMinutes / 30);
            int son = (int)((bitis - d.ToDateTime(TimeOnly.MinValue)).TotalMinutes / 30);
            dilim[d] = (ilk, son);
            f = bitis;
        }
        return dilim;
    }

    /// <summary>Bir çizelge satırındaki slot dizgisine [İlk, Bitiş) aralığını atanan harkodla yazar.</summary>
    public static string Mark(string slots, int first, int end, char code = 'M')
    {
        // Requires a slot string of exactly SlotCount characters and a non-empty range inside it.
        if (slots.Length != DayConverter.SlotCount || first < 0 || end > DayConverter.SlotCount || first >= end)
            throw new ArgumentException("Geçersiz aralık.");
        var a = slots.ToCharArray();
        for (int i = first; i < end; i++) a[i] = code;
        return new string(a);
    }
}
