/*
 * A WPF user control that lets the user pick a month and year, loads that period's crew rows into
 * a grid, and writes the checked crew into an ENG-06-02 workbook. ActivateAsync and picker changes
 * both go through LoadAsync, which reloads settings, fetches crew data and vessel state changes,
 * and fills the grid. A version counter makes each load apply its results only if no later load
 * has started. Create (or CreateForm) takes the checked rows, applies the demo month limit, counts
 * unacknowledged violation days, asks for confirmation when export notes exist, then builds the
 * workbook and saves it where the user chooses.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using RenriLor.WorkRest.Infrastructure;
using Microsoft.Win32;
using RenriLor.WorkRest.Core;

namespace RenriLor.WorkRest.App;

public partial class ExcelView : UserControl
{
    private readonly CrewMonthData data;
    private readonly IComplianceAckRepository acks;
    private readonly VesselSettingsStore settingsStore;
    private VesselSettings settings;
    /// <summary>
    /// Vessel state changes from the latest applied load; Create passes them to every sheet it
    /// builds.
    /// </summary>
    private IReadOnlyList<VesselStateChange> states = Array.Empty<VesselStateChange>();
    /// <summary>
    /// Stays false while the constructor sets the pickers, so MonthChanged ignores those selection
    /// changes and only the later ActivateAsync starts a load.
    /// </summary>
    private bool ready;
    private List<ExcelCrewItem> items = new();
    /// <summary>
    /// Incremented at the start of each LoadAsync call; a load compares its captured value with
    /// this field before touching the grid.
    /// </summary>
    private int loadVersion;

    public ExcelView(CrewMonthData data, IComplianceAckRepository acks, VesselSettingsStore settingsStore)
    {
        InitializeComponent();
        this.data = data;
        this.acks = acks;
        this.settingsStore = settingsStore;
        settings = settingsStore.Load();
        MonthPicker.DisplayMemberPath = "Name";
        MonthPicker.ItemsSource = Loc.Months;
        // Offers five years, from three years before the current year to one year after it.
        YearPicker.ItemsSource = Enumerable.Range(DateTime.Today.Year - 3, 5).ToList();
        MonthPicker.SelectedIndex = DateTime.Today.Month - 1;
        YearPicker.SelectedItem = DateTime.Today.Year;
        ShowTemplate();
        ready = true;
    }

    /// <summary>
    /// The cast assumes a year is selected, which the constructor guarantees by selecting the
    /// current year.
    /// </summary>
    private int Year => (int)YearPicker.SelectedItem!;
    /// <summary>
    /// SelectedIndex is zero-based, so January at index 0 becomes month 1.
    /// </summary>
    private int Month => MonthPicker.SelectedIndex + 1;

    private string MonthLabel => $"{Loc.MonthName(Month)} {Year}";

    /// <summary>Excel'e geçince dönemi yeniden yükle ve buton metnini güncelle.</summary>
    public Task ActivateAsync()
    {
        return LoadAsync();
    }

    private async void MonthChanged(object sender, SelectionChangedEventArgs e)
    {
        if (ready)
        {
            await LoadAsync();
        }
    }

    private async Task LoadAsync()
    {
        ShowTemplate();
        settings = settingsStore.Load();
        CreateButton.Content = Lang.T("⬇  Excel oluştur (" + MonthLabel + ")", "⬇  Create Excel (" + MonthLabel + ")");
        var version = ++loadVersion;
        try
        {
            var first = new DateOnly(Year, Month, 1);
            // Last day of the month. For example, February in a leap year: Feb 1 plus one month is
            // Mar 1, minus one day is Feb 29.
            var last = first.AddMonths(1).AddDays(-1);
            (var crews, var stateChanges) = await data.LoadAsync(first.AddDays(-6), last.AddDays(1), DateOnly.FromDateTime(DateTime.Today));
            // A load started later, for the period now in the pickers, shows its own rows instead.
            if (version != loadVersion) return;
            states = stateChanges;
            // Each row is wrapped so the grid can toggle its Selected flag, which Create reads
            // later.
            items = EngExport.Rows(crews, Year, Month).Select(r => new ExcelCrewItem(r)).ToList();
            CrewGrid.ItemsSource = items;
            EmptyText.Visibility = items.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
            CreateButton.IsEnabled = items.Count > 0;
            StatusText.Text = "";
        }
        catch (Exception ex) when (ex is not OutOfMemoryException)
        {
            // On failure, items and the grid keep whatever the previous successful load set.
            StatusText.Text = ex.GetBaseException().Message;
        }
    }

    /// <summary>
    /// Lets other code start the same export that the button starts.
    /// </summary>
    public void CreateForm() => Create(this, new RoutedEventArgs());

    private async void Create(object sender, RoutedEventArgs e)
    {
        try
        {
            settings = settingsStore.Load();
            var selected = items.Where(i => i.Selected).Select(i => i.Row).ToList();
            if (selected.Count == 0)
            {
                // Thrown instead of returning so the message reaches StatusText through the catch
                // below.
                throw new InvalidOperationException(Lang.T("En az bir personel seçin.", "Select at least one crew member."));
            }

            if (!DemoMode.IsMonthAllowed(Year, Month, DateOnly.FromDateTime(DateTime.Today)))
            {
                throw new DemoLimitException(DemoMode.MonthLimitMessage());
            }

            var first = new DateOnly(Year, Month, 1);
            var last = first.AddMonths(1).AddDays(-1);
            var ackList = await acks.ListAsync(first, last);
            var unacknowledged = 0;
            foreach (var row in selected)
            {
                var sum = ComplianceReview.Summarize(row.Month.KnownLogs, first, last, row.Month.PriorRest);
                // Counts violation days with no acknowledgement for the same crew and day. For
                // example, three violations with one acknowledged add 2.
                unacknowledged += sum.Days.Count(d => d.Kind == DayIssueKind.Violation && !ackList.Any(a => a.CrewId == row.Month.Crew.Id && a.Day == d.Day));
            }

            var notes = EngExport.Notes(selected, unacknowledged, Year, Month, DateOnly.FromDateTime(DateTime.Today), settings.Vessel);
            // Notes only warn. Answering No or closing the box returns without writing anything.
            if (notes.Count > 0)
            {
                var message = Lang.T("Excel oluşturmadan önce:", "Before creating the Excel file:") + "\n\n"
                    + string.Join("\n", notes.Select(n => "• " + n)) + "\n\n"
                    + Lang.T("Bunlar engel değil. Yine de oluşturulsun mu?", "These do not block it. Create it anyway?");
                var ask = MessageBox.Show(Window.GetWindow(this), message, Lang.T("Excel oluşturmadan önce", "Before creating the Excel file"), MessageBoxButton.YesNo, MessageBoxImage.Information);
                if (ask != MessageBoxResult.Yes)
                {
                    return;
                }
            }

            var dialog = new SaveFileDialog
            {
                Filter = "Excel (*.xlsx)|*.xlsx",
                FileName = $"ENG-06-02_CREW_WORKING_HOURS_{Year}-{Month:00}.xlsx",
            };
            // A cancelled dialog returns without building the workbook.
            if (dialog.ShowDialog(Window.GetWindow(this)) != true)
            {
                return;
            }

            var template = Eng0602Workbook.DefaultTemplate();
            // Builds one sheet per checked crew member, all using the state changes from the last
            // load.
            var sheets = selected.Select(r => EngExport.Sheet(r.Month, states, Year, Month)).ToList();
            var bytes = Eng0602Workbook.Build(template, settings.Vessel, settings.ImoFlag, Year, Month, sheets);
            // Write errors, such as a file held open elsewhere, are caught below and shown in
            // StatusText.
            await File.WriteAllBytesAsync(dialog.FileName, bytes);
            StatusText.Text = Lang.T($"Excel oluşturuldu ({selected.Count} personel): {dialog.FileName}", $"Excel created ({selected.Count} crew): {dialog.FileName}");
        }
        catch (Exception ex) when (ex is not OutOfMemoryException)
        {
            StatusText.Text = Lang.T("Excel oluşturulamadı: ", "Excel could not be created: ") + ex.GetBaseException().Message;
        }
    }

    private void ShowTemplate()
    {
        // A fixed demo notice. It is set in the constructor and again at every load.
        TemplateText.Text = Lang.T(
            "DEMO: çıktılar yerleşik demo şablonuyla üretilir ve \"DEMO\" damgası taşır. Form tasarımı, giriş biçimi ve simgeler talebe göre özelleştirilir; kendi şirket şablonunuzu yüklemek tam sürümde vardır (jalteren.example/renrilor). Demo'da yalnız bu ay ve önceki ay için çıktı alınır.",
            "DEMO: outputs use the built-in demo template and carry a \"DEMO\" stamp. Form design, entry format and symbols are customised on request; loading your own company template is in the full version (jalteren.example/renrilor). The demo creates output for the current and previous month only.");
    }

    private void LoadTemplate(object sender, RoutedEventArgs e)
    {
        // Both template buttons only report that the feature is locked in this build.
        StatusText.Text = DemoMode.FeatureLockedMessage();
    }

    private void ResetTemplate(object sender, RoutedEventArgs e)
    {
        StatusText.Text = DemoMode.FeatureLockedMessage();
    }
}
