using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using RenriLor.WorkRest.Core;
using RenriLor.WorkRest.Infrastructure;
using Microsoft.Win32;

namespace RenriLor.WorkRest.App;

/// <summary>
/// The form wizard: an HR user opens the original file and says where the grid lives and which
/// symbol means what — no code edits. It lays down the coordinates, shows its reading of the first
/// day for confirmation, and saves a profile once every symbol has been assigned one of the closed codes.
/// </summary>
public partial class WizardWindow : Window
{
    private static readonly string[] CodeChoices = ["X", ".", "M", "D", "B", "?"];

    private string? filePath;
    private string? fingerprint;
    private readonly ObservableCollection<SymbolRow> symbols = [];
    private List<string> sample = [];
    // The wizard never saves a profile it has not first read a day with: the preview must have
    // run and succeeded, and no field may have changed since (every change clears the flag).
    private bool previewed;
    private int step = 1;

    public WizardWindow()
    {
        InitializeComponent();
        SymbolGrid.ItemsSource = symbols;
        CodeColumn.ItemsSource = CodeChoices;
        BlankPicker.ItemsSource = new[] { "?", "." };
        BlankPicker.SelectedIndex = 0;
        ShowStep(1);
    }

    private void PickFile(object sender, RoutedEventArgs e)
    {
        var dialog = new OpenFileDialog { Filter = "Excel (*.xlsx)|*.xlsx", Title = "Form dosyasını seç" };
        if (dialog.ShowDialog(this) != true) return;
        try
        {
            filePath = dialog.FileName;
            // Taken when the file is picked and stored in the profile; a later edit to the file is
            // not reflected until it is picked again.
            fingerprint = ExcelFormScanner.Fingerprint(filePath);
            FilePathText.Text = filePath;
            SheetPicker.ItemsSource = ExcelFormScanner.Sheets(filePath);
            SheetPicker.SelectedIndex = 0;
            StatusText.Text = "Form okundu. Izgarayı kontrol edip ilerleyin.";
        }
        catch (Exception error)
        {
            StatusText.Text = error.Message;
        }
    }

    private void Next(object sender, RoutedEventArgs e)
    {
        try
        {
            if (step == 1)
            {
                if (filePath is null) throw new InvalidOperationException("Önce bir form seçin.");
                var probe = BuildGrid();
                var merged = ExcelFormScanner.MergedArea(filePath, probe.Sheet, probe.FirstDayRow, probe.FirstSlotColumn);
                // A merged area that starts left of the typed column means the grid would be read
                // from the middle of a box, shifting every slot.
                if (merged is { } area && area.FirstColumn != probe.FirstSlotColumn)
                    throw new InvalidOperationException(
                        $"{ColumnLetter(probe.FirstSlotColumn)} sütunu, birleşik {area.Address} alanının ortasında. " +
                        $"00-01 saat kutusunun başladığı sütunu yazın (bu alan {ColumnLetter(area.FirstColumn)} sütunundan başlıyor; ENG 06-02 formunda saatler F sütunundan başlar).");
                // An unmerged cell counts as one column; anything wider than 4 is rejected as not
                // being an hour box.
                var sampleColumnsPerCell = merged?.Columns ?? 1;
                if (sampleColumnsPerCell > 4)
                    throw new InvalidOperationException(
                        $"{ColumnLetter(probe.FirstSlotColumn)}{probe.FirstDayRow} hücresi {sampleColumnsPerCell} sütun genişliğinde; bu bir saat kutusu gibi görünmüyor. 00-01 saat kutusunun sütununu kontrol edin.");

                // The merged width read from the sheet overrides whatever the operator typed for
                // columns per box.
                ColumnsPerCellBox.Text = sampleColumnsPerCell.ToString(CultureInfo.InvariantCulture);
                string note = "";
                if (sampleColumnsPerCell > 1 && probe.Granularity == GridGranularity.HalfHour)
                {
                    // Merged boxes mean an hour-granularity sheet: switch the picker to hours; the
                    // sample read below still decides, over the corrected coordinates.
                    GranularityPicker.SelectedIndex = 1;
                    note = " Kutular birleşik olduğu için hücre ölçüsü \"Saat\" yapıldı.";
                }

                // Built again rather than reusing the probe, because the granularity picker and
                // the columns-per-box box may have just been changed above.
                var grid = BuildGrid();
                ReadSample(grid, filePath);
                MergeSampleSymbols();
                // A new sample makes any earlier preview stale.
                previewed = false;
                ShowStep(2);
                StatusText.Text = $"Örnek gün okundu: {sample.Count} saat kutusu.{note}";
            }
            else if (step == 2)
            {
                // The flag drops on any edit or on Back, so leaving step 2 always needs a preview
                // run since the last change.
                if (!previewed) throw new InvalidOperationException("İlerlemeden önce önizlemeyi çalıştırın.");
                ShowStep(3);
            }
        }
        catch (Exception error)
        {
            StatusText.Text = error.Message;
        }
    }

    private void Back(object sender, RoutedEventArgs e)
    {
        if (step > 1)
        {
            // Leaving a step hides the preview button: clear the flag there, not only on the
            // fields it watches — otherwise an old green preview follows the wizard back to step 1.
            previewed = false;
            ShowStep(step - 1);
        }
    }

    private void AddSymbol(object sender, RoutedEventArgs e)
    {
        symbols.Add(new SymbolRow());
        // A new row adds a rule, and a rule without a code fails the next build, so the old
        // preview no longer holds.
        previewed = false;
    }

    private void PreviewDay(object sender, RoutedEventArgs e)
    {
        try
        {
            // Preview runs the exact classification the save would, over the operator's first day.
            FormProfile draft = BuildProfile("Önizleme", "preview");
            // The profile built here always holds exactly one grid.
            var (slots, diagnostics) = SlotDecoder.DecodeDay(draft, draft.Grids[0], sample);
            PreviewText.Text = FormatSlots(slots) + (diagnostics.Count == 0 ? "" : "\n\n" + string.Join("\n", diagnostics));
            previewed = true;
            StatusText.Text = "Önizleme hazır. Doğruysa ileri gidin.";
        }
        catch (Exception error)
        {
            previewed = false;
            StatusText.Text = error.Message;
        }
    }

    private void Save(object sender, RoutedEventArgs e)
    {
        try
        {
            // The save button is only visible once the preview has run and settled, and the preview
            // flag drops the moment the operator changes anything. This check is the belt to that.
            if (!previewed) throw new InvalidOperationException("Kaydetmeden önce önizlemeyi çalıştırın.");
            string name = ProfileNameBox.Text.Trim();
            if (name.Length == 0) throw new InvalidOperationException("Profil adı boş olamaz.");
            var dialog = new SaveFileDialog { Filter = "RenriLor form profili (*.json)|*.json", FileName = name + ".json" };
            if (dialog.ShowDialog(this) != true) return;
            // Each save gets a fresh id (32 hex digits, no hyphens), so saving twice yields two
            // distinct profiles.
            FormProfile profile = BuildProfile(name, Guid.NewGuid().ToString("N"));
            FormProfileStore.Save(dialog.FileName, profile);
            StatusText.Text = "Profil kaydedildi: " + dialog.FileName;
        }
        catch (Exception error)
        {
            StatusText.Text = error.Message;
        }
    }

    // Empty boxes become null; anything else must be a cell address.
    private static string? Cell(string text)
    {
        string trimmed = text.Trim().ToUpperInvariant();
        if (trimmed.Length == 0) return null;
        // One to three column letters, then a row number of at most seven digits with no leading
        // zero, so "A0" and "A01" are refused.
        if (!System.Text.RegularExpressions.Regex.IsMatch(trimmed, "^[A-Z]{1,3}[1-9][0-9]{0,6}$"))
            throw new InvalidOperationException($"'{text}' geçerli bir hücre adresi değil (ör. A14).");
        return trimmed;
    }

    // Any edit invalidates an earlier preview: the half-hour symbol, a symbols-grid cell edit,
    // and the blank-cell choice.
    private void ResetPreviewText(object sender, TextChangedEventArgs e) { previewed = false; }
    private void ResetPreviewCell(object sender, DataGridCellEditEndingEventArgs e) { previewed = false; }
    private void ResetPreviewSelection(object sender, SelectionChangedEventArgs e) { previewed = false; }

    private void ShowStep(int target)
    {
        step = target;
        Step1.Visibility = target == 1 ? Visibility.Visible : Visibility.Collapsed;
        Step2.Visibility = target == 2 ? Visibility.Visible : Visibility.Collapsed;
        Step3.Visibility = target == 3 ? Visibility.Visible : Visibility.Collapsed;
        BackButton.Visibility = target > 1 ? Visibility.Visible : Visibility.Collapsed;
        NextButton.Visibility = target < 3 ? Visibility.Visible : Visibility.Collapsed;
        SaveButton.Visibility = target == 3 ? Visibility.Visible : Visibility.Collapsed;
    }

    private GridProfile BuildGrid()
    {
        var sheet = SheetPicker.SelectedItem as string ?? throw new InvalidOperationException("Bir sayfa seçin.");
        GridGranularity granularity = GranularityPicker.SelectedIndex == 0 ? GridGranularity.HalfHour : GridGranularity.Hour;
        return new GridProfile(
            sheet,
            ParsePositive(FirstRowBox.Text, "İlk gün satırı"),
            ParsePositive(DayCountBox.Text, "Gün sayısı"),
            ParseColumn(FirstColumnBox.Text),
            granularity,
            ParsePositive(ColumnsPerCellBox.Text, "Bir hücre kaç sütun"));
    }

    // A preview needs one real day from the sheet, under the operator's coordinates, one cell per
    // decoded slot. Hitting a formula within that span is a coordinate problem, and the message
    // says which cell.
    private void ReadSample(GridProfile grid, string path)
    {
        int slots = grid.Granularity == GridGranularity.HalfHour ? DayConverter.SlotCount : 24;
        // Example: half-hour grid, first column 6, one column per box gives 6 + 48 − 1 = 53, so
        // the range ends at BA.
        int lastColumn = grid.FirstSlotColumn + slots * grid.ColumnsPerCell - 1;
        string range = $"{ColumnLetter(grid.FirstSlotColumn)}{grid.FirstDayRow}:{ColumnLetter(lastColumn)}{grid.FirstDayRow}";
        // Keeps only the first column of each box. For example, with an hour grid starting at F
        // (6) and 2 columns per box, the range runs F:BA (48 columns) and indices 0, 2, 4… leave
        // 24 cells, one per slot.
        var cells = ExcelFormScanner.ReadRange(path, grid.Sheet, range).Where((_, i) => i % grid.ColumnsPerCell == 0).ToList();
        ScannedCell? stray = cells.FirstOrDefault(c => c.HasFormula);
        sample = stray is null
            ? cells.Select(c => c.Text).ToList()
            : throw new InvalidOperationException(
                $"Izgara {stray.Address} formül hücresine taşıyor; saat kutuları bundan önce bitmeli. Hücre ölçüsünü (yarım saat / saat) ve ilk sütunu kontrol edin.");
    }

    // The symbols the sheet seems to use, merged into the mappings the operator has already made —
    // never cleared: revisiting step 2 after going back must not throw their work away. A name that
    // stopped appearing stays too; HR will choose to remove it if it only came from a wrong grid.
    private void MergeSampleSymbols()
    {
        // Rows with a blank symbol are dropped, and rows repeating a symbol case-insensitively
        // collapse to the first one. The later duplicates are not carried into the rebuilt list.
        var existing = symbols.Where(r => !string.IsNullOrWhiteSpace(r.Symbol))
            .GroupBy(r => r.Symbol.Trim(), StringComparer.OrdinalIgnoreCase)
            .ToDictionary(g => g.Key, g => g.First(), StringComparer.OrdinalIgnoreCase);
        var found = sample.Where(s => !string.IsNullOrWhiteSpace(s)).Select(s => s.Trim()).Distinct(StringComparer.OrdinalIgnoreCase).ToList();
        var merged = new List<SymbolRow>();
        foreach (string symbol in found)
            merged.Add(existing.TryGetValue(symbol, out SymbolRow? kept) ? kept : new SymbolRow { Symbol = symbol, Code = Guess(symbol) });
        foreach (var old in existing.Values)
            if (!found.Any(f => string.Equals(f, old.Symbol.Trim(), StringComparison.OrdinalIgnoreCase))) merged.Add(old);
        // Rebuilt through Clear/Add on the same collection, so the bound grid stays attached to
        // it.
        symbols.Clear();
        foreach (var row in merged) symbols.Add(row);
    }

    private FormProfile BuildProfile(string name, string id)
    {
        var grid = BuildGrid();
        var rules = new List<SymbolRule>();
        foreach (var row in symbols)
        {
            if (string.IsNullOrEmpty(row.Code)) throw new InvalidOperationException($"'{row.Symbol}' için iç kod seçin.");
            // Only the first character of the code is kept; every choice in CodeChoices is a
            // single character.
            rules.Add(new SymbolRule(row.Symbol.Trim(), row.Code[0], row.Label.Trim()));
        }

        // The blank picker only offers "?" and ".", so the first character is the whole choice.
        char blank = ((string)BlankPicker.SelectedItem)[0];
        string half = HalfSymbolBox.Text.Trim();
        var header = new FormHeader(Cell(FirstDateCellBox.Text), Cell(NameCellBox.Text), Cell(RankCellBox.Text), Cell(PeriodCellBox.Text), "MM/yy");
        var profile = new FormProfile(
            id, name, fingerprint ?? "", [grid], rules, blank, true,
            half.Length == 0 ? null : half,
            header == new FormHeader(null, null, null, null, "MM/yy") ? null : header);
        SymbolMapping.Validate(profile);
        return profile;
    }

    // A first guess at the internal code; the operator confirms every row before saving.
    private static string Guess(string text)
    {
        // Unknown symbols get an empty code, and the profile build then refuses to continue until
        // the operator picks one.
        return text.ToLowerInvariant() switch
        {
            "x" or "w" => "X",
            "r" => ".",
            "m" => "M",
            "d" => "D",
            "b" => "B",
            _ => "",
        };
    }

    // Hours and slots, aligned across two rows — compare it with the printed grid.
    private static string FormatSlots(string slots)
    {
        // Reads two characters per hour, so the decoded day must hold at least 48 characters. For
        // example, hour 7 shows slots 14 and 15.
        string[] hours = Enumerable.Range(0, 24).Select(h => $"{h:00}:{slots[2 * h]}{slots[2 * h + 1]}").ToArray();
        return string.Join("  ", hours[..12]) + "\n" + string.Join("  ", hours[12..]);
    }

    private static string ColumnLetter(int number)
    {
        string letters = "";
        while (number > 0)
        {
            // Bijective base 26 with no zero digit: 26 gives "Z", 27 gives "AA" and 52 gives "AZ".
            // Zero or a negative number gives an empty string.
            int rem = (number - 1) % 26;
            letters = (char)('A' + rem) + letters;
            number = (number - 1) / 26;
        }
        return letters;
    }

    private static int ParseColumn(string text)
    {
        string t = text.Trim().ToUpperInvariant();
        if (t.Length is >= 1 and <= 3 && t.All(ch => ch is >= 'A' and <= 'Z'))
            return t.Aggregate(0, (n, ch) => n * 26 + (ch - 'A' + 1));
        return ParsePositive(t, "İlk saat hücresinin sütunu (harf veya sayı, ör. F ya da 6)");
    }

    private static int ParsePositive(string text, string label)
    {
        // NumberStyles.None rejects signs, separators and inner spaces, so "-3", "+3" and "1,000"
        // all fail. Zero fails the range check.
        if (!int.TryParse(text.Trim(), NumberStyles.None, CultureInfo.InvariantCulture, out int value) || value < 1)
            throw new InvalidOperationException(label + " 1 veya daha büyük bir sayı olmalı.");
        return value;
    }
}
