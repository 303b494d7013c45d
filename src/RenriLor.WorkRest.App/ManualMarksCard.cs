using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Data;
using System.Windows.Media;
using RenriLor.WorkRest.Core;
using RenriLor.WorkRest.Infrastructure;

namespace RenriLor.WorkRest.App;

/// <summary>One piece of the work — a contiguous run of one code — marked by hand on the hour table.</summary>
/// <param name="Day">The day its log is opened on.</param><param name="Date">dd.MM.yyyy, displayed.</param>
/// <param name="Time">The hours it spans.</param><param name="Kind">Manoeuvre / Drill / Bunkering.</param>
/// <param name="Crew">Who it was marked on.</param>
public sealed record ManualMarkRow(DateOnly Day, string Date, string Time, string Kind, string Crew);

/// <summary>The manoeuvre / drill / bunkering list, collected from the marks on each
/// crewman's hour table.</summary>
/// <remarks>Each contiguous run of one code is one row, not one per slot. A day without
/// marks adds nothing.</remarks>
public sealed class ManualMarksCard : Border
{
    private static readonly CultureInfo Tr = CultureInfo.GetCultureInfo("tr-TR");
    /// <summary>Collects the marks for <paramref name="year"/>/<paramref name="month"/> and redraws.</summary>
    public async Task RefreshAsync(int year, int month)
    {
        // Grid and empty text are assigned only after all crew and logs are read. Any failure
        // other than out-of-memory leaves the previous list on screen and shows the message.
        try
        {
            // A month outside 1–12 throws here. The catch below turns that into a status message.
            var from = new DateOnly(year, month, 1);
            // This is the month's last day, e.g. 1 Feb 2025 → 1 Mar 2025 → 28 Feb 2025.
            var to = from.AddMonths(1).AddDays(-1);
            var rows = new List<(DateOnly day, int start, ManualMarkRow row)>();
            foreach (var person in await crew.ListAsync())
                foreach (var log in await logs.ListAsync(person.Id, from, to))
                    foreach (var (code, start, end) in WorkEvents.Runs(log.Slots))
                        rows.Add((log.Day, start, new ManualMarkRow(log.Day, log.Day.ToString("dd.MM.yyyy", Tr),
                            WorkEvents.SlotTime(start) + " – " + WorkEvents.SlotTime(end), WorkEvent.Name(code), person.Name + " · " + person.Rank)));
            // Rows are collected crew member by crew member, so without this sort they would group
            // by person. Ordering uses the day and the start slot index, not the Time text. LINQ
            // OrderBy is stable, so runs on the same day and slot keep the crew list's order.
            var items = rows.OrderBy(r => r.day).ThenBy(r => r.start).Select(r => r.row).ToList();
            grid.ItemsSource = items;
            // Exactly one of the grid and the empty text is visible.
            grid.Visibility = items.Count == 0 ? Visibility.Collapsed : Visibility.Visible;
            empty.Visibility = items.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
            empty.Text = Lang.T($"{Loc.MonthName(month)} {year}: saat tablosunda elle işaretlenmiş manevra, talim veya bunker yok.",
                $"{Loc.MonthName(month)} {year}: no manoeuvre, drill or bunkering marked by hand in the hours table.");
            // Clears an error left by an earlier failed refresh or open.
            status.Text = "";
        }
        catch (Exception ex) when (ex is not OutOfMemoryException) { status.Text = ex.GetBaseException().Message; }
    }

    /// <summary>Opens the chosen row's day on the Day tab — a double-click does the same as the button.</summary>
    private async Task Open()
    {
        // With nothing selected, openDay is not called.
        if (grid.SelectedItem is not ManualMarkRow row) { status.Text = Lang.T("Açmak için listeden bir satır seçin.", "Select a row in the list to open."); return; }
        await openDay(row.Day);
    }
    public ManualMarksCard(ICrewRepository crew, SqliteDailyLogRepository logs, Func<DateOnly, Task> openDay)
    {
        this.crew = crew; this.logs = logs; this.openDay = openDay;
        // A resource reference follows later theme changes, unlike a one-time lookup.
        SetResourceReference(BackgroundProperty, "Surface");
        CornerRadius = new CornerRadius(10); Padding = new Thickness(16);
        Margin = new Thickness(0, 0, 0, 14);
        grid = new DataGrid
        {
            AutoGenerateColumns = false,
            IsReadOnly = true,
            HeadersVisibility = DataGridHeadersVisibility.Column,
            Margin = new Thickness(0, 12, 0, 0),
            MaxHeight = 220,                        // scrolls inside
            BorderThickness = new Thickness(0),
            GridLinesVisibility = DataGridGridLinesVisibility.Horizontal,
            SelectionMode = DataGridSelectionMode.Single,
        };
        ThemeManager.StyleGrid(grid);
        // Each column header stands on a dark bar of its own with light text.
        grid.ColumnHeaderStyle = new Style(typeof(DataGridColumnHeader))
        {
            Setters =
            {
                new Setter(Control.BackgroundProperty, new SolidColorBrush(Color.FromRgb(11, 20, 36))),
                new Setter(Control.ForegroundProperty, new SolidColorBrush(Color.FromRgb(230, 237, 245))),
                new Setter(Control.PaddingProperty, new Thickness(8, 6, 8, 6)),
            },
        };
        Column(Lang.T("Tarih", "Date"), nameof(ManualMarkRow.Date), new DataGridLength(110));
        Column(Lang.T("Saat", "Time"), nameof(ManualMarkRow.Time), new DataGridLength(130));
        Column(Lang.T("Tür", "Kind"), nameof(ManualMarkRow.Kind), new DataGridLength(150));
        Column(Lang.T("Personel", "Crew"), nameof(ManualMarkRow.Crew), new DataGridLength(1, DataGridLengthUnitType.Star));
        // A double-click opens that day, same as the button below.
        grid.MouseDoubleClick += async (_, _) => await Open();
        empty = new TextBlock { Opacity = 0.8, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 8, 0, 0) };
        var open = new Button { Content = Lang.T("Tabloda aç", "Open on the table"), Margin = new Thickness(0, 8, 0, 0), Padding = new Thickness(14, 8, 14, 8), HorizontalAlignment = HorizontalAlignment.Left };
        open.Click += async (_, _) => await Open();
        status = ThemeManager.StatusText();

        var panel = new StackPanel();
        panel.Children.Add(new TextBlock { Text = Lang.T("Saat tablosunda elle işaretlenen manevra / talim / bunker", "Manoeuvres / drills / bunkering marked by hand"), FontSize = 18, FontWeight = FontWeights.SemiBold });
        panel.Children.Add(grid);
        panel.Children.Add(empty);
        panel.Children.Add(open);
        panel.Children.Add(status);
        panel.Children.Add(new TextBlock
        {
            Opacity = 0.8,
            TextWrapping = TextWrapping.Wrap,
            Margin = new Thickness(0, 8, 0, 0),
            Text = "Bu liste saat tablosunda fırçayla işaretlenen kayıtlardan kendiliğinden oluşur; düzeltmek için tabloda açın. Bütün personele aynı saatte uygulanacak olaylar için yukarıdaki \"+ Olay ekle\"yi kullanın.",
        });

        Child = panel;
    }

    private readonly ICrewRepository crew;
    private readonly SqliteDailyLogRepository logs;
    private readonly Func<DateOnly, Task> openDay;
    private readonly DataGrid grid;
    private readonly TextBlock empty;
    private readonly TextBlock status;

    /// <summary>
    /// Bindings go by property name. The callers use nameof, so renaming a ManualMarkRow member
    /// keeps them in step.
    /// </summary>
    private void Column(string header, string binding, DataGridLength width) =>
        grid.Columns.Add(new DataGridTextColumn { Header = header, Binding = new Binding(binding), Width = width });

}
