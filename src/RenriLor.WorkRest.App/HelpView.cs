/*
 * Builds a bilingual help screen in code: a card holding a title, language and print buttons, and
 * a scrolling viewer that shows a FlowDocument generated from two static section tables.
 * SetLanguage stores the chosen language in a field, updates the title and button labels, and
 * rebuilds the whole document through Build. Build numbers each section heading and hands its body
 * to AddBody. AddBody turns a small line-based markup into paragraphs and lists, and AddInlines
 * turns ** pairs into semi-bold runs. Print calls Build again with fixed colours to make a
 * separate paginated copy in the language currently shown.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;

namespace RenriLor.WorkRest.App;

/// <summary>
/// Tam sürüm Yardım ekranının demo karşılığıdır: Türkçe / English seçimi ve
/// yazdırma eklenmiştir.
/// </summary>
public sealed class HelpView : DockPanel
{
    /// <summary>
    /// Displays whatever Build last produced. Its Document is replaced on every SetLanguage call,
    /// and its toolbar is hidden so only the scrollable text is visible.
    /// </summary>
    private readonly FlowDocumentScrollViewer viewer;
    /// <summary>
    /// Language toggle buttons. SetLanguage marks the active one by giving it a 1-unit border and
    /// removes the border from the other.
    /// </summary>
    private readonly Button turkish;
    private readonly Button english;
    /// <summary>
    /// Its label is localized, so it is set in SetLanguage rather than here.
    /// </summary>
    private readonly Button print;
    /// <summary>
    /// Header text. SetLanguage sets it in the current language.
    /// </summary>
    private readonly TextBlock title;
    /// <summary>
    /// True means English. Build reads this flag to pick En or Tr, so both the viewer and Print
    /// follow the most recent SetLanguage call. It is false until the English button or an outside
    /// caller changes it.
    /// </summary>
    private bool en;

    /// <summary>
    /// Builds the visual tree HelpView → card Border → panel → header (title plus button row) and
    /// viewer, then shows the Turkish document.
    /// </summary>
    public HelpView()
    {
        viewer = new FlowDocumentScrollViewer
        {
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
            IsToolBarVisible = false,
        };

        // All buttons share the same padding. The left margins space the row: 0 before Türkçe, 6
        // before English and 12 before Print, which sets Print apart from the language pair.
        turkish = new Button { Content = "Türkçe", Padding = new Thickness(14, 7, 14, 7), Margin = new Thickness(0) };
        english = new Button { Content = "English", Padding = new Thickness(14, 7, 14, 7), Margin = new Thickness(6, 0, 0, 0) };
        // Created without content because SetLanguage supplies the localized label.
        print = new Button { Padding = new Thickness(14, 7, 14, 7), Margin = new Thickness(12, 0, 0, 0) };
        title = new TextBlock { FontSize = 18, FontWeight = FontWeights.SemiBold, VerticalAlignment = VerticalAlignment.Center };

        // Each handler passes a fixed flag. SetLanguage rebuilds the document even when that
        // language is already shown, so clicking the active button just regenerates the same
        // content.
        turkish.Click += (_, _) => SetLanguage(false);
        english.Click += (_, _) => SetLanguage(true);
        print.Click += (_, _) => Print();

        // Horizontal row holding the two language buttons followed by Print, in that order from
        // left to right.
        var dil = new StackPanel { Orientation = Orientation.Horizontal };
        dil.Children.Add(turkish);
        dil.Children.Add(english);
        dil.Children.Add(print);

        // Header bar with a 10-unit gap below it, separating it from the document.
        var baslik = new DockPanel { Margin = new Thickness(0, 0, 0, 10) };
        // The button row is docked right and added first. The title is added last, so with
        // DockPanel's default last-child fill it takes the remaining width on the left.
        DockPanel.SetDock(dil, Dock.Right);
        baslik.Children.Add(dil);
        baslik.Children.Add(title);

        // The header is docked to the top and the viewer is added last. The viewer therefore fills
        // all the remaining height, which is what lets its automatic vertical scrollbar appear
        // when the content is taller than the card.
        var panel = new DockPanel();
        DockPanel.SetDock(baslik, Dock.Top);
        panel.Children.Add(baslik);
        panel.Children.Add(viewer);

        // Rounded card with 20 units of inner padding. Because the document's own PagePadding is 0
        // on screen, this padding provides the text margin.
        var kart = new Border
        {
            CornerRadius = new CornerRadius(10),
            Padding = new Thickness(20),
            Child = panel,
        };
        // A resource reference keeps the card background tied to the "Surface" key, so it follows
        // a replaced resource. This differs from the one-time FindResource lookups in SetLanguage.
        kart.SetResourceReference(Border.BackgroundProperty, "Surface");
        Children.Add(kart);

        // Must run after the controls above exist, because it writes to title, print and both
        // language buttons. It also creates the first document, in Turkish.
        SetLanguage(false);
    }

    /// <summary>
    /// Switches every localized part of the view: the flag, the title, the Print label, the toggle
    /// borders and the document. The whole FlowDocument is rebuilt on each call, so the viewer's
    /// scroll position and any selection in the old document are not carried over.
    /// </summary>
    public void SetLanguage(bool english)
    {
        en = english;
        title.Text = en ? "User guide" : "Kullanım kılavuzu";
        print.Content = en ? "Print" : "Yazdır";

        // Application.FindResource throws when the key is missing from application resources. This
        // brush is read once per call, so headings pick up a changed "Accent" only when
        // SetLanguage runs again.
        var accent = (Brush)Application.Current.FindResource("Accent");
        turkish.BorderThickness = new Thickness(english ? 0 : 1);
        // The prefix is needed because the parameter named english hides the field of the same
        // name. Without it, this line would not reach the English button.
        this.english.BorderThickness = new Thickness(english ? 1 : 0);

        // Text uses the "Ink" resource and headings use the accent brush. Print passes fixed
        // colours to the same Build method instead.
        viewer.Document = Build(
            (Brush)Application.Current.FindResource("Ink"),
            accent);
    }

    /// <summary>
    /// Creates a new FlowDocument from the table chosen by the en field. The text brush becomes the
    /// document foreground, and the heading brush colours headings, the footer rule and the
    /// footer's first run. Both callers receive an independent document, so the screen copy and the
    /// print copy never share blocks.
    /// </summary>
    private FlowDocument Build(Brush text, Brush heading)
    {
        // Base typography. PagePadding is 0 because the card supplies margins on screen, and Print
        // overrides it for paper.
        var doc = new FlowDocument
        {
            FontFamily = new FontFamily("Segoe UI"),
            FontSize = 14,
            Foreground = text,
            PagePadding = new Thickness(0),
            TextAlignment = TextAlignment.Left,
            LineHeight = 22,
        };

        // The selection depends only on the field, not on a parameter. Print therefore renders the
        // same language the viewer shows.
        var selected = en ? En : Tr;
        for (var i = 0; i < selected.Length; i++)
        {
            // Headings are numbered from their position in the table, e.g. the third entry becomes
            // "3. " followed by its heading. The first heading gets a 0 top margin so it sits
            // flush under the header, and later ones get 16. KeepWithNext keeps a heading on the
            // same printed page as the block after it.
            doc.Blocks.Add(new Paragraph(new Run($"{i + 1}. {selected[i].Heading}"))
            {
                FontSize = 16,
                FontWeight = FontWeights.SemiBold,
                Foreground = heading,
                Margin = new Thickness(0, i == 0 ? 0 : 16, 0, 6),
                KeepWithNext = true,
            });
            // Body blocks are appended right after their heading, so document order matches table
            // order.
            AddBody(doc, selected[i].Body);
        }

        // Right-aligned closing line set off by a 1-unit top border in the heading brush, with 24
        // units above and 12 of padding below the rule.
        var footer = new Paragraph
        {
            Margin = new Thickness(0, 24, 0, 0),
            TextAlignment = TextAlignment.Right,
            BorderBrush = heading,
            BorderThickness = new Thickness(0, 1, 0, 0),
            Padding = new Thickness(0, 12, 0, 0),
        };
        // Only this first run is recoloured, enlarged and made bold. The run added next inherits
        // the document's text brush, size and normal weight.
        footer.Inlines.Add(new Run("RenriLor")
        {
            FontWeight = FontWeights.Bold,
            FontSize = 16,
            Foreground = heading,
        });
        footer.Inlines.Add(new Run("  ·  Maritime Software"));
        doc.Blocks.Add(footer);
        return doc;
    }

    /// <summary>
    /// Düz gövde metnini paragraf ve listelere çevirir: satır "1. " ile
    /// başlıyorsa numaralı, "- " ile başlıyorsa noktalı liste olur;
    /// **…** parçaları kalın yazılır.
    /// </summary>
    private static void AddBody(FlowDocument doc, string body)
    {
        // The list currently being filled. Consecutive item lines of the same marker style are
        // added to it. It is reset to null whenever a line is not a list item.
        List? list = null;
        // Splits on '\n' only, so each line is handled on its own. "\n\n" yields an empty line
        // between the two parts.
        foreach (var raw in body.Split('\n'))
        {
            // Only these exact prefixes make list items. A line starting "2. ", " 1." or "-x" is
            // treated as an ordinary paragraph. A numbered line always starts "1. " because the
            // Decimal marker numbers items by position.
            var numbered = raw.StartsWith("1. ", StringComparison.Ordinal);
            var bulleted = raw.StartsWith("- ", StringComparison.Ordinal);
            if (numbered || bulleted)
            {
                var style = numbered ? TextMarkerStyle.Decimal : TextMarkerStyle.Disc;
                // A new List starts when none is open or when the marker style changes. For
                // example, "1. a\n1. b\n- c" gives a Decimal list showing 1 and 2, then a separate
                // Disc list for c.
                if (list is null || list.MarkerStyle != style)
                {
                    list = new List
                    {
                        MarkerStyle = style,
                        Margin = new Thickness(0, 2, 0, 6),
                        Padding = new Thickness(24, 0, 0, 0),
                    };
                    // The list is added to the document as soon as it is created. Later items are
                    // appended to it in place, so it keeps its position among the surrounding
                    // paragraphs.
                    doc.Blocks.Add(list);
                }

                var item = new Paragraph { Margin = new Thickness(0, 0, 0, 3) };
                // Drops the 3-character "1. " or the 2-character "- " prefix before inline
                // formatting. For example, "- **3 crew** max" becomes "**3 crew** max".
                AddInlines(item, raw[(numbered ? 3 : 2)..]);
                list.ListItems.Add(new ListItem(item));
            }
            else
            {
                // Any non-item line closes the open list, including an empty one. A blank line
                // between two numbered blocks therefore restarts numbering at 1 in a new list.
                list = null;
                // Empty lines produce no block. They only end a list, and the spacing between
                // paragraphs comes from margins.
                if (raw.Length == 0) continue;
                // Ordinary text line with a 6-unit bottom margin, slightly more than the 3 units
                // between list items.
                var p = new Paragraph { Margin = new Thickness(0, 0, 0, 6) };
                AddInlines(p, raw);
                doc.Blocks.Add(p);
            }
        }
    }

    /// <summary>
    /// Implements ** markup by splitting on the marker and alternating weight. Every other part,
    /// starting from the second, lies between a pair of markers and is set SemiBold. The paragraph
    /// is filled in text order.
    /// </summary>
    private static void AddInlines(Paragraph paragraph, string text)
    {
        // Worked example: "a **b** c" splits into ["a ", "b", " c"], and index 1 becomes SemiBold.
        // "**x**" splits into ["", "x", ""].
        var parts = text.Split("**");
        for (var i = 0; i < parts.Length; i++)
        {
            // Empty parts come from markers at the start or end of the text, or from adjacent
            // markers. Skipping them avoids empty runs while keeping the odd/even positions
            // intact.
            if (parts[i].Length == 0) continue;
            paragraph.Inlines.Add(new Run(parts[i])
            {
                FontWeight = i % 2 == 1 ? FontWeights.SemiBold : FontWeights.Normal,
            });
        }
    }

    /// <summary>
    /// Prints a freshly built copy of the help text in the current language, sized to the printer's
    /// printable area, with fixed colours that do not depend on the screen theme.
    /// </summary>
    private void Print()
    {
        var dialog = new PrintDialog();
        // ShowDialog returns a nullable bool. Cancelling or closing the dialog gives false, and
        // nothing is printed.
        if (dialog.ShowDialog() != true) return;
        // Black body text and a fixed RGB heading brush replace the theme resources. This separate
        // document leaves the viewer's document and layout untouched.
        var doc = Build(
            Brushes.Black,
            new SolidColorBrush(Color.FromRgb(14, 58, 95)));
        // Page size comes from the printable area of the printer and settings chosen in the
        // dialog. The 50-unit padding then provides the paper margins.
        doc.PageHeight = dialog.PrintableAreaHeight;
        doc.PageWidth = dialog.PrintableAreaWidth;
        doc.PagePadding = new Thickness(50);
        // FlowDocument otherwise splits wide pages into several columns. An infinite column width
        // keeps a single column spanning the page.
        doc.ColumnWidth = double.PositiveInfinity;
        // FlowDocument exposes its paginator through the IDocumentPaginatorSource interface, hence
        // the cast. The second argument is the print job description.
        dialog.PrintDocument(((IDocumentPaginatorSource)doc).DocumentPaginator, "RenriLor Work & Rest");
    }

    /// <summary>
    /// Turkish sections in display order, as heading/body pairs. Each body uses the markup AddBody
    /// reads: '\n' separates lines, a line starting "1. " or "- " becomes a list item, a blank line
    /// ends a list, and ** pairs mark semi-bold text.
    /// </summary>
    private static readonly (string Heading, string Body)[] Tr =
    [
        ("Demo sürümü hakkında",
         "Bu **DEMO** sürümdür; tam sürümün işleyişini denemeniz içindir.\n"
         + "- En fazla **3 personel** eklenebilir.\n"
         + "- Yalnız **bu ay ve önceki ay** için kayıt tutulur ve Excel alınır.\n"
         + "- Excel çıktısı **DEMO** damgalıdır; gemi adı ve IMO yerine DEMO yazılır. Kendi şirket şablonunuzu yükleyemezsiniz.\n"
         + "- **Formdan içe aktarma, Yedekten yükle ve otomatik yedek** kapalıdır.\n"
         + "- Kayıtlarınız bu bilgisayardaki ayrı demo klasöründe saklanır; tam sürümle karışmaz.\n\n"
         + "Tam sürüm ve sınırsız kullanım: **jalteren.com/renrilor** · Destek: support@jalteren.com"),

        ("Örnek veriler ve özelleştirme",
         "**Örnek veriler:** Demo, ilk açılışta örnek bir gemiyle gelir: 3 personel (08:00-17:00 gündüzcü bir fitter, vardiyalı 2. mühendis ve bölünmüş vardiyalı bir aşçı), son iki ayın kayıtları, gemi durumları (liman/seyir/demir), manevra-talim-bunker olayları ve iki kural ihlali (biri açıklanmış, biri açık). **PANEL**, **SAAT TABLOSU**, **SEFER & OLAYLAR** ve **EXCEL ÇIKTI** ekranlarını bu hazır veri üzerinden inceleyebilirsiniz.\n"
         + "- Örnek bir personeli **PERSONEL** sayfasından silip yerine kendi kaydınızı girebilirsiniz (demoda en fazla 3 kişi).\n"
         + "- Tarihler kurulum gününe göre hazırlanır; veri her zaman güncel iki ayı kapsar.\n\n"
         + "**Kural önceliği:** Form ne olursa olsun program önce **kural "
         + "kontrolünü** yapar: günlük 10 saat dinlenme, 7 günlük 77 saat "
         + "dinlenme, 14 saat kesintisiz çalışma sınırı ve kayan 24 saat "
         + "kontrolleri. Bu yalnızca bir form doldurma programı değil, uygulanabilir "
         + "bir çalışma sistemidir; önceliği **kurallara uygun kayıtlar oluşturmaktır**. "
         + "Excel formu bu kayıtların çıktısıdır.\n\n"
         + "**Özelleştirme:** Program yalnızca makine departmanı için değildir; "
         + "güverte, otel/mutfak dahil tüm gemi personeline uygulanır. Veriler, "
         + "içerik, **form tasarımları, form giriş biçimleri ve simgeler** (X, /, "
         + "P, S, D, M, B ve benzerleri) talebinize göre özelleştirilebilir. "
         + "Şirketinizin formu, kısaltmaları ve çalışma düzenleri için bize "
         + "yazın: support@jalteren.com · **jalteren.com/renrilor**"),

        ("Bu uygulama ne yapar?",
         "Gemi personelinin günlük çalışma ve dinlenme saatlerini tutar, MLC 2006 / STCW "
         + "dinlenme kurallarına uyulup uyulmadığını kontrol eder ve ay sonunda şirketin "
         + "**ENG 06-02** formunu Excel olarak, her kişi için ayrı sayfada hazırlar. Formu "
         + "her gün elle doldurmak yerine yalnızca **değişiklikleri** girersiniz: limana "
         + "varış, seyire çıkış, manevra, talim, bunker. Veriler bu bilgisayarda saklanır, "
         + "internet gerekmez."),

        ("İlk kurulum (bir kez)",
         "1. **PERSONEL** sayfasının üstündeki **Gemi bilgileri** kartına gemi adını ve "
         + "IMO no / bayrak bilgisini yazabilirsiniz (demo Excel çıktısında bunların yerine DEMO yazılır).\n"
         + "1. **PERSONEL** sekmesinde kişileri ekleyin (ad, görev); demoda en fazla 3 kişi. "
         + "Adı ve görevi formda görünmesini istediğiniz gibi yazın.\n"
         + "1. Aynı sekmede her kişi için seyir, liman ve demir çalışma düzenini listeden "
         + "seçin. Listede yoksa **Özel…** seçip saatleri yazın (örneğin 08:30-12:00, 20-24). "
         + "Vardiyacı işaretini ve katılış tarihini girin, **Çalışma düzenini kaydet** deyin.\n"
         + "1. **PANEL** sekmesinde geminin şu anki durumunu düğmeyle girin. Ayın başından "
         + "itibaren doğru hesap için ilk durumu **SEFER & OLAYLAR → Gemi durumu** "
         + "bölümünden ayın ilk günü 00:00 olarak girin.\n"
         + "1. İsterseniz sayfanın altındaki **Geçen ayın formunu seç** ile geçen ayın "
         + "Excel dosyasını seçin; ay başındaki 7 günlük kontrol için kullanılır, değerler "
         + "elle de girilebilir."),

        ("Her gün ne yapılır?",
         "Çoğu gün **hiçbir şey**. Uygulama herkesi kendi düzenine göre doldurur. Gün "
         + "gelince yeni gün kendiliğinden dolar; bugünden sonraki günler boş kalır.\n\n"
         + "Yalnızca şunları girin:\n"
         + "- **Limana varış / seyire çıkış / demire varış:** PANEL'deki düğmeyle. Açılan "
         + "pencerede manevra saatlerini de girersiniz; manevra seçilen herkese **M** "
         + "olarak işlenir.\n"
         + "- **Talim, bunker veya ayrı bir manevra:** PANEL'de **+ Manevra / talim / "
         + "bunker**. İleri tarihli olay da girilebilir; gün gelince işlenir. Girilen "
         + "olayları SEFER & OLAYLAR'da düzeltebilir veya silebilirsiniz.\n"
         + "- **Tek bir kişinin farklı çalıştığı saatler:** SAAT TABLOSU'nda fırçayla.\n\n"
         + "**Önemli:** PANEL'in üstünde \"Son değişiklik\" yazar. Geminin gerçek "
         + "durumuyla uyuşmuyorsa bir varış veya kalkış girilmemiştir; doğru tarih ve "
         + "saatle geriye dönük girebilirsiniz."),

        ("Saat tablosu ve fırça",
         "- Üstte iki gezinme vardır: solda **aylar arası** (◀ Kasım 2026 ▶), sağda "
         + "**günler arası** (◀ 06.11.2026 ▶, yalnız günlük görünümde). **Bugün** bugüne "
         + "döner.\n"
         + "- **Günlük** görünüm o günkü herkesi, **Aylık** görünüm bir kişinin bütün "
         + "ayını gösterir.\n"
         + "- Her saat **iki hücredir**: sol hücre saatin ilk yarısı, sağ hücre ikinci "
         + "yarısıdır. Fare hangi yarım saatteyse o sütun sarı çerçeveyle vurgulanır.\n"
         + "- Fırçayı seçin: **Çalışma**, **Manevra (M)**, **Talim (D)**, **Bunker (B)**, "
         + "**Sil / Dinlenme**. Klavyede **1-5** tuşlarıyla da seçilir. Hücreye tıklayın "
         + "veya basılı tutup sürükleyin.\n"
         + "- **Toplu işaretleme:** saat başlığının üst yarısına tıklamak o saatin "
         + "tamamını, alt yarısına tıklamak o yarım saati bütün satırlarda işaretler. "
         + "İsim veya tarih hücresine tıklamak, onay sorup satırın 24 saatini işaretler.\n"
         + "- Yanlış mı oldu? **Geri al** (Ctrl+Z), vazgeçtiyseniz **İleri al** (Ctrl+Y).\n"
         + "- **Değişiklikleri kaydet** düğmesine basmadan elle yapılan işaretler "
         + "kaydedilmez. Kaydedilmemiş satırda * görünür.\n"
         + "- Elle kaydedilen gün **✎** ile işaretlenir ve artık gemi durumu, vardiya ve "
         + "olaylardan etkilenmez. Satır sonundaki **↺** onu otomatik düzene döndürür.\n"
         + "- **Henüz gelmemiş günler** boş durur, ama önceden bilinen bir çalışma "
         + "işaretlenebilir. İşaretlenip kaydedilen gün ✎ olur ve kendiliğinden dolmaz.\n"
         + "- **Çal.** ve **Din.** o günün saatlerini, **7 gün din.** o gün dahil son 7 "
         + "günün dinlenmesini gösterir; 77 saatin altı kırmızıdır. Son 7 günde bilgisi "
         + "eksik bir gün varsa bu sütun boş kalır.\n"
         + "- **Yorum** sütunu (S + M + P gibi) otomatik oluşur ve formun yorum sütununa "
         + "yazılır: S seyir, P liman ve demir, M manevra, D talim, B bunker. Tıklayıp "
         + "elle değiştirebilirsiniz."),

        ("Yarım saat",
         "Yarım saat çalışıldıysa saatin yalnızca ilgili yarısını işaretleyin. Excel'e "
         + "iki yarısı dolu saat **X**, bir yarısı dolu saat **/** olarak geçer. Form "
         + "yarım saat için yalnızca \"/\" kabul ettiğinden yarım saatlik manevra, talim "
         + "veya bunker Excel'de \"/\" görünür: harf kaybolur, saat doğru sayılır."),

        ("Bilinmeyen saatler",
         "Vardiyası veya gemi durumu girilmemiş saatler dinlenme sayılmaz; bu saatleri "
         + "içeren dönemler kurallara göre değerlendirilemez. Tabloda görünümü şöyledir: "
         + "hiç verisi olmayan gün **boş** görünür, günün yalnız bazı saatleri "
         + "bilinmiyorsa o saatlerde **?** görünür. Tablonun altındaki uyarı neyin "
         + "eksik olduğunu söyler. Excel'de bu saatler boş kalacağı için form oluşturulmadan "
         + "önce ayrıca uyarı verilir."),

        ("Personel değişimi",
         "- **Giden kişiyi silmeyin.** PERSONEL sayfasındaki çalışma düzeninde "
         + "**Ayrılış** tarihini girin. Geçmiş kayıtları korunur; Excel'de o gün \"SIGN OFF\" yazılır.\n"
         + "- **Gelen kişiyi** ekleyin, çalışma düzenini ve **Katılış** tarihini girin. "
         + "Excel'de o gün \"SIGN ON\" yazılır; ayın hangi günü olursa olsun. "
         + "Aynı görevden ikinci sayfa \"(2)\" olarak açılır. Baştan beri gemide olan "
         + "kişinin Katılış tarihi boş kalır.\n"
         + "- Kişinin düzeni değişirse yeni bir **Bu tarihten itibaren geçerli** tarihiyle "
         + "kaydedin; önceki günler eski düzenle kalır.\n"
         + "- **Yanlışlıkla eklenen ya da hiç gemide bulunmamış** birini kaldırmak için "
         + "kişiyi listeden seçip **Personeli sil** deyin. Onay penceresi birlikte "
         + "silinecek kayıtları sayar; bu işlem geri alınamaz, önce **Yedek al** önerilir."),

        ("Demoda kapalı özellikler",
         "- **Formdan içe aktarma:** doldurulmuş ENG 06-02 dosyalarından personel ve "
         + "geçmiş ay kayıtlarını alma tam sürümdedir.\n"
         + "- **Yedekten yükle** ve **otomatik yedek:** tam sürümdedir. Demoda **Yedek al** "
         + "ile verilerinizi elle kopyalayabilirsiniz.\n"
         + "- **Kendi Excel şablonunu yükleme:** tam sürümdedir; demo yerleşik şablonu "
         + "DEMO damgasıyla kullanır.\n"
         + "- **3 kişiden fazla personel** ve **iki aydan eski/ileri kayıtlar** tam "
         + "sürümdedir.\n\n"
         + "Tam sürüm: **jalteren.com/renrilor**"),

        ("Kural dışı durumlar (PANEL)",
         "Uyarılar iki seviyededir:\n"
         + "- **Uygunsuz:** takvim gününde 10 saatten az dinlenme, 7 günde 77 saatten "
         + "az dinlenme veya 14 saatten uzun kesintisiz çalışma. Bunlar formda da "
         + "görünen açık ihlallerdir; sayısı PANEL sekmesinde kırmızı rozetle görünür.\n"
         + "- **Dikkat:** **herhangi** bir 24 saatlik dönemde (örneğin 02:30'dan ertesi "
         + "gün 02:30'a) 10 saat dinlenme, 6 saatlik kesintisiz dinlenme ve dinlenmenin "
         + "en fazla iki parça olması kuralları. Uygulanışı bayrak devletine ve "
         + "denetçiye göre değişebilir; manevra ve bunker günlerinde sık çıkar.\n\n"
         + "Listeden bir gün seçince ayrıntı sağda açılır.\n"
         + "- Kayıt hatasıysa SAAT TABLOSU'nda düzeltin.\n"
         + "- Gerçekten öyle olduysa kısa bir not yazıp **✓ Açıkla** deyin (örneğin "
         + "\"bunker + kalkış manevrası, ertesi gün telafi verildi\"). Dikkat "
         + "uyarılarını da açıklamayla kapatmak önerilir; denetimde sorulursa cevap "
         + "hazır olur.\n"
         + "- **Kayıt, yaşanan durumu göstermelidir.** Uyarıyı kapatmak için tabloyu "
         + "gerçekte olmayan şekle getirmeyin."),

        ("Ay sonu",
         "1. PANEL'de açık uygunsuzluk kalmadığını kontrol edin.\n"
         + "1. **EXCEL ÇIKTI** → ayı seçin → personeli işaretleyin → **Excel oluştur**. "
         + "Eksik isim, açıklanmamış uygunsuzluk, bilinmeyen saat veya bitmemiş ay "
         + "varsa önce uyarır; bunlar engel değildir.\n"
         + "1. Dosyayı Excel'de açıp kontrol edin, yazdırın ve imzalatın. Bir kopya "
         + "personele, bir kopya şirkete.\n"
         + "1. Demoda çıktı yalnız bu ay ve önceki ay içindir ve DEMO damgalıdır."),

        ("Yedekleme",
         "- Demoda otomatik yedek ve **Yedekten yükle** kapalıdır.\n"
         + "- **Yedek al** ile verilerinizi bir .zip dosyasına kopyalayabilirsiniz; "
         + "arızaya karşı dosyayı dışarıya kopyalayın.\n"
         + "- Tam sürümde günlük otomatik yedek ve Yedekten yükle vardır."),

        ("Sık karşılaşılan sorunlar",
         "- **Tabloda ? görünüyor:** o günün bazı saatlerinde vardiya ya da gemi durumu "
         + "eksiktir. Tablonun altındaki uyarıya bakın. Hiç verisi olmayan günler boş görünür.\n"
         + "- **Elle düzeltilen gün olaydan etkilenmedi:** ✎ işaretli günler otomatik "
         + "güncellenmez. ↺ ile otomatik düzene döndürün veya elle işaretleyin.\n"
         + "- **Geçen ayın formunda kişi eşleşmedi:** PERSONEL'deki ad, formdaki adla "
         + "aynı olmalıdır.\n"
         + "- **Kendi şirket şablonum:** şablon yükleme tam sürümdedir.\n"
         + "- **Excel'de gemi adı yerine DEMO yazıyor:** demo çıktısında böyledir.\n"
         + "- **Windows uygulamayı açmıyor:** Akıllı Uygulama Denetimi imzasız "
         + "uygulamaları engelleyebilir. Bilgisayardan sorumlu kişiye danışın.")
    ];

    /// <summary>
    /// English sections, written in the same markup and shown when en is true. Build numbers
    /// headings from this table's own order, so the code does not require its length or order to
    /// match Tr.
    /// </summary>
    private static readonly (string Heading, string Body)[] En =
    [
        ("About this demo",
         "This is the **DEMO** version, meant for trying out how the full version works.\n"
         + "- Up to **3 crew members** can be added.\n"
         + "- Records and Excel output are limited to the **current and previous month**.\n"
         + "- Excel output carries a **DEMO** stamp; DEMO is written instead of the vessel name and IMO. You cannot load your own company template.\n"
         + "- **Import from forms, Restore backup and automatic backup** are turned off.\n"
         + "- Your records are stored in a separate demo folder on this computer; they do not mix with the full version.\n\n"
         + "Full version and unlimited use: **jalteren.com/renrilor** · Support: support@jalteren.com"),

        ("Sample data and customisation",
         "**Sample data:** On first start the demo comes with a sample ship: 3 crew (a fitter on 08:00-17:00 days, a 2nd engineer on watches and a cook on a split-shift pattern), records for the last two months, ship statuses (port/sea/anchor), manoeuvre-drill-bunkering events and two rule violations (one explained, one open). You can explore the **PANEL**, **SAAT TABLOSU** (hours table), **SEFER & OLAYLAR** (voyage & events) and **EXCEL ÇIKTI** (Excel output) screens on this ready-made data.\n"
         + "- You can delete a sample crew member on the **PERSONEL** page and enter your own (up to 3 people in the demo).\n"
         + "- Dates are prepared relative to the day of installation; the data always covers the current two months.\n\n"
         + "**Rules first:** Whatever the form, the program checks the **rules** "
         + "first: 10 hours of rest per day, 77 hours of rest per 7 days, the 14-hour "
         + "continuous-work limit and the rolling 24-hour checks. It is not just a "
         + "form-filling program but a workable system; its priority is **producing "
         + "records that comply with the rules**. The Excel form is the output of "
         + "those records.\n\n"
         + "**Customisation:** The program is not only for the engine department; it "
         + "applies to all shipboard personnel, including deck and catering. Data, "
         + "content, **form designs, form entry formats and symbols** (X, /, P, S, D, "
         + "M, B and similar) can be customised on request. Write to us for your "
         + "company form, abbreviations and work patterns: support@jalteren.com · "
         + "**jalteren.com/renrilor**"),

        ("What does this app do?",
         "It keeps the daily work and rest hours of the crew, checks them against the "
         + "MLC 2006 / STCW rest-hour rules and, at month end, prepares the company "
         + "form **ENG 06-02** as an Excel file with a separate sheet for each "
         + "person. Instead of filling in the form every day, you only enter "
         + "**changes**: arrival, departure, manoeuvring, drills, bunkering. Data is "
         + "stored on this computer; no internet connection is needed."),

        ("First setup (once)",
         "1. On the **PERSONEL** (crew) page, in the **Gemi bilgileri** (vessel details) "
         + "card you may enter the vessel name and IMO no / flag (the demo Excel output writes DEMO instead).\n"
         + "1. Add each person in the **PERSONEL** tab (name, rank); up to 3 people in the demo. Write them "
         + "as they should appear on the form.\n"
         + "1. In the same tab choose each person's sea, port and anchor work pattern "
         + "from the list. If it is not listed, choose **Özel…** (custom) and type the "
         + "hours, e.g. 08:30-12:00, 20-24. Set the watchkeeper mark and sign-on "
         + "date, then save the work pattern.\n"
         + "1. On the **PANEL** tab enter the ship's current status with the button. "
         + "For correct results from the start of the month, enter the first status "
         + "under **SEFER & OLAYLAR → Gemi durumu** (voyage & events → ship position) as the "
         + "first day of the month at 00:00.\n"
         + "1. Optionally use **Geçen ayın formunu seç** (select last month's form) at the "
         + "bottom of the page for the 7-day check at the start of the month; values "
         + "can also be typed in."),

        ("Every day",
         "Most days: **nothing**. The app fills in everyone according to their "
         + "pattern. A new day fills itself when it arrives; future days stay empty.\n\n"
         + "Only enter:\n"
         + "- **Arrival / departure / anchoring:** with the button on the PANEL. In "
         + "the same window enter the manoeuvring hours; they are marked **M** for "
         + "the selected crew.\n"
         + "- **Drill, bunkering or a separate manoeuvre:** PANEL → **+ Manevra / "
         + "talim / bunker**. Future events can be entered in advance. Edit or "
         + "delete events in SEFER & OLAYLAR.\n"
         + "- **One person working different hours:** use the brush in SAAT TABLOSU "
         + "(hours table).\n\n"
         + "**Important:** the PANEL shows \"Son değişiklik\" (last change). If it does "
         + "not match the ship's real status, an arrival or departure was not "
         + "entered; you can enter it afterwards with the correct date and time."),

        ("Hours table and brush",
         "- There are two navigations at the top: on the left **between months** (◀ "
         + "November 2026 ▶), on the right **between days** (◀ 06.11.2026 ▶, daily view "
         + "only). **Bugün** (today) jumps to today.\n"
         + "- **Günlük** (daily) view shows everyone for that day; **Aylık** (monthly) "
         + "view shows one person's whole month.\n"
         + "- Each hour has **two cells**: left is the first half, right is the "
         + "second half. The half-hour column under the mouse is outlined in yellow.\n"
         + "- Choose a brush: work, manoeuvre (M), drill (D), bunker (B), clear / "
         + "rest. Keys **1-5** also select it. Click a cell, or hold and drag.\n"
         + "- **Marking many at once:** clicking the upper half of an hour header "
         + "marks that whole hour in all rows; the lower half marks that half hour. "
         + "Clicking a name or date cell asks for confirmation, then marks the row's "
         + "24 hours.\n"
         + "- Mistake? **Geri al** (undo, Ctrl+Z) and **İleri al** (redo, Ctrl+Y).\n"
         + "- Marks made by hand are not stored until you press **Değişiklikleri "
         + "kaydet** (save changes). An unsaved row shows *.\n"
         + "- A day saved by hand is marked **✎** and is no longer affected by ship "
         + "status, work patterns or events. **↺** at the end of the row returns it to "
         + "the automatic pattern.\n"
         + "- **Future days** stay empty, but known work can be marked in advance. A "
         + "day marked and saved shows ✎ and will not fill itself.\n"
         + "- **Çal.** and **Din.** show that day's work and rest; **7 gün din.** "
         + "shows rest over the last 7 days including that day, in red when below 77 "
         + "hours. It stays empty if any of those days has missing information.\n"
         + "- The **Yorum** (comments) column, such as S + M + P, is automatic and "
         + "goes to the form's comments column: S at sea, P port and anchor, M "
         + "manoeuvre, D drill, B bunkering. Click it to change it by hand."),

        ("Half hours",
         "Mark only the half of the hour that was worked. In Excel a full hour becomes "
         + "**X** and a half hour **/**. Because the form accepts only \"/\" for "
         + "half hours, a half-hour manoeuvre, drill or bunkering shows as \"/\": the "
         + "letter is lost, the hours are counted correctly."),

        ("Unknown hours",
         "Hours with no work pattern or ship status are not counted as rest; periods "
         + "containing them cannot be checked against the rules. In the table a day with "
         + "no data at all looks **empty**, while a day where only some hours are "
         + "unknown shows **?** in those hours. The message under the table says what "
         + "is missing. These hours stay empty in Excel, so a separate warning appears "
         + "before the form is created."),

        ("Crew change",
         "- **Do not delete** a leaving crew member. Enter the sign-off date (**Ayrılış**) in the "
         + "work pattern on the PERSONEL page. History is kept; \"SIGN OFF\" is "
         + "written on that day in Excel.\n"
         + "- **Add the joining person** with a work pattern and sign-on date "
         + "(**Katılış**). \"SIGN ON\" is written in Excel on that day, whichever day of "
         + "the month it is; a second sheet for the same rank opens as \"(2)\". The "
         + "sign-on date of someone who has been aboard from the start stays empty.\n"
         + "- If a person's pattern changes, save it with a new effective date; "
         + "earlier days keep the old pattern.\n"
         + "- To remove someone **added by mistake or never aboard**, select the person in the "
         + "list and press **Personeli sil** (delete crew member). The confirmation "
         + "counts what is deleted with them; it cannot be undone, so take a "
         + "backup first."),

        ("Features turned off in the demo",
         "- **Import from forms:** bringing in crew and past months from filled "
         + "ENG 06-02 files is in the full version.\n"
         + "- **Restore backup** and **automatic backup:** in the full version. In "
         + "the demo you can copy your data by hand with **Yedek al** (take backup).\n"
         + "- **Loading your own Excel template:** in the full version; the demo uses "
         + "the built-in template with a DEMO stamp.\n"
         + "- **More than 3 crew** and **records outside two months** are in the full "
         + "version.\n\n"
         + "Full version: **jalteren.com/renrilor**"),

        ("Non-compliances (PANEL)",
         "There are two levels:\n"
         + "- **Uygunsuz (non-compliant):** less than 10 hours of rest in a calendar "
         + "day, less than 77 hours in 7 days, or more than 14 hours of continuous "
         + "work. These are clear violations that also show on the form; their "
         + "number appears as a red badge on the PANEL tab.\n"
         + "- **Dikkat (attention):** the rules for **any** 24-hour period (for "
         + "example 02:30 to 02:30 next day): 10 hours of rest, a 6-hour unbroken "
         + "rest and at most two rest periods. Application may differ between flag "
         + "states and inspectors; they often appear on manoeuvring and bunkering "
         + "days.\n\n"
         + "Select a day in the list to see the details on the right.\n"
         + "- If it is an entry error, correct it in SAAT TABLOSU.\n"
         + "- If it really happened, write a short note and press **✓ Açıkla** "
         + "(explain), e.g. \"bunkering + departure manoeuvre, compensatory rest given "
         + "next day\". This is also recommended for attention items, so the answer is "
         + "ready at an inspection.\n"
         + "- **The record must show what actually happened.** Do not change the "
         + "table to something that did not happen just to clear a warning."),

        ("Month end",
         "1. Check on the PANEL that no open non-compliance remains.\n"
         + "1. **EXCEL ÇIKTI** → choose the month → tick the crew → **Excel oluştur** "
         + "(create). It warns first about missing names, unexplained "
         + "non-compliances, unknown hours or an unfinished month; none of these "
         + "block the output.\n"
         + "1. Open the file in Excel, check, print and have it signed. One copy to "
         + "the seafarer, one to the company.\n"
         + "1. In the demo, output covers the current and previous month only and carries "
         + "a DEMO stamp."),

        ("Backups",
         "- Automatic backup and **Restore backup** are turned off in the demo.\n"
         + "- **Yedek al** (take backup) copies your data to a .zip file; copy it elsewhere to protect against computer failure.\n"
         + "- The full version has a daily automatic backup and Restore backup."),

        ("Common problems",
         "- **? appears in the table:** the work pattern or the ship status is "
         + "missing for some hours of that day. See the message under the table. Days with no data at all look empty.\n"
         + "- **A day edited by hand ignored an event:** days marked ✎ do not "
         + "update automatically. Use ↺ to return to the automatic pattern, or mark "
         + "it by hand.\n"
         + "- **A person was not matched in last month's form:** the name in "
         + "PERSONEL must be the same as on the form.\n"
         + "- **My own company template:** loading a template is in the full "
         + "version.\n"
         + "- **Excel shows DEMO instead of the vessel name:** that is how the demo output works.\n"
         + "- **Windows will not open the app:** Smart App Control may block "
         + "unsigned applications. Ask the person responsible for the computer.")
    ];
}
