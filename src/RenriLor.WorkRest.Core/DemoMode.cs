namespace RenriLor.WorkRest.Core;

/// <summary>Demo sürüm sınırı aşıldığında fırlatılır.</summary>
public sealed class DemoLimitException : InvalidOperationException
{
    /// <summary>
    /// This derives from InvalidOperationException, so handlers that already catch that type also
    /// catch demo-limit failures.
    /// </summary>
    public DemoLimitException(string message) : base(message)
    {
    }
}

/// <summary>
/// Serbest (demo) sürüm sınırları.
/// Kural/imza/template davranışına dokunmaz.
/// </summary>
public static class DemoMode
{
    /// <summary>Demo kısıtlı tanıtım ürünüdür; tam sürüm sınırsız personel + kullanım rehberi sunar.</summary>
    public const string ProductName = "RenriLor Work & Rest Demo";

    /// <summary>Demoda en fazla 3 personel.</summary>
    public const int MaxCrew = 3;

    /// <summary>Tam sürüm + kılavuz satın alma adresi — demo mesajlarında kurumsal yönlendirme için.</summary>
    public const string FullVersionUrl = "https://www.jalteren.com/renrilor";

    /// <summary>Müşteriye gösterilen kısa adres (https:// öneksiz).</summary>
    public const string FullVersionText = "jalteren.com/renrilor";

    /// <summary>Demo çıktısını tam sürümden ayırt eden değer.</summary>
    public const string SheetValue = "DEMO";

    /// <summary>
    /// Yerel izole veri dizini — demo verisi tam sürümden ayrılır.
    /// RENRILOR_DEMO_DATA_DIR ortam değişkeniyle değiştirilebilir.
    /// </summary>
    public static string DataDirectory() =>
        Environment.GetEnvironmentVariable("RENRILOR_DEMO_DATA_DIR")
        ?? Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "RenriLor", "WorkRestDemo");

    /// <summary>Demo penceresi başlangıcı: geçen ay 1.</summary>
    public static DateOnly WindowStart(DateOnly today) => new DateOnly(today.Year, today.Month, 1).AddMonths(-1);

    /// <summary>Demo penceresi sonu: bu ay sonu.</summary>
    public static DateOnly WindowEnd(DateOnly today) =>
        new DateOnly(today.Year, today.Month, 1).AddMonths(1).AddDays(-1);

    /// <summary>Gün kabul edilir mi: geçen ay 1 – bu ay sonu.</summary>
    public static bool IsDayAllowed(DateOnly day, DateOnly today) =>
        day >= WindowStart(today) && day <= WindowEnd(today);

    /// <summary>Ay kabul edilir mi: geçen ay veya bu ay.</summary>
    public static bool IsMonthAllowed(int year, int month, DateOnly today) =>
        IsDayAllowed(new DateOnly(year, month, 1), today);

    /// <summary>Gün-düzeyinde clamp: <paramref name="date"/> gün kısmı penceredeyse aynen döner, aksi halde pencere sınırının gece yarısına sabitlenir.</summary>
    public static DateTime Clamp(DateTime date, DateOnly today)
    {
        // Only the date part is compared, so a value inside the window keeps its time of day, and
        // one outside it loses its time.
        var d = DateOnly.FromDateTime(date);
        if (d < WindowStart(today)) return WindowStart(today).ToDateTime(TimeOnly.MinValue);
        // A late value lands at midnight at the start of the window's last day, not at its end.
        // With today in March, anything after 31 March becomes 31 March 00:00.
        if (d > WindowEnd(today)) return WindowEnd(today).ToDateTime(TimeOnly.MinValue);
        return date;
    }

    /// <summary>
    /// Each notice passes the Turkish text first and the English text second. Keep that order when
    /// adding notices.
    /// </summary>
    public static string SampleNote() => Lang.T(
        "Örnek gemi verisi yüklüdür (makine ve makine dışı 3 personel, aşçı dahil; iki ay, gemi durumları, manevra/talim/bunker olayları ve kural ihlalleri); her ekranı hazır veri üzerinden inceleyebilirsiniz.",
        "Sample ship data is loaded (3 crew from engine and non-engine departments, including a cook; two months, ship statuses, manoeuvre/drill/bunkering events and rule violations); you can explore every screen on ready-made data.");

    public static string CustomizeNote() => Lang.T(
        "Veriler, içerik, form tasarımları, form giriş biçimleri ve simgeler (X, /, P, S, D, M, B…) talebinize göre özelleştirilebilir. Program yalnızca makine departmanı için değildir; güverte, otel/mutfak dahil tüm gemi personeline uygulanır.",
        "Data, content, form designs, form entry formats and symbols (X, /, P, S, D, M, B…) can be customised on request. The program is not only for the engine department; it applies to all shipboard personnel, including deck and catering.");

    public static string RulesFirstNote() => Lang.T(
        "Form ne olursa olsun program kural kontrolünü önceler: bu yalnızca bir form doldurma programı değil, uygulanabilir bir çalışma sistemidir ve önceliği kurallara uygun kayıtlar oluşturmaktır.",
        "Whatever the form, the program puts rule checking first: it is not just a form-filling program but a workable system whose priority is producing records that comply with the rules.");

    /// <summary>
    /// The limit is interpolated from MaxCrew, so the text follows the constant if it changes.
    /// </summary>
    public static string CrewLimitMessage() => Lang.T(
        $"Demo sürümde en fazla {MaxCrew} personel eklenebilir. Sınırsız personel için tam sürüm: {FullVersionText}",
        $"The demo allows up to {MaxCrew} crew members. For unlimited crew get the full version: {FullVersionText}");

    /// <summary>
    /// The text describes the same two-month window that WindowStart and WindowEnd enforce, from
    /// the first of last month to the end of this month. The window and the wording must change
    /// together.
    /// </summary>
    public static string MonthLimitMessage() => Lang.T(
        "Demo sürümde yalnız bu ay ve bir önceki ay için kayıt tutulur. Tam sürüm: jalteren.com/renrilor",
        "The demo keeps records for the current and previous month only. Full version: jalteren.com/renrilor");

    /// <summary>Demoda kapalı özellikler için verilen kamu mesajı.</summary>
    public static string FeatureLockedMessage() => Lang.T(
        "Bu özellik demo sürümde kapalıdır; tam sürümde kullanılabilir: jalteren.com/renrilor",
        "This feature is turned off in the demo; it is available in the full version: jalteren.com/renrilor");
}
