/*
 * A WPF card where the user enters or imports each crew member's rest hours for the six days
 * before a chosen start month. The constructor builds the layout and the month and year pickers,
 * but the grid stays empty until RefreshAsync runs. RefreshAsync fills the grid with one text box
 * per person and day, prefilled from stored values and registered in boxes. Save reads back every
 * box, while ReadForm imports an .xlsx form, asks for confirmation, saves the matches and moves
 * the pickers to the month after the read days. Both save paths await Changed afterwards.
 */
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using RenriLor.WorkRest.Core;
using RenriLor.WorkRest.Infrastructure;

using Microsoft.Win32;

namespace RenriLor.WorkRest.App;

/// <summary>
/// Holds what crew rested in the last six days before the chosen start month, entered by hand or read from last month's form.
/// </summary>
public sealed class PriorRestCard : Border
{
    /// <summary>
    /// Formats the day headers as dd.MM and hours with a comma decimal, so 13.5 shows as "13,5".
    /// </summary>
    private static readonly CultureInfo Tr = CultureInfo.GetCultureInfo("tr-TR");

    private readonly ICrewRepository crew;
    private readonly IPriorRestRepository prior;
    private readonly ComboBox month = new() { Width = 140 };
    private readonly ComboBox year = new() { Width = 80, Margin = new Thickness(8, 0, 0, 0) };
    private readonly Grid table = new() { Margin = new Thickness(0, 10, 0, 0) };
    private readonly TextBlock status = ThemeManager.StatusText();
    /// <summary>
    /// Keyed by crew id and day, and Save reads every entry. It is cleared and refilled on each
    /// refresh, so it always matches the boxes currently in the grid.
    /// </summary>
    private readonly Dictionary<(Guid, DateOnly), TextBox> boxes = [];
    private IReadOnlyList<CrewMember> people = [];
    /// <summary>
    /// Stays false while the constructor sets the initial picker selections, so those changes do
    /// not start a refresh before the card is built. ReadForm also clears it while it moves both
    /// pickers.
    /// </summary>
    private bool ready;

    /// <summary>
    /// Raised after prior rest values were saved.
    /// </summary>
    public event Func<Task>? Changed;

    /// <summary>
    /// Builds the screen.
    /// </summary>
    /// <param name="crew">The crew repository.</param>
    /// <param name="prior">The prior rest repository.</param>
    public PriorRestCard(ICrewRepository crew, IPriorRestRepository prior)
    {
        this.crew = crew;
        this.prior = prior;
        SetResourceReference(BackgroundProperty, "Surface");
        CornerRadius = new CornerRadius(10);
        Padding = new Thickness(16);
        Margin = new Thickness(0, 0, 0, 14);

        month.DisplayMemberPath = nameof(MonthItem.Name);
        month.ItemsSource = Loc.Months;
        // SelectedIndex is zero-based. Start adds one back, so index 0 becomes month 1.
        month.SelectedIndex = DateTime.Today.Month - 1;
        // Covers five years: for current year Y, the list runs from Y-3 through Y+1.
        year.ItemsSource = Enumerable.Range(DateTime.Today.Year - 3, 5).ToList();
        year.SelectedItem = DateTime.Today.Year;
        // Once ready is true, any picker change rebuilds the grid for the new start month.
        month.SelectionChanged += async (_, _) => { if (ready) await RefreshAsync(); };
        year.SelectionChanged += async (_, _) => { if (ready) await RefreshAsync(); };

        Button read = new()
        {
            Content = "📥  Geçen ayın formunu seç",
            Padding = new Thickness(14, 8, 14, 8),
            Margin = new Thickness(12, 0, 0, 0),
        };
        read.Click += async (_, _) => await ReadForm();

        StackPanel choose = new() { Orientation = Orientation.Horizontal };
        choose.Children.Add(new TextBlock
        {
            Text = "Başlangıç ayı",
            VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(0, 0, 8, 0),
            Opacity = 0.8,
        });
        choose.Children.Add(month);
        choose.Children.Add(year);
        choose.Children.Add(read);

        DockPanel head = new();
        // The picker panel is docked right and added first, so the title that follows fills the
        // remaining width on the left.
        DockPanel.SetDock(choose, Dock.Right);
        head.Children.Add(choose);
        head.Children.Add(new TextBlock
        {
            Text = "Önceki ayın son 6 günü",
            FontSize = 18,
            FontWeight = FontWeights.SemiBold,
            VerticalAlignment = VerticalAlignment.Center,
        });

        Button save = new()
        {
            Content = "Kaydet",
            Padding = new Thickness(18, 8, 18, 8),
            Margin = new Thickness(0, 10, 0, 0),
            HorizontalAlignment = HorizontalAlignment.Left,
            Background = new SolidColorBrush(Color.FromRgb(0x1B, 0x7A, 0x3D)),
        };
        save.Click += async (_, _) => await Save();

        StackPanel stack = new();
        stack.Children.Add(head);
        stack.Children.Add(new TextBlock
        {
            Text = "Ay başındaki 7 günlük (77 saat) kontrol için her kişinin önceki ayın son "
                + "6 gününe ihtiyaç var. Geçen ayın doldurulmuş ENG 06-02 dosyasını seçin: uygulama "
                + "her kişinin sayfasındaki işaretlerden dinlenme saatini hesaplar ve isimle eşleştirir. "
                + "Değerler elle de düzeltilebilir. Uygulamayı bir ay kullandıktan sonra buna gerek "
                + "kalmaz; o günler zaten kayıtlıdır.",
            TextWrapping = TextWrapping.Wrap,
            Opacity = 0.8,
            Margin = new Thickness(0, 8, 0, 0),
        });
        stack.Children.Add(table);
        stack.Children.Add(save);
        stack.Children.Add(status);
        Child = stack;
        ready = true;
    }

    /// <summary>
    /// The first day of the selected month. For example, index 0 with year Y gives January 1 of Y.
    /// </summary>
    private DateOnly Start => new((int)year.SelectedItem, month.SelectedIndex + 1, 1);

    /// <summary>
    /// Rebuilds the table.
    /// </summary>
    /// <returns>A task that completes when the view is filled.</returns>
    public async Task RefreshAsync()
    {
        try
        {
            people = await crew.ListAsync();
            // ToDictionary throws if two stored entries share a person and day. The catch below
            // then shows that message in the status line.
            Dictionary<(Guid Person, DateOnly Day), double> stored = (await prior.ListAsync())
                .ToDictionary(p => (p.CrewId, p.Day), p => p.RestHours);
            // The number of day columns, header cells and boxes per row all follow the length of
            // this list.
            IReadOnlyList<DateOnly> days = PriorRest.LastSixBefore(Start);

            // Everything is cleared first; otherwise a second refresh would stack new rows and
            // columns on top of the old ones.
            table.Children.Clear();
            table.RowDefinitions.Clear();
            table.ColumnDefinitions.Clear();
            boxes.Clear();
            // Column 0 holds the names, then each day gets its own column, so grid column c + 1
            // belongs to days[c].
            table.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(240) });
            foreach (DateOnly day in days)
            {
                table.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(86) });
            }

            // Row 0 is the header, which is why crew rows start at 1.
            table.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            Put(new TextBlock { Text = "Personel", FontWeight = FontWeights.SemiBold }, 0, 0);
            for (int i = 0; i < days.Count; i++)
            {
                Put(new TextBlock
                {
                    Text = days[i].ToString("dd.MM", Tr),
                    FontWeight = FontWeights.SemiBold,
                    HorizontalAlignment = HorizontalAlignment.Right,
                }, 0, i + 1);
            }

            int row = 1;
            foreach (CrewMember member in people)
            {
                table.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
                Put(new TextBlock { Text = member.Name + " · " + member.Rank, VerticalAlignment = VerticalAlignment.Center }, row, 0);
                for (int c = 0; c < days.Count; c++)
                {
                    TextBox box = new() { Width = 70, Margin = new Thickness(4, 3, 4, 3), HorizontalContentAlignment = HorizontalAlignment.Right };
                    // A box with no stored value starts empty, and "0.#" shows at most one
                    // decimal.
                    box.Text = stored.TryGetValue((member.Id, days[c]), out double v) ? v.ToString("0.#", Tr) : "";
                    box.ToolTip = Lang.T("Boş bırakılırsa formda 24 saat varsayılır.", "If left empty, the form assumes 24 hours.");
                    // The indexer overwrites, so two members with the same Id would leave only the
                    // last box registered.
                    boxes[(member.Id, days[c])] = box;
                    Put(box, row, c + 1);
                }

                row++;
            }

            // The status line is set here only when there is no crew, so any earlier message
            // otherwise stays visible.
            if (people.Count == 0)
            {
                status.Text = Lang.T("Önce yukarıdan personel ekleyin.", "Add crew above first.");
            }
        }
        catch (Exception ex) when (ex is not OutOfMemoryException)
        {
            // Errors go to the status line instead of propagating out of the event handler;
            // OutOfMemoryException is the only exception let through.
            status.Text = ex.GetBaseException().Message;
        }
    }

    private void Put(UIElement element, int row, int col)
    {
        Grid.SetRow(element, row);
        Grid.SetColumn(element, col);
        table.Children.Add(element);
    }

    /// <summary>
    /// Validates and saves every box in the grid, removes stored entries for empty boxes, and then
    /// notifies Changed subscribers.
    /// </summary>
    private async Task Save()
    {
        try
        {
            List<PriorRest> values = [];
            foreach ((Guid person, DateOnly day, TextBox box) in boxes.Select(p => (p.Key.Item1, p.Key.Item2, p.Value)))
            {
                // Accepts either decimal sign: "13,5" becomes "13.5" before it is parsed with the
                // invariant culture.
                string text = box.Text.Trim().Replace(',', '.');
                if (text.Length == 0)
                {
                    // Deletions happen as the loop runs, while filled values are saved only after
                    // every box passes. An invalid box therefore stops the save but leaves
                    // deletions from earlier boxes in place.
                    await prior.DeleteAsync(person, day);
                    continue;
                }

                // Allows 0 to 24 inclusive in half-hour steps. For example, 13.5 * 2 = 27 has no
                // fraction and passes, while 13.25 * 2 = 26.5 fails.
                if (!double.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out double hours)
                    || hours is < 0 or > 24
                    || hours * 2 % 1 != 0)
                {
                    // Names the offending day. The message reaches the user through the catch
                    // below.
                    throw new InvalidOperationException(Lang.T(
                        $"{day:dd.MM} için 0 ile 24 arasında, yarım saatlik bir değer yazın (ör. 14 veya 13,5).",
                        $"{day:dd.MM}: enter a half-hour value between 0 and 24 (e.g. 14 or 13.5)."));
                }

                values.Add(new PriorRest(person, day, hours));
            }

            // Every valid value goes to the repository in a single call.
            await prior.SaveAsync(values);
            status.Text = Lang.T($"Kaydedildi ({values.Count} değer).", $"Saved ({values.Count} values).");
            if (Changed is not null) await Changed();
        }
        catch (Exception ex) when (ex is not OutOfMemoryException)
        {
            status.Text = ex.GetBaseException().Message;
        }
    }

    private async Task ReadForm()
    {
        // Only .xlsx files are offered.
        OpenFileDialog dialog = new()
        {
            Filter = "Excel (*.xlsx)|*.xlsx",
            Title = Lang.T("Geçen ayın doldurulmuş ENG 06-02 dosyasını seç", "Select last month's filled ENG 06-02 file"),
        };
        // ShowDialog returns a nullable bool, so cancelling or closing the dialog yields false or
        // null and the method ends.
        if (dialog.ShowDialog(Window.GetWindow(this)) != true)
        {
            return;
        }

        try
        {
            // The crew list is reloaded so the form's names are matched against the current list.
            people = await crew.ListAsync();
            PriorReadResult result = PreviousMonthReader.Read(dialog.FileName, people);
            // If nothing matched, there is nothing to save, and the thrown message ends up in the
            // status line.
            if (result.Matches.Count == 0)
            {
                throw new InvalidOperationException(Lang.T(
                    "Formdaki isimlerle eşleşen personel bulunamadı. PERSONEL listesindeki isimleri formdaki gibi yazın.",
                    "No crew matched the names on the form. Write the names in the CREW list as on the form."));
            }

            string label = $"{Loc.MonthName(result.Month)} {result.Year}";
            // The confirmation text shows the read date range and each match's six values. It also
            // lists unmatched entries, using the rank when the name is blank, and warns about
            // anyone whose values are all 24 or more, since that indicates an unfilled form.
            string message = Lang.T(
                $"{label} formundan son 6 gün ({result.Days[0]:dd.MM.yyyy} – {result.Days[^1]:dd.MM.yyyy}) okundu:\n\n",
                $"Last 6 days ({result.Days[0]:dd.MM.yyyy} – {result.Days[^1]:dd.MM.yyyy}) read from the {label} form:\n\n")
                + string.Join("\n", result.Matches.Select(m => "• " + m.Crew.Name + ": "
                    + string.Join(", ", m.Rest.Select(v => v.ToString("0.#", Tr)))))
                + (result.Missing.Count == 0 ? "" : Lang.T("\n\nEşleşmeyen: ", "\n\nNot matched: ")
                    + string.Join(", ", result.Missing.Select(m => string.IsNullOrWhiteSpace(m.Name) ? m.Rank : m.Name))
                    + Lang.T(" (bunlar için formda 24 saat varsayılır; gerekirse elle girin).", " (the form assumes 24 hours for these; enter them by hand if needed)."))
                + (result.Matches.Any(m => m.Rest.All(v => v >= 24))
                    ? Lang.T("\n\nDikkat: ", "\n\nAttention: ") + string.Join(", ",
                        result.Matches.Where(m => m.Rest.All(v => v >= 24)).Select(m => m.Crew.Name))
                        + Lang.T(" için bu 6 günün hepsi formda boş (24 saat dinlenme). Form ay sonuna kadar doldurulmamış olabilir; doğru dosyayı seçtiğinizden emin olun.", ": all 6 days are empty on the form (24 hours rest). It may not be filled to month end; make sure this is the right file.")
                    : "")
                + Lang.T("\n\nKaydedilsin mi?", "\n\nSave?");
            // Nothing is saved unless the user answers Yes.
            if (MessageBox.Show(Window.GetWindow(this), message,
                Lang.T("Geçen ayın formu", "Last month's form"),
                MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes)
            {
                return;
            }

            // The i-th rest value of each match is stored for result.Days[i], so values and days
            // must be in the same order.
            await prior.SaveAsync(result.Matches
                .SelectMany(m => m.Rest.Select((v, i) => new PriorRest(m.Crew.Id, result.Days[i], v)))
                .ToList());

            // select the month that follows the read days
            DateOnly after = result.Days[^1].AddDays(1);
            // Both pickers change here. With ready false, neither change triggers its own refresh;
            // a single RefreshAsync runs below. If the last read day is December 31, after falls
            // in January, so the year also moves forward.
            ready = false;
            year.SelectedItem = after.Year;
            month.SelectedIndex = after.Month - 1;
            ready = true;

            // Rebuilds the grid for the new start month, so the just-saved values appear in their
            // boxes.
            await RefreshAsync();
            status.Text = Lang.T($"Kaydedildi: {result.Matches.Count} kişi, {label}.", $"Saved: {result.Matches.Count} people, {label}.");
            if (Changed is not null) await Changed();
        }
        catch (Exception ex) when (ex is not OutOfMemoryException)
        {
            // The prefix marks the failure as coming from the import, which also covers the
            // no-match case above.
            status.Text = Lang.T("Excel okunamadı: ", "Excel could not be read: ") + ex.GetBaseException().Message;
        }
    }
}
