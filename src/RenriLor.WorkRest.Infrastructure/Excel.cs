/*
 * Builds a filled work-and-rest .xlsx by editing the template package's XML parts as text instead
 * of through a spreadsheet object model. Build opens the template zip in update mode and takes the
 * first sheet listed in workbook.xml as the form. For each crew record it runs FillSheet on a
 * fresh copy of that sheet's XML; FillSheet uses SetCell, HourCell and ColName to write hour
 * codes, header values and formulas into cells the template already has. Each copy is stored as
 * its own sheet part with its own drawing copy. The workbook, relationship, content-type and style
 * parts are then rewritten to list the new sheets, and the original form sheet is removed.
 */
using System.Globalization;
using System.IO.Compression;
using System.Text;
using System.Text.RegularExpressions;

namespace RenriLor.WorkRest.Infrastructure;

/// <summary>Bir personelin seçili ay için forma yazılacak bilgileri.</summary>
public sealed record EngCrewSheet(string Name, string Duty, bool Watchkeeper, DateOnly? SignOn,
    DateOnly? SignOff, IReadOnlyDictionary<DateOnly, string> Slots, IReadOnlyDictionary<DateOnly, string> Comments,
    IReadOnlyList<double> PreviousRest);

/// <summary>
/// ENG 06-02 Work Schedule Form'unun gömülü .xlsx şablonu. Şablonun form sayfası temel alınarak
/// aylık dolu sayfalar eklenir. Biçimi ClosedXML'le sökülmez; XML parçaları doğrudan düzenlenir —
/// bkz. <see cref="Build"/>.
/// </summary>
public static class Eng0602Workbook
{
    /// <summary>Gömülü form şablonu.</summary>
    public static byte[] DefaultTemplate()
    {
        // GetManifestResourceStream returns null when the name does not match an embedded resource
        // exactly, so a wrong name throws here instead of yielding an empty array.
        using var stream = typeof(Eng0602Workbook).Assembly.GetManifestResourceStream(
            "RenriLor.WorkRest.Infrastructure.Templates.ENG-06-02.xlsx")
            ?? throw new InvalidOperationException("Gömülü ENG 06-02 şablonu bulunamadı.");
        using var memory = new MemoryStream();
        // Copying into a MemoryStream gives a standalone byte array, so the resource stream can be
        // disposed when the method returns.
        stream.CopyTo(memory);
        return memory.ToArray();
    }

    // Bir gün: 48 karakter, çift çift = 24 saatlik banda yazılan kod.

    /// <summary>Bir saat bandı → form hücresi kodu: ikisi de boş → boş; ikisi de çalışma → kod ("X" ise diğerinin kodu); yalnız biri çalışma → "/".</summary>
    public static string HourCell(string s, int h)
    {
        static bool Work(char c) => c is 'B' or 'D' or 'M' or 'X';
        // Hour h reads the characters at 2h and 2h+1, so s needs at least 48 characters for h =
        // 23, or indexing throws. Examples: "BX" gives "B", "XD" gives "D", "XX" gives "X", and
        // "B-" gives "/".
        char a = s[2 * h], b = s[2 * h + 1];
        if (!Work(a) && !Work(b)) return "";
        if (Work(a) && Work(b)) return a == 'X' ? (b == 'X' ? "X" : b.ToString()) : a.ToString();
        return "/";
    }

    /// <summary>Sayfa adları (en çok 31 karakter, Excel'in sınırı; tekil olmalı).</summary>
    public static IReadOnlyList<string> SheetTitles(IEnumerable<string> duties)
    {
        // Uniqueness is checked case-insensitively, because Excel treats sheet names that differ
        // only in case as the same name.
        var used = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var titles = new List<string>();
        foreach (var duty in duties)
        {
            // Characters Excel forbids in sheet names ([ ] * ? / \ :) become hyphens, and a null
            // or blank duty becomes "PERSONEL".
            var title = Regex.Replace(string.IsNullOrWhiteSpace(duty) ? "PERSONEL" : duty, @"[\[\]\*\?/\\:]", "-");
            // Spaces around hyphens are dropped, so "Oiler / Wiper" first becomes "Oiler - Wiper"
            // and then "Oiler-Wiper".
            title = Regex.Replace(title, @"\s*-\s*", "-");
            // Cutting to 26 characters leaves room for a " (n)" suffix: 26 plus " (99)" is 31,
            // Excel's limit.
            title = (title.Length > 26 ? title[..26] : title).Trim();
            // A duty whose first 26 characters are spaces trims to empty here and falls back to
            // "PERSONEL".
            if (title.Length == 0) title = "PERSONEL";
            var unique = title;
            // The first duplicate of "Motorman" becomes "Motorman (2)" and the next "Motorman
            // (3)". The counter keeps rising past suffixed names that are already taken.
            for (var n = 2; !used.Add(unique); n++) unique = $"{title} ({n})";
            titles.Add(unique);
        }
        return titles;
    }

    /// <summary>
    /// Turns a 1-based column number into letters in bijective base 26: 1 → A, 26 → Z, 27 → AA (26
    /// % 26 gives A, then (27-1)/26 = 1 gives another A), 69 → BQ. Zero or a negative number yields
    /// an empty string.
    /// </summary>
    private static string ColName(int n)
    {
        string s = "";
        for (; n > 0; n = (n - 1) / 26) { var c = char.ConvertFromUtf32((n - 1) % 26 + 'A'); s = c + s; }
        return s;
    }

    /// <summary>
    /// Escapes only &amp;, &lt; and &gt;, which is enough for element text. Quotes inside attribute
    /// values are escaped separately where sheet names are written.
    /// </summary>
    private static string XmlEsc(string s) =>
        s.Replace("&", "&amp;").Replace("<", "&lt;").Replace(">", "&gt;");

    /// <summary>
    /// Gives an Excel 1900-system date serial, the count of days from the epoch shown here, so the
    /// day after it is 1.
    /// </summary>
    private static int Serial(DateOnly d) => d.DayNumber - new DateOnly(1899, 12, 30).DayNumber;

    // ---- XML düzenleme yardımcıları ----

    /// <summary>Tek bir hücrenin (&lt;c ...&gt;...&lt;/c&gt; veya &lt;c ... /&gt;) içeriğini değiştirir; biçim kodu (s) korunur.</summary>
    private static string SetCell(string xml, string reference, char kind, string value)
    {
        // The closing quote after the reference makes the match exact, so "A1" cannot match "A14".
        // Group 1 keeps the other attributes, such as the style s, and group 2 holds the old
        // content of a non-empty cell. Only the first match is used, and the reference goes into
        // the pattern unescaped.
        var rx = new Regex(@"<x:c r=""" + reference + @""""
            + @"((?: [A-Za-z:]+=""[^""]*"")*) ?(?:/>|>([\s\S]*?)</x:c>)");
        var m = rx.Match(xml);
        if (!m.Success) return xml;                                  // hücre şablonda yoksa dokunma
        // The old type attribute is removed so that the new one (inlineStr for text, none for
        // numbers and formulas) is the only t. The style and other attributes are kept.
        var attrs = Regex.Replace(m.Groups[1].Value, @" t=""[^""]*""", "");
        var body = kind switch
        {
            'n' => $"><x:v>{value}</x:v></x:c>",                                           // önceki formülü at
            's' => $" t=\"inlineStr\"><x:is><x:t>{XmlEsc(value)}</x:t></x:is></x:c>",
            _ => $"><x:f>{XmlEsc(value)}</x:f></x:c>",                                     // önceki sayı değeri atılır
        };
        // The whole matched cell, self-closing or not, is rebuilt around the same reference.
        return xml[..m.Index] + $"<x:c r=\"{reference}\"" + attrs + body + xml[(m.Index + m.Length)..];
    }

    /// <summary>Şablon sayfasını bir personelin ayı için doldurur: bant kodları, üst bilgi, demo imzası, yazdırma düzeni.</summary>
    private static string FillSheet(string xml, EngCrewSheet crew, string vessel, string imoFlag,
        int year, int month, bool firstSheet)
    {
        // Each day row's date is month1 plus the day offset, and month1's serial also goes into
        // AM7 and A14.
        var month1 = new DateOnly(year, month, 1);

        // Gemi adı ve IMO/bayrak yerine yalnız "DEMO" etiketi basılır.
        xml = SetCell(xml, "I5", 's', "DEMO");
        xml = SetCell(xml, "I6", 's', "DEMO");
        xml = SetCell(xml, "E2", 's', "DEMO · RenriLor Work & Rest Demo · demo.example/renrilor");
        xml = SetCell(xml, "AM5", 's', crew.Name);
        xml = SetCell(xml, "AM6", 's', crew.Duty);
        xml = SetCell(xml, crew.Watchkeeper ? "J7" : "Q7", 's', "X");                 // OPERATIONAL / NON-OPERATIONAL
        // AM7 gets the same serial as A14; Build later gives AM7's style an mm/yy number format.
        xml = SetCell(xml, "AM7", 'n', Serial(month1).ToString(CultureInfo.InvariantCulture));
        xml = SetCell(xml, "A14", 'n', Serial(month1).ToString(CultureInfo.InvariantCulture));  // A14'teki tarih formülü ezilir

        var daysInMonth = DateTime.DaysInMonth(year, month);
        for (var day = 0; day < daysInMonth; day++)
        {
            var date = month1.AddDays(day);
            // Day offset d goes to row 14 + d, so a 31-day month fills rows 14 to 44.
            var row = 14 + day;
            // A day with no slot string is skipped entirely: no hour codes, no comment and no SIGN
            // ON/OFF text, even on the sign-on or sign-off date.
            if (!crew.Slots.TryGetValue(date, out var line)) continue;

            var perHour = new string[24];
            for (var h = 0; h < 24; h++)
            {
                // Hour h goes to column 6 + 2h, two columns per hour: hour 0 → F, hour 23 → column
                // 52, AZ. Empty codes are not written, so the template cell stays as it was.
                perHour[h] = HourCell(line, h);
                if (perHour[h].Length > 0)
                    xml = SetCell(xml, ColName(6 + 2 * h) + row, 's', perHour[h]);
            }
            if (crew.Comments.TryGetValue(date, out var comment) && comment.Length > 0)
                xml = SetCell(xml, "BE" + row, 's', comment);

            // SIGN ON / SIGN OFF — formun kendi metin hücreleri.
            string[]? signed =
                crew.SignOff == date ? new[] { "SIGN", "OFF" } :
                crew.SignOn == date ? new[] { "SIGN", "ON" } : null;
            // If SignOff and SignOn fall on the same date, SignOff wins because it is tested
            // first.
            if (signed is not null)
            {
                // Son çalışma saatinden (yoksa 12'den) sonraki ilk boş iki saatlik aralığa yazılır.
                var lastWork = -1;
                // lastWork ends at the last hour with any code, including "/".
                for (var h = 0; h < 24; h++) if (perHour[h].Length > 0) lastWork = h;
                var at = -1;
                // Two adjacent empty hours are needed, so h stops at 22. Example: with codes up to
                // hour 17 the search starts at 18; if 18 and 19 are empty, "SIGN" lands in column
                // AP and "ON" or "OFF" in AR. With no codes at all, the search starts at hour 12.
                for (var h = lastWork < 0 ? 12 : lastWork + 1; h + 2 <= 24 && at < 0; h++)
                    if (perHour[h].Length == 0 && perHour[h + 1].Length == 0) at = h;
                for (var h = 0; h + 2 <= 24 && at < 0; h++)                     // taşıyorsa: serbest herhangi bir çift
                    if (perHour[h].Length == 0 && perHour[h + 1].Length == 0) at = h;
                // If no two adjacent hours are empty anywhere in the day, no label is written.
                if (at >= 0)
                {
                    xml = SetCell(xml, ColName(6 + 2 * at) + row, 's', signed[0]);
                    xml = SetCell(xml, ColName(6 + 2 * (at + 1)) + row, 's', signed[1]);
                }
            }
        }

        // İlk altı günün 7 günlük dinlenme toplamı (BN): eksik günler önceki ayın dinlenme saatleriyle tamamlanır.
        for (var c = 0; c < 6; c++)
        {
            // Each BN formula sums seven terms: the day's own BB cell, PreviousRest items c to 5,
            // and the BB cells of this month's earlier days. For c = 2 (row 16) that is
            // BB16+p2+p3+p4+p5+BB15+BB14. PreviousRest therefore needs at least six items, or
            // indexing throws.
            var refs = new List<string> { "BB" + (14 + c) };
            for (var k = c; k < 6; k++)
                refs.Add(crew.PreviousRest[k].ToString("0.##", CultureInfo.InvariantCulture));
            for (var row = 13 + c; row >= 14; row--) refs.Add("BB" + row);
            xml = SetCell(xml, "BN" + (14 + c), 'f', string.Join("+", refs));
        }

        // Yazdırma düzeni: A4 yatay, dar kenar boşlukları, sayfaya sığdır.
        if (!xml.Contains("pageSetUpPr"))
        {
            // fitToPage has to sit inside sheetPr. A self-closing sheetPr is opened up, an
            // existing one gets it before its closing tag, and if there is none a new sheetPr is
            // put first in the worksheet.
            if (Regex.IsMatch(xml, @"<x:sheetPr\b[^>]*/>"))
                xml = Regex.Replace(xml, @"<x:sheetPr\b([^>]*?)\s*/>", @"<x:sheetPr$1><x:pageSetUpPr fitToPage=""1"" /></x:sheetPr>");
            else if (Regex.IsMatch(xml, @"<x:sheetPr\b[^>]*>"))
                xml = ReplaceFirst(xml, "</x:sheetPr>", @"<x:pageSetUpPr fitToPage=""1"" /></x:sheetPr>");
            else
                xml = new Regex(@"(<x:worksheet[^>]*>)").Replace(xml,
                    @"$1<x:sheetPr><x:pageSetUpPr fitToPage=""1"" /></x:sheetPr>", 1);
        }
        // Existing printOptions and pageSetup are removed first, so the block written around
        // pageMargins does not duplicate them.
        xml = new Regex(@"<x:printOptions[^>]*/>").Replace(xml, "", 1);
        xml = new Regex(@"<x:pageSetup [^>]*/>").Replace(xml, "", 1);
        // Replacing pageMargins with printOptions, pageMargins and pageSetup keeps the order the
        // worksheet schema requires; paperSize 9 is A4. If the sheet has no pageMargins, none of
        // the three is added.
        xml = new Regex(@"(<x:pageMargins [^>]*/>)").Replace(xml,
            @"<x:printOptions horizontalCentered=""1"" />" +
            @"<x:pageMargins left=""0.3"" right=""0.3"" top=""0.4"" bottom=""0.4"" header=""0.2"" footer=""0.2"" />" +
            @"<x:pageSetup paperSize=""9"" orientation=""landscape"" fitToWidth=""1"" fitToHeight=""1"" />", 1);
        // Column 69 is BQ, the right edge of the print area set in Build. Only an existing col
        // element for exactly that column is rewritten.
        xml = new Regex(@"<x:col min=""69"" max=""69""[^>]*/>").Replace(xml,
            @"<x:col min=""69"" max=""69"" width=""0.7109375"" style=""2"" customWidth=""1"" />", 1);
        // Only the first generated sheet gets tabSelected, so only one tab opens selected.
        if (!xml.Contains("<x:sheetViews"))     // sayfa görünümü yoksa eklenir; ilk sayfa seçili
            xml = new Regex(@"<x:sheetFormatPr ").Replace(xml,
                @"<x:sheetViews><x:sheetView" + (firstSheet ? @" tabSelected=""1""" : "") + @" workbookViewId=""0"" /></x:sheetViews><x:sheetFormatPr ", 1);

        // Formüllerin önbellekteki eski değerleri silinir — Excel açılışta yeniden hesaplar.
        xml = Regex.Replace(xml, @"(<x:f[^>]*>[^<]*</x:f>|<x:f[^>]*/>)<x:v>[^<]*</x:v>", "$1");
        return xml;
    }

    /// <summary>
    /// Searches ordinally and returns the input unchanged when find is absent.
    /// </summary>
    private static string ReplaceFirst(string s, string find, string with)
    {
        var i = s.IndexOf(find, StringComparison.Ordinal);
        return i < 0 ? s : s[..i] + with + s[(i + find.Length)..];
    }

    // ---- Oluşturma ----

    private static string Read(ZipArchive zip, string name)
    {
        // A missing part raises InvalidOperationException naming that part; TryRead is the form
        // that returns null instead.
        using var stream = zip.GetEntry(name)?.Open() ?? throw new InvalidOperationException("Şablonda " + name + " yok.");
        using var reader = new StreamReader(stream, Encoding.UTF8);
        return reader.ReadToEnd();
    }

    private static string? TryRead(ZipArchive zip, string name) => zip.GetEntry(name) is null ? null : Read(zip, name);

    private static void Write(ZipArchive zip, string name, string content)
    {
        // An archive in update mode can hold two entries with the same name, so the old entry is
        // deleted before the new one is created.
        zip.GetEntry(name)?.Delete();
        using var stream = zip.CreateEntry(name, CompressionLevel.Optimal).Open();
        // Parts are written as UTF-8 without a byte order mark.
        using var writer = new StreamWriter(stream, new UTF8Encoding(false));
        writer.Write(content);
    }

    /// <summary>
    /// Şablonu işler ve şablonun form sayfası temel alınarak her personel için
    /// bir sayfa üretir (sayfa adı personelin görevi):
    /// <list type="bullet">
    /// <item>sayfa XML'i: bant kodları, üst bilgi, demo imzası ve yazdırma düzeni;</item>
    /// <item>sayfanın çizimi kopyalanır ve üzerine yeni sayfa RELS'i açılır — böylece her sayfada görsel de gelir;</item>
    /// <item>paket listesi, yazdırma alanları ve hesap formülü bakımı.</item>
    /// </list>
    /// </summary>
    public static byte[] Build(byte[] template, string vessel, string imoFlag, int year, int month,
        IReadOnlyList<EngCrewSheet> crew)
    {
        if (crew.Count == 0) throw new ArgumentException("En az bir personel seçin.");

        // The template is copied into an expandable MemoryStream because update mode needs a
        // seekable, writable stream. leaveOpen keeps the stream usable after the archive is
        // disposed.
        using var memory = new MemoryStream();
        memory.Write(template);
        // The archive writes its central directory only when it is disposed at the end of this
        // block, so ToArray has to run after the block.
        using (var zip = new ZipArchive(memory, ZipArchiveMode.Update, leaveOpen: true))
        {
            var workbook = Read(zip, "xl/workbook.xml");
            var relationships = Read(zip, "xl/_rels/workbook.xml.rels");
            var contentTypes = Read(zip, "[Content_Types].xml");

            // The first sheet element in workbook.xml is taken as the form, and the pattern
            // expects name to come before r:id.
            var formEntry = Regex.Match(workbook, @"<x:sheet [^>]*name=""([^""]*)""[^>]*r:id=""([^""]+)""[^>]*/>");
            if (!formEntry.Success) throw new InvalidOperationException("Şablonda form sayfası bulunamadı.");
            var formRelId = formEntry.Groups[2].Value;
            // Target and Id may come in either order, so group 1 or group 2 holds the target. If
            // no relationship matches, formTarget is empty and Read throws.
            var formMatch = Regex.Match(relationships,
                @"<Relationship [^>]*Target=""([^""]+)""[^>]*Id=""" + formRelId + @"""|<Relationship [^>]*Id=""" + formRelId + @"""[^>]*Target=""([^""]+)""");
            // Dropping the leading slash turns "/xl/worksheets/sheet1.xml" into the entry name
            // "xl/worksheets/sheet1.xml".
            var formTarget = (formMatch.Groups[1].Success ? formMatch.Groups[1].Value : formMatch.Groups[2].Value).TrimStart('/');

            var formXml = Read(zip, formTarget);
            // "xl/worksheets/sheet1.xml" → "xl/worksheets/_rels/sheet1.xml.rels".
            var formRels = Regex.Replace(formTarget, "worksheets/(.*)$", "worksheets/_rels/$1.rels");
            var templateRels = TryRead(zip, formRels);
            string? drawingPath = null, drawingXml = null, drawingRels = null;
            if (templateRels is not null)
            {
                var drawingTarget = Regex.Match(templateRels, @"Target=""([^""]*drawings/drawing[^""]*\.xml)""");
                if (drawingTarget.Success)
                {
                    drawingPath = drawingTarget.Groups[1].Value.TrimStart('/');
                    // A relative target "../drawings/drawing1.xml" resolves from xl/worksheets to
                    // "xl/drawings/drawing1.xml".
                    if (drawingPath.StartsWith("../")) drawingPath = "xl/" + drawingPath[3..];
                    drawingXml = Read(zip, drawingPath);
                    drawingRels = TryRead(zip, Regex.Replace(drawingPath, "drawings/(.*)$", "drawings/_rels/$1.rels"));
                }
            }

            // Sayfa adları görevden gelir; rel kimlikleri "rCwh" önekiyle şablondakilerle çakışmaz.
            var titles = SheetTitles(crew.Select(c => c.Duty));
            var sheetXmlParts = new StringBuilder();
            var newRelParts = new StringBuilder();
            var newOverrideParts = new StringBuilder();
            for (var c = 0; c < crew.Count; c++)
            {
                // Crew member c gets part sheet{100+c}, sheetId 100+c, relationship rCwh{100+c}
                // and, if there is a drawing, drawing{100+c}.
                var number = 100 + c;                         // xl/worksheets/sheet100.xml…
                var sheetPath = $"xl/worksheets/sheet{number}.xml";
                var relId = $"rCwh{number}";

                // Every sheet starts from the untouched template XML, never from the previous crew
                // member's result.
                var filled = FillSheet(formXml, crew[c], vessel, imoFlag, year, month, firstSheet: c == 0);

                // Çizim ortak → personel başına kopyalanır; her biri kendi çizim RELS'iyle işaret eder.
                var sheetRels = templateRels;
                // Without a drawing, the template sheet's rels, if there are any, are copied
                // unchanged.
                if (drawingXml is not null && templateRels is not null)
                {
                    var drawingCopy = $"xl/drawings/drawing{number}.xml";
                    Write(zip, drawingCopy, drawingXml);
                    // Drawing rels are copied verbatim, so all drawing copies point to the same
                    // media parts.
                    if (drawingRels is not null) Write(zip, $"xl/drawings/_rels/drawing{number}.xml.rels", drawingRels);
                    // An absolute target stays valid whatever folder the rels file sits in.
                    sheetRels = Regex.Replace(templateRels, @"Target=""[^""]*drawings/drawing[^""]*\.xml""", $"Target=\"/{drawingCopy}\"");
                    newOverrideParts.Append($"<Override PartName=\"/{drawingCopy}\" ContentType=\"application/vnd.openxmlformats-officedocument.drawing+xml\" />");
                }

                Write(zip, sheetPath, filled);
                if (sheetRels is not null) Write(zip, $"xl/worksheets/_rels/sheet{number}.xml.rels", sheetRels);
                newOverrideParts.Append($"<Override PartName=\"/{sheetPath}\" ContentType=\"application/vnd.openxmlformats-officedocument.spreadsheetml.worksheet+xml\" />");
                newRelParts.Append($"<Relationship Type=\"http://schemas.openxmlformats.org/officeDocument/2006/relationships/worksheet\" Target=\"/{sheetPath}\" Id=\"{relId}\" />");
                // Sheet names also get quotes escaped as &quot;, because they sit in an attribute.
                sheetXmlParts.Append($"<x:sheet name=\"{XmlEsc(titles[c]).Replace("\"", "&quot;")}\" sheetId=\"{number}\" r:id=\"{relId}\" xmlns:r=\"http://schemas.openxmlformats.org/officeDocument/2006/relationships\" />");
            }

            // Paket listesi bakımı
            workbook = workbook.Replace(formEntry.Value, sheetXmlParts.ToString());
            // bookViews is inserted ahead of sheets, where the schema places it.
            if (!workbook.Contains("<x:bookViews"))
                workbook = workbook.Replace("<x:sheets>", "<x:bookViews><x:workbookView firstSheet=\"0\" activeTab=\"0\" /></x:bookViews><x:sheets>");
            var defined = new StringBuilder();
            // Each Print_Area uses the loop index as localSheetId and covers A1:BQ48. Single
            // quotes are doubled, so "Chief's" becomes 'Chief''s'!$A$1:$BQ$48.
            for (var c = 0; c < titles.Count; c++)
                defined.Append("<x:definedName name=\"_xlnm.Print_Area\" localSheetId=\"" + c + "\">"
                    + XmlEsc("'" + titles[c].Replace("'", "''") + "'!$A$1:$BQ$48") + "</x:definedName>");
            // Any existing definedNames, including the template's print area, are dropped before
            // the new block is added after sheets.
            workbook = Regex.Replace(workbook, @"<x:definedNames>[\s\S]*?</x:definedNames>", "");
            workbook = workbook.Replace("</x:sheets>", "</x:sheets><x:definedNames>" + defined + "</x:definedNames>");
            // fullCalcOnLoad makes Excel recompute the formulas whose cached values FillSheet
            // stripped.
            if (!workbook.Contains("calcPr"))
                workbook = workbook.Replace("</x:definedNames>", "</x:definedNames><x:calcPr fullCalcOnLoad=\"1\" />");

            // Only the form sheet's relationship is removed; other workbook relationships stay.
            relationships = new Regex("<Relationship [^>]*Id=\"" + formRelId + "\"[^>]*/>").Replace(relationships, "", 1);
            relationships = relationships.Replace("</Relationships>", newRelParts + "</Relationships>");
            // Regex.Escape is needed because the path contains dots.
            contentTypes = new Regex(@"<Override PartName=""/" + Regex.Escape(formTarget) + @"""[^>]*/>").Replace(contentTypes, "", 1);
            contentTypes = contentTypes.Replace("</Types>", newOverrideParts + "</Types>");
            if (drawingPath is not null)
                contentTypes = new Regex(@"<Override PartName=""/" + Regex.Escape(drawingPath) + @"""[^>]*/>").Replace(contentTypes, "", 1);

            // Artık kullanılmayan form parçaları ve çizimi paketten çıkarılır.
            zip.GetEntry(formTarget)?.Delete();
            // Deleting the old parts here is possible because every copy was made from strings
            // read earlier.
            if (templateRels is not null) zip.GetEntry(formRels)?.Delete();
            if (drawingPath is not null) { zip.GetEntry(drawingPath)?.Delete(); zip.GetEntry(Regex.Replace(drawingPath, "drawings/(.*)$", "drawings/_rels/$1.rels"))?.Delete(); }

            // Dolgu renkleri: ön plan tema rengi 0'a, arka plan otomatiğe çekilir.
            var styles = TryRead(zip, "xl/styles.xml");
            if (styles is not null)
            {
                // Only the first fills block is changed. Every fgColor in it becomes theme 0 and
                // every bgColor becomes indexed 64, with or without the x: prefix.
                styles = new Regex(@"(<(?:x:)?fills[^>]*>)([\s\S]*?)(</(?:x:)?fills>)").Replace(styles, m =>
                    m.Groups[1].Value + Regex.Replace(Regex.Replace(m.Groups[2].Value, @"<((?:x:)?)fgColor [^>]*/>", "<$1fgColor theme=\"0\" />"),
                        @"<((?:x:)?)bgColor [^>]*/>", "<$1bgColor indexed=\"64\" />") + m.Groups[3].Value, 1);

                // AM7 (ay) hücresinin sayı biçimi mm/yy yapılır.
                const int monthFormatId = 165;                         // mm/yy
                // The style index is read from the template form XML, and it is found only when s
                // directly follows r.
                var amStyleMatch = Regex.Match(formXml, @"<x:c r=""AM7"" s=""(\d+)""");
                if (amStyleMatch.Success)
                {
                    var amStyle = int.Parse(amStyleMatch.Groups[1].Value, CultureInfo.InvariantCulture);
                    // If numFmtId="165" already appears anywhere in styles, no format is added and
                    // the existing one is used.
                    if (!styles.Contains($"numFmtId=\"{monthFormatId}\""))
                    {
                        // An existing numFmts gets its count raised by one and the new format
                        // inserted first. Otherwise a new numFmts is placed right after the
                        // styleSheet opening tag.
                        if (Regex.IsMatch(styles, @"<x:numFmts[^>]*>"))
                            styles = new Regex(@"<x:numFmts count=""(\d+)""([^>]*)>").Replace(styles,
                                m => "<x:numFmts count=\"" + (int.Parse(m.Groups[1].Value, CultureInfo.InvariantCulture) + 1) + "\"" + m.Groups[2].Value + $"><x:numFmt numFmtId=\"{monthFormatId}\" formatCode=\"mm\\/yy\" />", 1);
                        else styles = new Regex(@"(<x:styleSheet[^>]*>)").Replace(styles, $"$1<x:numFmts count=\"1\"><x:numFmt numFmtId=\"{monthFormatId}\" formatCode=\"mm\\/yy\" /></x:numFmts>", 1);
                    }
                    styles = new Regex(@"(<x:cellXfs[^>]*>)([\s\S]*?)(</x:cellXfs>)").Replace(styles, m =>
                    {
                        var i = -1;
                        // xf elements in cellXfs are counted from 0, so the one whose position
                        // equals AM7's s value gets numFmtId 165. An xf with no numFmtId attribute
                        // is left as it is.
                        var body = Regex.Replace(m.Groups[2].Value, @"<x:xf [^>]*?(?:/>|>[\s\S]*?</x:xf>)",
                            xf => ++i == amStyle ? Regex.Replace(xf.Value, @"numFmtId=""\d+""", $"numFmtId=\"{monthFormatId}\"") : xf.Value);
                        return m.Groups[1].Value + body + m.Groups[3].Value;
                    }, 1);
                }
                Write(zip, "xl/styles.xml", styles);
            }

            // These three parts are written last, after every sheet copy and deletion, and before
            // the archive is disposed.
            Write(zip, "xl/workbook.xml", workbook);
            Write(zip, "xl/_rels/workbook.xml.rels", relationships);
            Write(zip, "[Content_Types].xml", contentTypes);
        }
        return memory.ToArray();
    }
}
