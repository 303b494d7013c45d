/*
 * Shows the work events that start in a chosen month and year in a read-only WPF grid, with
 * buttons to add, edit and delete them. Changing the month or year combo box calls RefreshAsync,
 * which loads all crew and all events, keeps those whose start falls in that month, and turns each
 * into an EventRow for display. Adding and editing go through an EventWindow dialog that receives
 * the same repositories. After a dialog reports success, or a confirmed delete, the list is
 * reloaded and the Changed event is awaited. Repository errors end up as text in the status line
 * instead of escaping.
 */
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Data;
using System.Windows.Media;
using RenriLor.WorkRest.Core;
using RenriLor.WorkRest.Infrastructure;

namespace RenriLor.WorkRest.App;

/// <summary>Row shown in the events list.</summary>
public sealed record EventRow(WorkEvent Event, string Date, string Time, string Kind, string Crew, string Note);

/// <summary>Work events card: filter by month, list, add/edit/delete.
/// Browses <see cref="IWorkEventRepository"/>.</summary>
public sealed class EventsCard : Border
{
    private readonly ICrewRepository crew;
    private readonly IScheduleRepository schedules;
    private readonly SqliteDailyLogRepository logs;
    private readonly IWorkEventRepository events;
    private readonly ComboBox month = new() { Width = 140 };
    private readonly ComboBox year = new() { Width = 80, Margin = new Thickness(8, 0, 0, 0) };
    private readonly DataGrid grid;
    private readonly TextBlock empty = new() { Text = "Bu ay olay yok.", Margin = new Thickness(0, 8, 0, 0), Opacity = 0.8 };
    private readonly TextBlock status = ThemeManager.StatusText();
    /// <summary>
    /// Becomes true only as the constructor's last step, so the selection handlers do no refresh
    /// until the grid and status line are built.
    /// </summary>
    private bool ready;

    public EventsCard(ICrewRepository crew, IScheduleRepository schedules, SqliteDailyLogRepository logs,
        IWorkEventRepository events)
    {
        this.crew = crew;
        this.schedules = schedules;
        this.logs = logs;
        this.events = events;

        SetResourceReference(BackgroundProperty, "Surface");
        CornerRadius = new CornerRadius(10);
        Padding = new Thickness(16);
        Margin = new Thickness(0, 0, 0, 14);

        month.DisplayMemberPath = "Name";
        month.ItemsSource = Loc.Months;
        // Loc.Months is taken to be in calendar order, so index 0 is month 1; the Month property
        // adds the 1 back.
        month.SelectedIndex = DateTime.Today.Month - 1;
        // Five years, from three years back to one year ahead of the current year, with the
        // current year selected.
        year.ItemsSource = Enumerable.Range(DateTime.Today.Year - 3, 5).ToList();
        year.SelectedItem = DateTime.Today.Year;
        // The list is reloaded first and only then is PeriodChanged raised, so listeners receive
        // the new Year and Month after the grid shows them.
        month.SelectionChanged += async (_, _) => { if (ready) { await RefreshAsync(); if (PeriodChanged is not null) await PeriodChanged(Year, Month); } };
        year.SelectionChanged += async (_, _) => { if (ready) { await RefreshAsync(); if (PeriodChanged is not null) await PeriodChanged(Year, Month); } };

        var add = new Button { Content = "+ Olay ekle", Background = new SolidColorBrush(Color.FromRgb(0x1B, 0x7A, 0x3D)), Margin = new Thickness(12, 0, 0, 0), Padding = new Thickness(14, 8, 14, 8) };
        add.Click += async (_, _) => await Edit(null);

        // Local helper that adds a text column bound to an EventRow property; it uses grid, so it
        // is only called after grid is assigned below.
        void Col(string h, string p, DataGridLength w) => grid.Columns.Add(new DataGridTextColumn
        {
            Header = h, Binding = new Binding(p), Width = w,
        });

        var filter = new StackPanel { Orientation = Orientation.Horizontal };
        filter.Children.Add(month);
        filter.Children.Add(year);
        filter.Children.Add(add);
        var head = new DockPanel();
        DockPanel.SetDock(filter, Dock.Right);
        head.Children.Add(filter);
        head.Children.Add(new TextBlock { Text = "Olaylar (manevra, talim, bunker, ek çalışma)", FontSize = 18, FontWeight = FontWeights.SemiBold,
            VerticalAlignment = VerticalAlignment.Center });

        grid = new DataGrid
        {
            AutoGenerateColumns = false, IsReadOnly = true,
            HeadersVisibility = DataGridHeadersVisibility.Column,
            Margin = new Thickness(0, 12, 0, 0), MaxHeight = 260,
            BorderThickness = new Thickness(0), GridLinesVisibility = DataGridGridLinesVisibility.Horizontal,
            SelectionMode = DataGridSelectionMode.Single,
        };
        ThemeManager.StyleGrid(grid);
        // Assigned after ThemeManager.StyleGrid, so these fixed header colours and padding are the
        // header style the grid ends up with.
        var hdr = new Style(typeof(DataGridColumnHeader));
        hdr.Setters.Add(new Setter(BackgroundProperty, new SolidColorBrush(Color.FromRgb(0x0B, 0x14, 0x24))));
        hdr.Setters.Add(new Setter(Control.ForegroundProperty, new SolidColorBrush(Color.FromRgb(0xE6, 0xED, 0xF5))));
        hdr.Setters.Add(new Setter(PaddingProperty, new Thickness(8, 6, 8, 6)));
        grid.ColumnHeaderStyle = hdr;
        Col("Tarih", "Date", new DataGridLength(110));
        Col("Saat", "Time", new DataGridLength(130));
        Col("Tür", "Kind", new DataGridLength(150));
        Col("Personel", "Crew", new DataGridLength(1, DataGridLengthUnitType.Star));
        Col("Not", "Note", new DataGridLength(180));
        // A double-click with no row selected does nothing.
        grid.MouseDoubleClick += async (_, _) => { if (grid.SelectedItem is EventRow r) await Edit(r.Event); };

        var edit = new Button { Content = "Düzenle", Margin = new Thickness(0, 8, 8, 0), Padding = new Thickness(14, 8, 14, 8) };
        edit.Click += async (_, _) =>
        {
            if (grid.SelectedItem is EventRow r) await Edit(r.Event);
            else status.Text = Lang.T("Düzenlemek için listeden bir olay seçin.", "Select an event in the list to edit.");
        };
        var del = new Button { Content = "Sil", Margin = new Thickness(0, 8, 0, 0), Padding = new Thickness(14, 8, 14, 8),
            Background = new SolidColorBrush(Color.FromRgb(0x5A, 0x24, 0x24)) };
        del.Click += async (_, _) => await Delete();
        var buttons = new StackPanel { Orientation = Orientation.Horizontal };
        buttons.Children.Add(edit);
        buttons.Children.Add(del);

        var panel = new StackPanel();
        panel.Children.Add(head);
        panel.Children.Add(grid);
        panel.Children.Add(empty);
        panel.Children.Add(buttons);
        panel.Children.Add(status);
        panel.Children.Add(new TextBlock
        {
            Text = "Olaylar vardiya ve gemi durumundan dolan günlere işlenir. Saat tablosunda elle düzenlenmiş günler olaydan etkilenmez.",
            Opacity = 0.8, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 8, 0, 0),
        });
        Child = panel;
        ready = true;
    }

    /// <summary>Raised after an add/edit/delete.</summary>
    public event Func<Task>? Changed;

    /// <summary>Raised whenever the viewed month or year changes.</summary>
    public event Func<int, int, Task>? PeriodChanged;

    /// <summary>
    /// Unboxes the selected year, so a year must be selected.
    /// </summary>
    public int Year => (int)year.SelectedItem;
    public int Month => month.SelectedIndex + 1;

    public async Task RefreshAsync()
    {
        try
        {
            // The period is read from the combo boxes at call time, not from stored fields.
            int y = (int)year.SelectedItem, m = month.SelectedIndex + 1;
            IReadOnlyList<CrewMember> people = await crew.ListAsync();
            // Crew ids must be unique, since ToDictionary throws on a duplicate; that exception
            // lands in the catch below.
            Dictionary<Guid, CrewMember> byId = people.ToDictionary(c => c.Id);
            // An event is listed only in the month it starts; one running from 22:00 to 06:00 the
            // next day shows "22:00 – 06:00 (+1)". The crew column reads "All crew" when the event
            // has as many crew ids as there are crew members, compared by count only, and there
            // are at least two; otherwise it lists ranks, with "?" for ids no longer in the crew
            // list.
            List<EventRow> rows = (await events.ListAsync())
                .Where(e => e.From.Year == y && e.From.Month == m).OrderBy(e => e.From)
                .Select(e => new EventRow(e, e.From.ToString("dd.MM.yyyy", Tr),
                    $"{e.From:HH:mm} – {e.To:HH:mm}" + (e.To.Date > e.From.Date ? " (+1)" : ""),
                    WorkEvent.Name(e.Code),
                    e.Crew.Count == byId.Count && byId.Count > 1 ? Lang.T("Tüm personel", "All crew")
                        : string.Join(", ", e.Crew.Select(id => byId.TryGetValue(id, out CrewMember? c) ? c.Rank : "?")),
                    e.Note))
                .ToList();
            grid.ItemsSource = rows;
            // Either the grid or the empty-month message is shown, never both.
            grid.Visibility = rows.Count == 0 ? Visibility.Collapsed : Visibility.Visible;
            empty.Visibility = rows.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
        }
        catch (Exception ex) when (ex is not OutOfMemoryException)
        {
            // Only the innermost exception's message is shown; OutOfMemoryException is not caught
            // and propagates.
            status.Text = ex.GetBaseException().Message;
        }
    }

    /// <summary>
    /// Turkish culture used when writing each event's date as day.month.year.
    /// </summary>
    private static readonly CultureInfo Tr = CultureInfo.GetCultureInfo("tr-TR");

    private async Task Edit(WorkEvent? e)
    {
        // The card saves nothing itself; a dialog result of true is taken to mean the dialog
        // stored the event.
        var dlg = new EventWindow(e, crew, schedules, logs, events) { Owner = Window.GetWindow(this) };
        if (dlg.ShowDialog() != true) return;
        // A notice from the dialog about manually edited days takes the place of the plain saved
        // message.
        status.Text = dlg.ManualDayNotice ?? Lang.T("Olay kaydedildi.", "Event saved.");
        await RefreshAsync();
        // Listeners are awaited only after the list has been reloaded.
        if (Changed is not null) await Changed();
    }

    private async Task Delete()
    {
        // Delete acts on the single selected row only; with no selection it just asks for one.
        if (grid.SelectedItem is not EventRow r)
        {
            status.Text = Lang.T("Silmek için listeden bir olay seçin.", "Select an event in the list to delete.");
            return;
        }
        // The prompt repeats the row's date, time and kind; any answer other than Yes cancels
        // without touching the repository.
        if (MessageBox.Show(Window.GetWindow(this), Lang.T($"{r.Date} {r.Time} {r.Kind} olayı silinsin mi?", $"Delete the event {r.Date} {r.Time} {r.Kind}?"),
                Lang.T("Olay", "Event"), MessageBoxButton.YesNo, MessageBoxImage.Warning) != MessageBoxResult.Yes)
            return;
        try
        {
            // Deletes by the event's Id; if this throws, the list is not reloaded, Changed is not
            // raised, and only the message appears.
            await events.DeleteAsync(r.Event.Id);
            status.Text = Lang.T("Olay silindi.", "Event deleted.");
            await RefreshAsync();
            if (Changed is not null) await Changed();
        }
        catch (Exception ex) when (ex is not OutOfMemoryException)
        {
            status.Text = ex.GetBaseException().Message;
        }
    }
}
