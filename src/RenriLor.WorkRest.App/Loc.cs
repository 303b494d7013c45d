/*
 * Translates screen text between Turkish and English by exact lookup in one table, read forward
 * for English and through a reversed copy for Turkish. SetLanguage sets Lang.English, installs a
 * cloned culture with a day-first dotted date pattern on the calling thread and as the default for
 * later threads, and then makes every shared MonthItem re-announce its Name. Apply walks a
 * control's logical tree and replaces each string title, text, content, header, tooltip and grid
 * column header that has a row for the current direction. Apply reads Lang.English, so SetLanguage
 * has to run before it for a switch to show on screen.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using RenriLor.WorkRest.Core;

namespace RenriLor.WorkRest.App;

/// <summary>
/// The program is written in Turkish. This class holds the English screen text and switches
/// between them at run time.
///
/// Translation is a table: every text is one row (Turkish, English). Any text without a row
/// is left as it is.
/// </summary>
public static class Loc
{
    /// <summary>English text by Turkish original (what is written in the source code).</summary>
    static readonly Dictionary<string, string> ToEn = new()
    {
        // Table column headings
        ["Personel durumu"] = "Crew status",
        ["Personel"]        = "Crew",
        ["Görev"]           = "Rank",
        ["Kayıtlı gün"]     = "Recorded days",
        ["Toplam çalışma"]  = "Total work",

        // Status cards
        ["En düşük günlük dinlenme"]    = "Lowest daily rest",
        ["En düşük 7 günlük dinlenme"]  = "Lowest 7-day rest",
        ["Kural dışı / dikkat"]         = "Non-compliant / attention",
        ["Uygunsuz"]                    = "Non-compliant",

        // Compliance sections
        ["Günlük 10 saat, 7 günlük 77 saat ve 14 saat kuralları: formda da görünen, açık ihlaller."]
            = "The daily 10-hour, 7-day 77-hour and 14-hour rules: clear violations that also show on the form.",
        ["Açık uygunsuzluk yok. ✓"] = "No open non-compliance. ✓",
        ["ⓘ Dikkat — kayan 24 saat kontrolleri"] = "ⓘ Attention — rolling 24-hour checks",
        ["Herhangi bir 24 saatte 10 saat dinlenme; dinlenme en fazla 2 parça, biri en az 6 saat. Uygulanışı bayrak devletine ve denetçiye göre değişebilir; kısa bir açıklama yazmanız önerilir."]
            = "10 hours of rest in any 24 hours; rest in at most 2 periods, one at least 6 hours. Application may differ between flag states and inspectors; a short explanation is recommended.",
        ["Açık uyarı yok. ✓"] = "No open warning. ✓",

        // Explained-warnings box
        ["Açıklananlar"] = "Explained",
        ["Kısa açıklama"] = "Short explanation",
        ["örn. liman manevrası, ertesi gün telafi dinlenmesi verildi"] = "e.g. port manoeuvre, compensatory rest given next day",
        ["Açıklamayı kaldır"] = "Remove explanation",

        // Export and registers
        ["ENG 06-02 Excel çıktısı"] = "ENG 06-02 Excel output",
        ["Gemi adı (formdaki gibi)"] = "Vessel name (as on the form)",
        ["IMO no / Bayrak"] = "IMO no / Flag",
        ["Sayfa"] = "Sheet",
        ["Gemide"] = "On board",
        ["Uygunsuz gün"] = "Non-compliant days",
        ["Bu ay gemide personel yok."] = "No crew on board this month.",
        ["Dosya şirketin boş ENG 06-02 şablonuna yazılır: başlık, logo, biçim ve formüller değişmez; her personel ayrı sayfa. \"X\" bir saat, \"/\" yarım saat; manevra/talim/bunker saatleri M/D/B olarak işaretlenir. 7 günlük sütunun ilk 6 günü her kişinin kendi önceki günleriyle hesaplanır. Ay devam ederken alınan çıktıda bugünden sonraki günler boş kalır; resmi çıktıyı ay sonunda alın."]
            = "The file is written on the company's blank ENG 06-02 template: header, logo, layout and formulas do not change; each person has a separate sheet. \"X\" is one hour, \"/\" half an hour; manoeuvre/drill/bunkering hours are marked M/D/B. The first 6 days of the 7-day column use each person's own previous days. In an output taken during the month, days after today stay empty; take the official output at month end.",

        // Excel template card
        ["Excel şablonu"] = "Excel template",
        ["Yeni boş şablon yükle"] = "Load new blank template",
        ["Gömülü şablona dön"] = "Return to built-in template",

        // Dialogs
        ["Tarih"] = "Date",
        ["Saat (SS:dd)"] = "Time (HH:mm)",
        ["Manevra da ekle"] = "Also add manoeuvre",
        ["Manevra başlangıç"] = "Manoeuvre start",
        ["Manevra bitiş"] = "Manoeuvre end",
        ["Manevrada çalışan personel"] = "Crew working in the manoeuvre",
        ["Vazgeç"] = "Cancel",
        ["Kaydet"] = "Save",
        ["Tür"] = "Type",
        ["Başlangıç"] = "Start",
        ["Bitiş"] = "End",
        ["Not (isteğe bağlı)"] = "Note (optional)",
        ["Katılan personel"] = "Crew taking part",
        ["Saatler yarım saate yuvarlanır. Bitiş başlangıçtan küçükse ertesi güne geçtiği kabul edilir. Elle düzenlenmiş günler bu olaydan etkilenmez."]
            = "Times are rounded to the half hour. If the end is earlier than the start, it is taken as the next day. Days edited by hand are not affected by this event.",

        // Language switch
        ["Dil"] = "Language",

        // The rest of the interface
        ["💾  Yedek al"] = "💾  Take backup",
        ["📂  Yedekten yükle"] = "📂  Restore backup",
        ["Yedek klasörü"] = "Backup folder",
        ["Geminin şu anki durumu:"] = "Ship's current status:",

        ["+  Manevra / talim / bunker"] = "+  Manoeuvre / drill / bunkering",
        ["Olaylar (manevra, talim, bunker, ek çalışma)"] = "Events (manoeuvre, drill, bunkering, extra work)",
        ["Saat"] = "Time",
        ["Not"] = "Note",
        ["Düzenle"] = "Edit",
        ["Sil"] = "Delete",
        ["+ Olay ekle"] = "+ Add event",
        ["Olaylar vardiya ve gemi durumundan dolan günlere işlenir. Saat tablosunda elle düzenlenmiş günler olaydan etkilenmez."]
            = "Events apply to days filled from work patterns and ship position. Days edited by hand in the hours table are not affected.",

        // Events marked by hand in the hours table
        ["Tabloda aç"] = "Open in table",
        ["Saat tablosunda elle işaretlenen manevra / talim / bunker"]
            = "Manoeuvre / drill / bunkering marked by hand in the hours table",
        ["Bu liste saat tablosunda fırçayla işaretlenen kayıtlardan kendiliğinden oluşur; düzeltmek için tabloda açın. Bütün personele aynı saatte uygulanacak olaylar için yukarıdaki \"+ Olay ekle\"yi kullanın."]
            = "This list is built from marks made with the brush in the hours table; open it in the table to correct them. For events applying to all crew at the same time, use \"+ Add event\" above.",

        // Taking last month's form from the statutory record
        ["📥  Geçen ayın formunu seç"] = "📥  Select last month's form",
        ["Başlangıç ayı"] = "Start month",
        ["Önceki ayın son 6 günü"] = "Last 6 days of the previous month",
        ["Ay başındaki 7 günlük (77 saat) kontrol için her kişinin önceki ayın son 6 gününe ihtiyaç var. Geçen ayın doldurulmuş ENG 06-02 dosyasını seçin: uygulama her kişinin sayfasındaki işaretlerden dinlenme saatini hesaplar ve isimle eşleştirir. Değerler elle de düzeltilebilir. Uygulamayı bir ay kullandıktan sonra buna gerek kalmaz; o günler zaten kayıtlıdır."]
            = "The 7-day (77-hour) check at the start of the month needs each person's last 6 days of the previous month. Select last month's filled ENG 06-02 file: the app calculates rest hours from the marks on each person's sheet and matches them by name. Values can also be corrected by hand. After using the app for a month this is no longer needed, because those days are recorded.",

        // Vessel fields in the status bar
        ["Gemi bilgileri"] = "Vessel details",

        // Reading earlier months' filled 06-02s
        ["Formdan içe aktar (geçmiş aylar dahil)"] = "Import from form (including past months)",
        ["📥  Excel formlarından personel ve kayıtları aktar"] = "📥  Import crew and records from Excel forms",
        ["👥  Yalnız personel listesini aktar"] = "👥  Import crew list only",
        ["Doldurulmuş ENG 06-02 dosyalarını seçin; birden fazla ay birlikte seçilebilir. Personel adı ve görevi, vardiyacı işareti, çalışma ve dinlenme saatleri, yorumlar ve SIGN ON / SIGN OFF tarihleri alınır. Aktarılan günler ✎ olarak kaydedilir. Aynı ay yeniden aktarılırsa o ayın kayıtları dosyadakiyle değişir. Yalnız personel listesi seçeneği saatleri almaz."]
            = "Select the filled ENG 06-02 files; several months can be selected together. Crew name and rank, the watchkeeper mark, work and rest hours, comments and SIGN ON / SIGN OFF dates are imported. Imported days are saved as ✎. If the same month is imported again, that month's records are replaced by the file. The crew-list-only option does not import hours.",

        // Remaining strings
        ["Excel formunun başlığına yazılır."]  = "Written in the header of the Excel form.",
        ["Boş bırakılırsa formda 24 saat varsayılır."] = "If left empty, the form assumes 24 hours.",
        ["Geçen ayın formu"] = "Last month's form",
    };

    /// <summary>
    /// Reverse table for switching back to Turkish. Grouping by the English value keeps only the
    /// first Turkish key for each value, so two rows sharing one English text cannot make
    /// ToDictionary throw on a duplicate key; the reverse lookup then returns the earlier row.
    /// Static initializers run in textual order, so ToEn is already filled when this line runs;
    /// declared above ToEn it would see null.
    /// </summary>
    static readonly Dictionary<string, string> ToTr =
        ToEn.GroupBy(p => p.Value).ToDictionary(g => g.Key, g => g.First().Key);

    /// <summary>The twelve months of the year.</summary>
    public static readonly IReadOnlyList<MonthItem> Months =
        Enumerable.Range(1, 12).Select(m => new MonthItem(m)).ToList();

    /// <summary>Month's name in the current language.</summary>
    public static string MonthName(int month) =>
        CultureInfo.GetCultureInfo(Lang.English ? "en-GB" : "tr-TR")
            .DateTimeFormat.GetMonthName(month);

    /// <summary>Switches the interface to English or Turkish and sets the culture used for dates.</summary>
    public static void SetLanguage(bool english)
    {
        // Set first, because MonthName and Translate read this flag, and the Refresh calls at the
        // end make bindings call MonthName again.
        Lang.English = english;
        // GetCultureInfo hands back a cached read-only culture, so a writable clone is needed
        // before its date format can be changed.
        var ci = (CultureInfo)CultureInfo.GetCultureInfo(english ? "en-GB" : "tr-TR").Clone();
        // Both languages show short dates as day, month and four-digit year, where en-GB would
        // otherwise use slashes.
        ci.DateTimeFormat.ShortDatePattern = "dd.MM.yyyy";
        // Kept in step with the dotted short pattern, since custom patterns and parsing use this
        // separator.
        ci.DateTimeFormat.DateSeparator = ".";
        // The two defaults only affect threads whose culture has not been set yet, such as threads
        // started later.
        CultureInfo.DefaultThreadCurrentUICulture = ci;
        CultureInfo.DefaultThreadCurrentCulture = ci;
        // The calling thread already has a culture, so the defaults above do not change it; it is
        // set here directly so formatting after this call uses the new culture at once.
        Thread.CurrentThread.CurrentCulture = Thread.CurrentThread.CurrentUICulture = ci;
        // Months is one shared list; each Refresh raises PropertyChanged for Name, so bound lists
        // fetch the month names again in the new language.
        foreach (var m in Months) m.Refresh();
    }

    /// <summary>Translated text, or null when the value is not a string or has no row in the table.</summary>
    static string? Translate(object? value)
    {
        // Anything that is not a string, such as null or content that is itself an element, gives
        // null and the caller leaves that property as it is.
        if (value is not string s) return null;
        // The match is exact and case-sensitive, so a text with one extra space has no row. For
        // example, in English "Kaydet" becomes "Save"; in Turkish "Save" goes back to "Kaydet",
        // while "Kaydet" has no row in ToTr and stays unchanged.
        return (Lang.English ? ToEn : ToTr).TryGetValue(s, out var t) ? t : null;
    }

    /// <summary>Applies the translation to a tree of controls (window title, texts, grid columns,
    /// tooltips). Goes through logical children.</summary>
    public static void Apply(DependencyObject? node)
    {
        // Logical children that are not DependencyObjects, such as plain strings, arrive here as
        // null through the cast in the walk below and end that branch.
        if (node == null) return;
        // Window and TextBlock keep their text in Title and Text rather than Content, so they are
        // handled separately before the ContentControl check.
        switch (node)
        {
            // Only a title with a row changes; an untranslated title keeps its text.
            case Window w: if (Translate(w.Title) is { } wt) w.Title = wt; break;
            // Only the Text string is looked up, so a TextBlock whose text is built from several
            // inline parts matches only when the joined string has a row.
            case TextBlock t: if (Translate(t.Text) is { } tt) t.Text = tt; break;
        }
        // Only string content is replaced; content that is an element is left alone here and
        // handled when the walk below reaches it.
        if (node is ContentControl control && Translate(control.Content) is { } text)
            control.Content = text;            // Button, CheckBox, Label
        // A string header reaches the walk below as a plain object and stops there, so TabItem,
        // GroupBox and Expander headers are translated here.
        if (node is HeaderedContentControl headered && Translate(headered.Header) is { } header)
            headered.Header = header;
        // A tooltip given as a ToolTip object or another element is not a string, so Translate
        // returns null and it is left unchanged.
        if (node is FrameworkElement fe && Translate(fe.ToolTip) is { } tip)
            fe.ToolTip = tip;
        // Column headers are read from the Columns collection and translated here; only headers
        // that are strings with a row change, while header templates and element headers stay as
        // they are.
        if (node is DataGrid grid)
            foreach (var column in grid.Columns)       // translate the header text
                if (Translate(column.Header) is { } h) column.Header = h;
        // Recurses over the logical tree only, so elements that exist only through control
        // templates are not visited. The recursion is as deep as the tree.
        foreach (var child in LogicalTreeHelper.GetChildren(node))
            Apply(child as DependencyObject);
    }
}
