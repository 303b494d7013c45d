/*
 * Shows a month of crew rest-hour compliance for review and stores the crew's explanations for
 * flagged days. A load reads the explanations and the crew logs for the chosen month. It then
 * summarizes each crew member with ComplianceReview.Summarize and fills a summary grid and three
 * lists: open violations, open warnings and explained days. Choosing a day in any list clears the
 * other lists and fills the detail pane. Saving or removing an explanation writes through the
 * repository and then reloads the month. The loading and reloadPending flags queue any reload that
 * starts while a load is still running.
 */
using System.Collections;
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using RenriLor.WorkRest.Core;
using RenriLor.WorkRest.Infrastructure;

namespace RenriLor.WorkRest.App;

public partial class ComplianceView : UserControl
{
    private readonly CrewMonthData data;
    private readonly IComplianceAckRepository acks;
    /// <summary>
    /// Set only by ShowDetail. SaveAck and RemoveAck read it to know which crew member and day to
    /// act on.
    /// </summary>
    private ReviewItem? selected;
    private bool loading;
    private bool reloadPending;
    /// <summary>
    /// Becomes true only after both pickers have their first values, so PeriodChanged starts no
    /// load while the constructor is still running.
    /// </summary>
    private bool ready;

    /// <summary>
    /// Raised after each successful load with the number of unexplained violations across all crew
    /// for the shown month.
    /// </summary>
    public event Action<int>? OpenViolationsChanged;

    public ComplianceView(CrewMonthData data, IComplianceAckRepository acks)
    {
        InitializeComponent();
        this.data = data;
        this.acks = acks;
        MonthPicker.DisplayMemberPath = "Name";
        MonthPicker.ItemsSource = Loc.Months;
        MonthPicker.SelectedIndex = DateTime.Today.Month - 1;
        // Offers five years, from three years before the current year through one year after it.
        YearPicker.ItemsSource = Enumerable.Range(DateTime.Today.Year - 3, 5).ToList();
        YearPicker.SelectedItem = DateTime.Today.Year;
        ready = true;
    }

    /// <summary>
    /// If a load is already running, the returned task completes at once and the queued reload runs
    /// after the current load ends.
    /// </summary>
    public Task ActivateAsync() => LoadAsync();

    private async void PeriodChanged(object sender, SelectionChangedEventArgs e)
    {
        if (ready) await LoadAsync();
    }

    private async Task LoadAsync()
    {
        // A reload that starts while another is running is queued: the running load starts it
        // again when it ends. This applies to picker changes and to the reload after saving or
        // removing.
        if (loading) { reloadPending = true; return; }
        loading = true;
        try
        {
            int year = (int)YearPicker.SelectedItem!;
            int month = MonthPicker.SelectedIndex + 1;
            DateOnly from = new(year, month, 1);
            // This is the last day of the month; for February in a leap year it is the 29th.
            DateOnly to = from.AddMonths(1).AddDays(-1);
            IReadOnlyList<ComplianceAck> ackList = await acks.ListAsync(from, to);
            // The logs start six days before the first of the month, so a seven-day span ending on
            // any day of the month falls inside the loaded range.
            var (members, _) = await data.LoadAsync(from.AddDays(-6), to.AddDays(1), DateOnly.FromDateTime(DateTime.Today));

            var rows = new List<CrewSummaryRow>();
            var items = new List<ReviewItem>();
            foreach (CrewMonth cm in members)
            {
                CrewMember person = cm.Crew;
                MonthSummary s = ComplianceReview.Summarize(cm.KnownLogs, from, to, cm.PriorRest);
                // Crew with no recorded days get no grid row and no list items. If every crew
                // member is skipped, the status shows the no-days message.
                if (s.RecordedDays == 0) continue;
                // Each day from the summary is paired with the first explanation for the same crew
                // id and day, or with null if there is none.
                var issues = s.Days.Select(d => new ReviewItem(person, d,
                    ackList.FirstOrDefault(a => a.CrewId == person.Id && a.Day == d.Day))).ToList();
                items.AddRange(issues);
                rows.Add(new CrewSummaryRow(
                    person.Name,
                    person.Rank,
                    s.RecordedDays,
                    H(s.WorkHours) + Lang.T(" sa", " h"),
                    s.MinDailyRest is double daily ? H(daily) + (daily < 10 ? " ⚠" : "") : "—",
                    s.MinWeekRest is double weekly ? H(weekly) + (weekly < 77 ? " ⚠" : "") : "—",
                    Counts(issues)));
            }

            SummaryGrid.ItemsSource = rows;
            // An explained item goes to DoneList whatever its kind. An unexplained item of any
            // kind other than Violation or Warning appears in none of the lists.
            ViolationList.ItemsSource = items.Where(i => i.Ack is null && i.Issue.Kind == DayIssueKind.Violation).ToList();
            WarningList.ItemsSource = items.Where(i => i.Ack is null && i.Issue.Kind == DayIssueKind.Warning).ToList();
            DoneList.ItemsSource = items.Where(i => i.Ack is not null).ToList();
            ViolationEmpty.Visibility = ((ICollection)ViolationList.ItemsSource).Count == 0 ? Visibility.Visible : Visibility.Collapsed;
            WarningEmpty.Visibility = ((ICollection)WarningList.ItemsSource).Count == 0 ? Visibility.Visible : Visibility.Collapsed;
            DoneTitle.Visibility = DoneList.Visibility = ((ICollection)DoneList.ItemsSource).Count == 0 ? Visibility.Collapsed : Visibility.Visible;

            OpenViolationsChanged?.Invoke(items.Count(i => i.Ack is null && i.Issue.Kind == DayIssueKind.Violation));
            StatusText.Text = rows.Count == 0 ? Lang.T("Bu ay için kayıtlı gün yok.", "No recorded days this month.") : "";
            // Clears the selection after every successful reload, which also disables both
            // buttons.
            ShowDetail(null);
        }
        catch (Exception ex) when (ex is not OutOfMemoryException)
        {
            // On failure the grid and lists keep what the previous load showed.
            StatusText.Text = ex.GetBaseException().Message;
        }
        finally
        {
            loading = false;
            // A single flag merges several queued requests into one extra load.
            if (reloadPending) { reloadPending = false; await LoadAsync(); }
        }
    }

    /// <summary>
    /// For 2 open violations and 1 explained day, the English text is "2 non-compliant · 1
    /// explained"; an empty list gives "none".
    /// </summary>
    private static string Counts(IReadOnlyList<ReviewItem> items)
    {
        int violations = items.Count(i => i.Ack is null && i.Issue.Kind == DayIssueKind.Violation);
        int warnings = items.Count(i => i.Ack is null && i.Issue.Kind == DayIssueKind.Warning);
        int explained = items.Count(i => i.Ack is not null);
        if (items.Count == 0) return Lang.T("yok", "none");
        var parts = new List<string>();
        if (violations > 0) parts.Add(Lang.T($"{violations} uygunsuz", $"{violations} non-compliant"));
        if (warnings > 0) parts.Add(Lang.T($"{warnings} dikkat", $"{warnings} attention"));
        if (explained > 0) parts.Add(Lang.T($"{explained} açıklandı", $"{explained} explained"));
        return string.Join(" · ", parts);
    }

    private static readonly CultureInfo Tr = CultureInfo.GetCultureInfo("tr-TR");

    /// <summary>
    /// Keeps at most one decimal and uses the Turkish comma, so 10.5 shows as "10,5" and 12.0 shows
    /// as "12".
    /// </summary>
    private static string H(double h) => h.ToString("0.#", Tr);

    private void Select(object sender, SelectionChangedEventArgs e)
    {
        // Skips events whose selection is now empty, including those caused by clearing the other
        // lists below, so that clearing does not reset the detail pane.
        if (sender is not ListBox box || box.SelectedItem is not ReviewItem item) return;
        foreach (ListBox other in new[] { ViolationList, WarningList, DoneList })
            if (!ReferenceEquals(other, box)) other.SelectedItem = null;
        ShowDetail(item);
    }

    private void ShowDetail(ReviewItem? item)
    {
        selected = item;
        AckButton.IsEnabled = item is not null;
        UnackButton.IsEnabled = item?.Ack is not null;
        if (item is null)
        {
            DetailTitle.Text = Lang.T("Ayrıntı için listeden bir gün seçin.", "Select a day in the list for details.");
            DetailLines.Text = "";
            NoteBox.Text = "";
            AckButton.Content = Lang.T("✓ Açıkla", "✓ Explain");
            return;
        }

        DetailTitle.Text = $"{item.Crew.Name} · {item.Issue.Day:dd.MM.yyyy}";
        DetailLines.Text = string.Join(Environment.NewLine, item.Issue.Lines.Select(l => "• " + l))
            + (item.Ack is null ? "" : $"{Environment.NewLine}{Environment.NewLine}{Lang.T("Açıklama", "Explanation")} ({item.Ack.AckDate:dd.MM.yyyy}): {item.Ack.Note}");
        // Fills the box with the existing note so the user can edit it.
        NoteBox.Text = item.Ack?.Note ?? "";
        AckButton.Content = item.Ack is null ? Lang.T("✓ Açıkla", "✓ Explain") : Lang.T("Açıklamayı düzenle", "Edit explanation");
    }

    private async void SaveAck(object sender, RoutedEventArgs e)
    {
        if (selected is null) return;
        try
        {
            // A blank note is rejected, and the catch below shows the message in the status line.
            if (string.IsNullOrWhiteSpace(NoteBox.Text))
                throw new InvalidOperationException(Lang.T("Kısa bir açıklama yazın.", "Write a short explanation."));
            await acks.SaveAsync(new ComplianceAck(selected.Crew.Id, selected.Issue.Day, NoteBox.Text, DateOnly.FromDateTime(DateTime.Today)));
            await LoadAsync(); //reloading also re-checks the month against the new explanation
            // This is set after the reload because a successful load clears StatusText. If the
            // reload was queued instead, that queued load will still clear this message when it
            // finishes.
            StatusText.Text = Lang.T("Açıklama kaydedildi.", "Explanation saved.");
        }
        catch (Exception ex) when (ex is not OutOfMemoryException) { StatusText.Text = ex.GetBaseException().Message; }
    }

    private async void RemoveAck(object sender, RoutedEventArgs e)
    {
        // Only a day that already has an explanation can have it removed, which matches
        // UnackButton being enabled only in that case.
        if (selected?.Ack is null) return;
        try
        {
            await acks.DeleteAsync(selected.Crew.Id, selected.Issue.Day);
            await LoadAsync();
            StatusText.Text = Lang.T("Açıklama kaldırıldı.", "Explanation removed.");
        }
        catch (Exception ex) when (ex is not OutOfMemoryException) { StatusText.Text = ex.GetBaseException().Message; }
    }
}
