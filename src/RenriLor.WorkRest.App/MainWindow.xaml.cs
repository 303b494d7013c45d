/*
 * Builds the main window's screens once, hosts one of them at a time, and routes menu, keyboard,
 * language and theme actions to whichever screen is shown. The constructor creates the SQLite
 * repositories on one database file and shares them among the views and cards. Cards raise Changed
 * events that make the compliance view reload. The field current holds the shown page's key;
 * NavigateTo, the undo, redo and save handlers, Ctrl+S and the language switch all check it.
 * Leaving a page, closing the window, taking a backup or switching language first asks
 * CanLeaveCurrent, so a screen with pending edits can refuse.
 */
using System.Diagnostics;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using Microsoft.Win32;
using RenriLor.WorkRest.Core;
using RenriLor.WorkRest.Infrastructure;
using Application = System.Windows.Application;

namespace RenriLor.WorkRest.App;

/// <summary>
/// Main window of the RenriLor Work &amp; Rest demo: tab navigation, Turkish/English
/// language picker, vessel settings and manual backups.
/// </summary>
public partial class MainWindow
{
    private readonly CrewView crewView;
    private readonly WorkRestView workRestView;
    private readonly DefinitionsView definitionsView;
    private readonly DefinitionsView patternsView;
    private readonly ScrollViewer crewPage;
    private readonly PriorRestCard priorCard;
    private readonly VesselCard vesselCard;
    private readonly ComplianceView complianceView;
    private readonly ExcelView excelView;
    private readonly VesselSettingsStore settings;
    private readonly BackupService backup;
    private readonly HelpView helpView;
    private readonly StatusCard statusCard;
    private readonly DockPanel panelPage;
    private readonly EventsCard eventsCard;
    private readonly ScrollViewer voyagePage;
    private readonly ManualMarksCard marksCard;
    /// <summary>
    /// Crew total shown in the demo bar; it is set after the first load and again by each crew-list
    /// callback.
    /// </summary>
    private int crewCount;
    /// <summary>
    /// Key of the shown page, matching the tab Tag values; empty means no page yet, so the first
    /// NavigateTo never short-circuits.
    /// </summary>
    private string current = "";
    private string dataDirectory = "";

    public MainWindow()
    {
        // Starts in Turkish; a saved English choice is applied further down by selecting the
        // picker's English item.
        Loc.SetLanguage(false);
        InitializeComponent();
        Title = "RenriLor Work & Rest · DEMO · 0.6.0";
        var directory = DemoMode.DataDirectory();
        Directory.CreateDirectory(directory);

        // Fill an empty data store with sample data so a new demo opens with something to look at.
        try
        {
            // The seeding runs on the thread pool and this thread blocks on the result. Its
            // continuations therefore never need the UI dispatcher, so the wait cannot deadlock. A
            // failure is shown as a warning and startup goes on with whatever data exists.
            _ = Task.Run(async () => await DemoSeeder.SeedIfEmptyAsync(directory, DateOnly.FromDateTime(DateTime.Today))).GetAwaiter().GetResult();
        }
        catch (Exception exception) when (exception is not OutOfMemoryException)
        {
            MessageBox.Show(exception.GetBaseException().Message, "RenriLor Demo", MessageBoxButton.OK, MessageBoxImage.Warning);
        }

        var path = Path.Combine(directory, "workrest.db");
        // The demo caps the crew list at three and only accepts days inside the demo window.
        var storage = new SqliteCrewRepository(path, 3);
        var schedule = new SqliteScheduleRepository(path);
        // Every day written through the daily log is checked against today's date by
        // DemoMode.IsDayAllowed, so the allowed window moves with the calendar.
        var dailyLog = new SqliteDailyLogRepository(path, day => DemoMode.IsDayAllowed(day, DateOnly.FromDateTime(DateTime.Today)));
        var workEvents = new SqliteWorkEventRepository(path);
        var crewMonthData = new CrewMonthData(
            storage,
            dailyLog,
            schedule,
            workEvents,
            new SqlitePriorRestRepository(path));
        var compliance = new SqliteComplianceAckRepository(path);
        dataDirectory = directory;
        settings = new VesselSettingsStore(Path.Combine(directory, "settings.json"));
        // Any stored theme other than exactly "light", including an empty one, starts the dark
        // theme.
        ThemeManager.Apply(settings.Load().Theme != "light");
        backup = new BackupService(directory);
        // The callback reads patternsView and priorCard when it runs, not when it is created, and
        // it may run before they are assigned, hence the null checks. The pattern list and
        // prior-rest card on the crew page reload only while that page is shown.
        crewView = new CrewView(storage, async count =>
        {
            crewCount = count;
            UpdateDemoBar();
            if (patternsView is not null && current == "Crew")
            {
                await patternsView.ActivateAsync();
                if (priorCard is not null)
                {
                    await priorCard.RefreshAsync();
                }
            }
        }, path);
        workRestView = new WorkRestView(storage, dailyLog, schedule, workEvents, new SqlitePriorRestRepository(path));
        // Two DefinitionsView instances share one repository pair: this one goes on the voyage
        // page, the next one on the crew page, and each has its own CanLeave check.
        definitionsView = new DefinitionsView(storage, schedule).Only(false);
        patternsView = new DefinitionsView(storage, schedule).Only(true);
        crewView.Margin = new Thickness(0, 0, 0, 14);
        var priors = new SqlitePriorRestRepository(path);
        priorCard = new PriorRestCard(storage, priors);
        // The lambda reads complianceView when the event fires, so it reaches the instance created
        // further down.
        priorCard.Changed += () => complianceView.ActivateAsync();
        vesselCard = new VesselCard(settings);
        vesselCard.Changed += UpdateHeader;
        var crewPanel = new StackPanel();
        crewPanel.Children.Add(vesselCard);
        crewPanel.Children.Add(crewView);
        crewPanel.Children.Add(patternsView);
        crewPanel.Children.Add(priorCard);
        crewPage = new ScrollViewer { VerticalScrollBarVisibility = ScrollBarVisibility.Auto, Content = crewPanel };
        // Both scrolling pages go through SingleScroll, so the wheel moves the whole page instead
        // of a nested list.
        SingleScroll(crewPage);
        complianceView = new ComplianceView(crewMonthData, compliance);
        complianceView.OpenViolationsChanged += ShowBadge;
        excelView = new ExcelView(crewMonthData, compliance, settings);
        helpView = new HelpView();
        statusCard = new StatusCard(storage, schedule, dailyLog, workEvents);
        statusCard.Changed += () => complianceView.ActivateAsync();
        panelPage = new DockPanel();
        // Docked at the top, the status card keeps its height and the compliance view, added last,
        // fills the rest of the panel.
        DockPanel.SetDock(statusCard, Dock.Top);
        panelPage.Children.Add(statusCard);
        panelPage.Children.Add(complianceView);
        eventsCard = new EventsCard(storage, schedule, dailyLog, workEvents);
        eventsCard.Changed += () => complianceView.ActivateAsync();
        // A day picked from a manual mark opens the hours table at that day: ShowDay runs first so
        // the table shows that day once NavigateTo activates it. If the current screen refuses to
        // be left, only the ShowDay step happens.
        marksCard = new ManualMarksCard(storage, dailyLog, async day =>
        {
            workRestView.ShowDay(day);
            await NavigateTo("Table");
        });
        // Keeps the marks card on the same month as the events card whenever its period changes.
        eventsCard.PeriodChanged += (year, month) => marksCard.RefreshAsync(year, month);
        var voyagePanel = new StackPanel();
        voyagePanel.Children.Add(eventsCard);
        voyagePanel.Children.Add(marksCard);
        voyagePanel.Children.Add(definitionsView);
        voyagePage = new ScrollViewer { VerticalScrollBarVisibility = ScrollBarVisibility.Auto, Content = voyagePanel };
        SingleScroll(voyagePage);
        DarkMenu.IsChecked = ThemeManager.Dark;
        LightMenu.IsChecked = !ThemeManager.Dark;
        ApplyScale(settings.Load().Scale);
        AutoBackupMenu.IsChecked = false; // demo: no automatic backup
        AutoBackupMenu.IsEnabled = false;
        ImportMenu.IsEnabled = false;     // demo: no import from forms
        RestoreMenu.IsEnabled = false;    // demo: no restore over current data

        // Ctrl+S saves the hours table while it is shown.
        PreviewKeyDown += (_, e) =>
        {
            // Preview handling at window level sees the key before the focused cell does.
            // Modifiers must equal Control exactly, so Ctrl+Shift+S does not match. Setting
            // Handled stops the keystroke from reaching the grid.
            if (Keyboard.Modifiers == ModifierKeys.Control && e.Key == Key.S && current == "Table")
            {
                workRestView.SaveChanges();
                e.Handled = true;
            }
        };
        // Only the exact value "en" picks English. Changing the index raises ChangeLanguage while
        // IsLoaded is still false, so it swaps the texts but skips the settings save and the page
        // reload.
        if (settings.Load().Language == "en")
        {
            LanguagePicker.SelectedIndex = 1;
        }

        Closing += (_, e) =>
        {
            // Closing goes through the same veto as leaving a tab, so unsaved edits on the shown
            // screen can keep the window open.
            if (!CanLeaveCurrent())
            {
                e.Cancel = true;
            }
        };
        Loaded += async (_, _) =>
        {
            // The first page is shown before the crew count loads, so the window is usable even if
            // the count query fails. A failure leaves crewCount at zero and the demo bar still
            // renders.
            await NavigateTo("Panel");
            try
            {
                var crew = await storage.ListAsync();
                crewCount = crew.Count;
            }
            catch (Exception exception) when (exception is not OutOfMemoryException)
            {
            }

            ShowBackupStatus();
            UpdateDemoBar();
            // The intro runs last, after the bar and backup text are in place behind it.
            ShowDemoIntro();
        };
    }

    private void UpdateDemoBar()
    {
        var today = DateOnly.FromDateTime(DateTime.Today);
        // Lang.T takes the Turkish text first and the English text second. The remaining count is
        // clamped: with 4 crew, 3 - 4 = -1 becomes 0 left.
        DemoBarText.Text = Lang.T(
            $"DEMO SÜRÜMÜ  ·  Personel: {crewCount}/3 (kalan {Math.Max(0, 3 - crewCount)})  ·  Kayıt: {DemoMode.WindowStart(today):MM.yyyy} – {DemoMode.WindowEnd(today):MM.yyyy}  ·  Excel çıktısı DEMO damgalı  ·  Örnek veri yüklü  ·  Veri, form ve simgeler talebe göre özelleştirilir",
            $"DEMO VERSION  ·  Crew: {crewCount}/3 ({Math.Max(0, 3 - crewCount)} left)  ·  Records: {DemoMode.WindowStart(today):MM.yyyy} – {DemoMode.WindowEnd(today):MM.yyyy}  ·  Excel output is stamped DEMO  ·  Sample data loaded  ·  Data, forms and symbols are customised on request");
        DemoBarLinkRun.Text = Lang.T("Tam sürüm: ", "Full version: ") + "apps-vendor.example/renrilor";
    }

    private void OpenFullVersion(object sender, System.Windows.Navigation.RequestNavigateEventArgs e)
    {
        try
        {
            // UseShellExecute lets the operating system open the address in the default browser;
            // .NET Core's Process.Start does not do this by default.
            Process.Start(new ProcessStartInfo("https://www.apps-vendor.example/renrilor") { UseShellExecute = true });
        }
        catch (Exception exception) when (exception is System.ComponentModel.Win32Exception or InvalidOperationException)
        {
            // no browser available — the text remains visible for a manual open
        }

        // Marking the event handled stops the Hyperlink from also trying to navigate by itself.
        e.Handled = true;
    }

    private void OpenFullVersionMenu(object sender, RoutedEventArgs e)
    {
        try
        {
            Process.Start(new ProcessStartInfo("https://www.apps-vendor.example/renrilor") { UseShellExecute = true });
        }
        catch (Exception exception) when (exception is System.ComponentModel.Win32Exception or InvalidOperationException)
        {
            // no browser available
        }
    }

    // First-run notice listing the demo limits; shown once.
    private void ShowDemoIntro()
    {
        // The flag lives in the settings file, so the notice appears on each start until a save of
        // the flag succeeds.
        if (settings.Load().DemoIntroSeen)
        {
            return;
        }

        MessageBox.Show(
            this,
            Lang.T(
                $"RenriLor Work & Rest DEMO sürümüne hoş geldiniz.\n\n{DemoMode.SampleNote()}\n\n" +
                $"Bu sürümde:\n• en fazla 3 personel (örnek personeli silip kendi kayıtlarınızı girebilirsiniz),\n• yalnız bu ay ve önceki ay için kayıt,\n• Excel çıktısı \"DEMO\" damgalı (kendi şablonunuzu yükleyemezsiniz),\n• formdan içe aktarma, yedekten yükleme ve otomatik yedek kapalıdır.\n\n{DemoMode.RulesFirstNote()}\n\n{DemoMode.CustomizeNote()}\n\nTam sürüm ve özelleştirme talebi: apps-vendor.example/renrilor",
                $"Welcome to the RenriLor Work & Rest DEMO.\n\n{DemoMode.SampleNote()}\n\n" +
                $"In this version:\n• up to 3 crew members (you can delete the sample crew and enter your own),\n• records for the current and previous month only,\n• Excel output is stamped \"DEMO\" (you cannot load your own template),\n• import from forms, restore from backup and automatic backup are turned off.\n\n{DemoMode.RulesFirstNote()}\n\n{DemoMode.CustomizeNote()}\n\nFull version and customisation requests: apps-vendor.example/renrilor"),
            Lang.T("Demo sürümü", "Demo version"),
            MessageBoxButton.OK,
            MessageBoxImage.Information);
        try
        {
            // The flag is written only after the dialog closes, so a crash while it is open shows
            // it again next time.
            settings.Save(settings.Load() with { DemoIntroSeen = true });
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            // settings temporarily unwritable — the notice will simply appear again
        }
    }

    /// <summary>
    /// Takes over wheel scrolling for a whole page. PreviewMouseWheel tunnels, so the page sees the
    /// wheel before any nested scroller. Marking it handled keeps inner lists from scrolling on
    /// their own.
    /// </summary>
    private static void SingleScroll(ScrollViewer page)
    {
        page.PreviewMouseWheel += (_, e) =>
        {
            if (e.Handled)
            {
                return;
            }

            // Half the wheel delta is used: one notch up (Delta 120) lowers the offset by 60
            // units, moving the view up; a notch down raises it by 60.
            page.ScrollToVerticalOffset(page.VerticalOffset - (e.Delta / 2.0));
            e.Handled = true;
        };
    }

    /// <summary>
    /// Only the hours table, the voyage definitions and the crew patterns can refuse; every other
    /// page, and the empty start state, always allow leaving.
    /// </summary>
    private bool CanLeaveCurrent()
    {
        return current switch
        {
            "Table" => workRestView.CanLeave(),
            "Voyage" => definitionsView.CanLeave(),
            "Crew" => patternsView.CanLeave(),
            _ => true,
        };
    }

    /// <summary>
    /// Each tab button's Tag holds the page key that NavigateTo maps to a page.
    /// </summary>
    private async void Navigate(object sender, RoutedEventArgs e)
    {
        await NavigateTo((string)((Button)sender).Tag);
    }

    private async Task NavigateTo(string target)
    {
        // Returning early on the same key avoids a reload when the active tab is clicked again;
        // ChangeLanguage clears current to force one.
        if (target == current)
        {
            return;
        }

        if (!CanLeaveCurrent())
        {
            return;
        }

        // Page and key change before the data refresh, so the page appears at once and a failed
        // refresh leaves it shown with the warning below.
        current = target;
        // Any key not listed, including the help tab, falls through to the help view.
        PageHost.Content = target switch
        {
            "Panel" => panelPage,
            "Table" => workRestView,
            "Voyage" => voyagePage,
            "Excel" => excelView,
            "Crew" => crewPage,
            _ => helpView,
        };
        UpdateHeader();
        // Undo and Redo availability depends on current, so WPF is asked to query the commands'
        // CanExecute handlers again.
        CommandManager.InvalidateRequerySuggested();
        try
        {
            // Each page reloads its data on every visit. For the voyage page, the events card
            // refreshes first so the marks card reads its updated year and month.
            switch (target)
            {
                case "Panel":
                    await statusCard.RefreshAsync();
                    await complianceView.ActivateAsync();
                    break;
                case "Table":
                    await workRestView.ActivateAsync();
                    break;
                case "Voyage":
                    await eventsCard.RefreshAsync();
                    await marksCard.RefreshAsync(eventsCard.Year, eventsCard.Month);
                    await definitionsView.ActivateAsync();
                    break;
                case "Excel":
                    await excelView.ActivateAsync();
                    break;
                case "Crew":
                    vesselCard.Refresh();
                    await patternsView.ActivateAsync();
                    await priorCard.RefreshAsync();
                    break;
            }
        }
        catch (Exception exception) when (exception is not OutOfMemoryException)
        {
            _ = MessageBox.Show(this, exception.GetBaseException().Message, "RenriLor", MessageBoxButton.OK, MessageBoxImage.Warning);
        }
    }

    private void UpdateHeader()
    {
        // Settings are read again on each call so a vessel name saved on the crew page shows at
        // once. An empty or whitespace name drops the leading part with its separator.
        var vessel = settings.Load().Vessel;
        var en = LanguagePicker.SelectedIndex == 1;
        HeaderSub.Text = (string.IsNullOrWhiteSpace(vessel) ? "" : vessel + " · ")
            + (en ? "ENG 06-02 · Seafarer rest and work hours" : "ENG 06-02 · Gemi adamı dinlenme ve çalışma saatleri");
        foreach (var button in TabButtons())
        {
            // The active tab gets the accent background, a fixed dark text colour and IsDefault,
            // so Enter presses it. Brushes are looked up now, which is why a theme change must
            // call this again.
            var active = (string)button.Tag == current;
            button.IsDefault = active;
            button.Background = active ? (Brush)FindResource("Accent") : (Brush)FindResource("Surface");
            button.Foreground = active ? new SolidColorBrush(Color.FromRgb(11, 20, 36)) : (Brush)FindResource("Muted");
        }
    }

    private IEnumerable<Button> TabButtons()
    {
        return TabsGrid.Children.OfType<Button>();
    }

    private void ShowBackupStatus()
    {
        BackupStatus.Text = Lang.T(
            "Demo sürümde otomatik yedek ve yedekten yükleme kapalıdır. \"Yedek al\" ile verilerinizi elle kopyalayabilirsiniz.",
            "Automatic backup and restore are turned off in the demo. You can still copy your data by hand with \"Take backup\".");
    }

    /// <summary>
    /// The same veto as switching tabs runs first; if the shown screen refuses, no file dialog
    /// opens. The suggested name carries today's date, such as a name ending in 2024-05-01.zip for
    /// the first of May 2024.
    /// </summary>
    private async void BackupNow(object sender, RoutedEventArgs e)
    {
        if (!CanLeaveCurrent())
        {
            return;
        }

        var dialog = new SaveFileDialog { Filter = "RenriLor yedeği (*.zip)|*.zip", FileName = $"RenriLor-WorkRest-yedek-{DateTime.Now:yyyy-MM-dd}.zip" };
        if (dialog.ShowDialog(this) != true)
        {
            return;
        }

        try
        {
            // Success replaces the backup status text with the chosen path; a failure keeps the
            // old text and shows a warning instead.
            await backup.CreateAsync(dialog.FileName);
            BackupStatus.Text = Lang.T("Yedek alındı: ", "Backup taken: ") + dialog.FileName;
        }
        catch (Exception exception) when (exception is not OutOfMemoryException)
        {
            _ = MessageBox.Show(this, Lang.T("Yedek alınamadı: ", "Backup failed: ") + exception.GetBaseException().Message, Lang.T("Yedek", "Backup"), MessageBoxButton.OK, MessageBoxImage.Warning);
        }
    }

    private async void Restore(object sender, RoutedEventArgs e)
    {
        // Restore stays an async handler but only shows the locked-feature message, since the menu
        // item is disabled.
        await Task.CompletedTask;
        MessageBox.Show(this, DemoMode.FeatureLockedMessage(),
                        Lang.T("Yedekten yükle", "Restore backup"),
                        MessageBoxButton.OK, MessageBoxImage.Information);
    }

    private void OpenBackupFolder(object sender, RoutedEventArgs e)
    {
        // The folder is created first so Explorer always opens an existing path.
        Directory.CreateDirectory(backup.AutoDirectory);
        _ = Process.Start(new ProcessStartInfo("explorer.exe", backup.AutoDirectory) { UseShellExecute = true });
    }

    private void ShowBadge(int count)
    {
        // The number is written even at zero, but the badge is hidden unless violations are open.
        PanelBadge.Visibility = count > 0 ? Visibility.Visible : Visibility.Collapsed;
        PanelBadgeText.Text = count.ToString(System.Globalization.CultureInfo.InvariantCulture);
    }

    private void ExitFromMenu(object sender, RoutedEventArgs e)
    {
        Close();
    }

    private async void NavigateFromMenu(object sender, RoutedEventArgs e)
    {
        await NavigateTo((string)((MenuItem)sender).Tag);
    }

    /// <summary>
    /// Undo and Redo are enabled only while the hours table is shown and reports something to undo
    /// or redo.
    /// </summary>
    private void CanUndoFromMenu(object sender, CanExecuteRoutedEventArgs e)
    {
        e.CanExecute = current == "Table" && workRestView.CanUndoChanges;
        e.Handled = true;
    }

    private void CanRedoFromMenu(object sender, CanExecuteRoutedEventArgs e)
    {
        e.CanExecute = current == "Table" && workRestView.CanRedoChanges;
        e.Handled = true;
    }

    private void UndoFromMenu(object sender, ExecutedRoutedEventArgs e)
    {
        if (current == "Table")
        {
            workRestView.UndoChanges();
        }

        e.Handled = true;
    }

    private void RedoFromMenu(object sender, ExecutedRoutedEventArgs e)
    {
        if (current == "Table")
        {
            workRestView.RedoChanges();
        }

        e.Handled = true;
    }

    private void EditOpened(object sender, RoutedEventArgs e)
    {
        var table = current == "Table";
        // The table-only Edit items are enabled or disabled each time the menu opens, based on the
        // page shown at that moment.
        SaveMenu.IsEnabled = ReloadMenu.IsEnabled = TodayMenu.IsEnabled = PrevMonthMenu.IsEnabled = NextMonthMenu.IsEnabled = table;
    }

    private void SaveFromMenu(object sender, RoutedEventArgs e)
    {
        if (current == "Table")
        {
            workRestView.SaveChanges();
        }
    }

    private void ReloadFromMenu(object sender, RoutedEventArgs e)
    {
        if (current == "Table")
        {
            workRestView.ReloadRows();
        }
    }

    private void TodayFromMenu(object sender, RoutedEventArgs e)
    {
        if (current == "Table")
        {
            workRestView.GoToday();
        }
    }

    private void MonthFromMenu(object sender, RoutedEventArgs e)
    {
        if (current == "Table")
        {
            // The menu item's Tag is parsed with the invariant culture and passed unchanged to
            // GoMonth.
            workRestView.GoMonth(int.Parse((string)((MenuItem)sender).Tag, System.Globalization.CultureInfo.InvariantCulture));
        }
    }

    private async void MakeForm(object sender, RoutedEventArgs e)
    {
        // NavigateTo may be refused by the current screen, so the form is created only if the
        // Excel page was actually reached.
        await NavigateTo("Excel");
        if (current == "Excel")
        {
            excelView.CreateForm();
        }
    }

    private void ImportFromMenu(object sender, RoutedEventArgs e)
    {
        MessageBox.Show(this, DemoMode.FeatureLockedMessage(),
            Lang.T("Demo sürümü", "Demo version"), MessageBoxButton.OK, MessageBoxImage.Information);
    }

    private void OpenDataFolder(object sender, RoutedEventArgs e)
    {
        _ = Process.Start(new ProcessStartInfo("explorer.exe", dataDirectory) { UseShellExecute = true });
    }

    private async void VesselFromMenu(object sender, RoutedEventArgs e)
    {
        await NavigateTo("Crew");
        if (current == "Crew")
        {
            // The vessel card is the first child of the crew page, so scrolling to the top shows
            // it.
            crewPage.ScrollToVerticalOffset(0);
        }
    }

    /// <summary>
    /// The scale applies as a LayoutTransform on the window's root, so layout reflows instead of
    /// only drawing bigger.
    /// </summary>
    private void ApplyScale(double scale)
    {
        if (Content is FrameworkElement root)
        {
            root.LayoutTransform = new ScaleTransform(scale, scale);
        }

        // Check marks follow bands, not exact values: 0.9 marks Small, 1.0 Normal, 1.15 Large;
        // values between 0.95 and 1.05 inclusive count as Normal.
        SmallMenu.IsChecked = scale < 0.95;
        NormalMenu.IsChecked = scale is >= 0.95 and <= 1.05;
        LargeMenu.IsChecked = scale > 1.05;
    }

    private void ScaleFromMenu(object sender, RoutedEventArgs e)
    {
        // The Tag holds the scale factor as invariant-culture text. The new size applies before
        // saving, so a failed save keeps it for this session only and shows the error in the
        // backup status line.
        var scale = double.Parse((string)((MenuItem)sender).Tag, System.Globalization.CultureInfo.InvariantCulture);
        ApplyScale(scale);
        try
        {
            settings.Save(settings.Load() with { Scale = scale });
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            BackupStatus.Text = exception.Message;
        }
    }

    private void AutoBackupFromMenu(object sender, RoutedEventArgs e)
    {
        try
        {
            settings.Save(settings.Load() with { AutoBackup = AutoBackupMenu.IsChecked });
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            BackupStatus.Text = exception.Message;
        }
    }

    private void ThemeFromMenu(object sender, RoutedEventArgs e)
    {
        // Only a Tag of "dark" selects dark; any other Tag selects light.
        var dark = (string)((MenuItem)sender).Tag == "dark";
        ThemeManager.Apply(dark);
        DarkMenu.IsChecked = dark;
        LightMenu.IsChecked = !dark;
        // Tab colours are fixed brushes set by UpdateHeader, so they must be fetched again from
        // the new theme's resources.
        UpdateHeader();
        // The help view gets SetLanguage with the language unchanged, right after the theme swap.
        helpView.SetLanguage(Lang.English);
        try
        {
            settings.Save(settings.Load() with { Theme = dark ? "dark" : "light" });
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            BackupStatus.Text = exception.Message;
        }
    }

    private void LanguageFromMenu(object sender, RoutedEventArgs e)
    {
        // Setting the index raises ChangeLanguage, which may snap it back. The menu texts then
        // follow Lang.English, the language actually in force, rather than the item clicked.
        // Picking the language already in force raises no selection event.
        LanguagePicker.SelectedIndex = (string)((MenuItem)sender).Tag == "en" ? 1 : 0;
        UpdateMenuLanguage(Lang.English);
    }

    /// <summary>
    /// An underscore in a header marks the access key letter for that menu item.
    /// </summary>
    private void UpdateMenuLanguage(bool en)
    {
        FileMenu.Header = en ? "_File" : "_Dosya";
        BackupMenu.Header = en ? "_Take backup…" : "_Yedek al…";
        RestoreMenu.Header = en ? "_Restore backup…" : "Yedekten _yükle…";
        BackupFolderMenu.Header = en ? "Open backup _folder" : "Yedek _klasörünü aç";
        ExcelMenu.Header = en ? "_Excel output screen" : "_Excel çıktı ekranı";
        ExitMenu.Header = en ? "E_xit" : "Çı_kış";
        EditMenu.Header = en ? "_Edit" : "Dü_zen";
        UndoMenu.Header = en ? "_Undo" : "_Geri al";
        RedoMenu.Header = en ? "_Redo" : "İ_leri al";
        TableMenu.Header = en ? "Go to _hours table" : "_Saat tablosuna git";
        SaveMenu.Header = en ? "_Save" : "_Kaydet";
        ReloadMenu.Header = en ? "_Reload" : "_Yeniden yükle";
        TodayMenu.Header = en ? "Go to _today" : "_Bugüne git";
        PrevMonthMenu.Header = en ? "_Previous month" : "Ö_nceki ay";
        NextMonthMenu.Header = en ? "_Next month" : "S_onraki ay";
        MakeFormMenu.Header = en ? "Create Excel _form" : "Excel _formunu hazırla";
        ImportMenu.Header = en ? "_Import from form…" : "Formdan _içe aktar…";
        DataFolderMenu.Header = en ? "Open _data folder" : "_Veri klasörünü aç";
        FontMenu.Header = en ? "_Font size" : "_Yazı boyutu";
        SmallMenu.Header = en ? "Small" : "Küçük";
        NormalMenu.Header = en ? "Normal" : "Normal";
        LargeMenu.Header = en ? "Large" : "Büyük";
        AutoBackupMenu.Header = en ? "_Automatic backup" : "_Otomatik yedek";
        VesselMenu.Header = en ? "_Vessel info" : "_Gemi bilgileri";
        OptionsMenu.Header = en ? "_Options" : "_Seçenekler";
        LanguageMenu.Header = en ? "_Language" : "_Dil";
        TurkishMenu.IsChecked = !en;
        EnglishMenu.IsChecked = en;
        ThemeMenu.Header = en ? "_Appearance" : "_Görünüm";
        DarkMenu.Header = en ? "Dark mode" : "Koyu mod";
        LightMenu.Header = en ? "Light mode" : "Açık mod";
        DarkMenu.IsChecked = ThemeManager.Dark;
        LightMenu.IsChecked = !ThemeManager.Dark;
        AboutMenu.Header = en ? "_Help" : "_Yardım";
        HelpMenu.Header = en ? "_User guide" : "_Kullanım kılavuzu";
        FullVersionMenu.Header = en ? "Get the _full version (apps-vendor.example/renrilor)" : "_Tam sürümü edin (apps-vendor.example/renrilor)";
        AppInfoMenu.Header = en ? "_About RenriLor…" : "_RenriLor hakkında…";
        ContactMenu.Header = en ? "_Contact and other apps…" : "_İletişim ve diğer uygulamalar…";
    }

    private void ShowAbout(object sender, RoutedEventArgs e)
    {
        new AboutWindow(false) { Owner = this }.ShowDialog();
    }

    private void ShowContact(object sender, RoutedEventArgs e)
    {
        new AboutWindow(true) { Owner = this }.ShowDialog();
    }

    /// <summary>
    /// Set only while ChangeLanguage resets the picker, so the selection event raised by that reset
    /// is ignored.
    /// </summary>
    private bool revertingLanguage;

    private async void ChangeLanguage(object sender, SelectionChangedEventArgs e)
    {
        // A selection raised before the views exist, while helpView is still null, is ignored. The
        // reentry flag stops the snap-back below from running this handler again.
        if (helpView is null || revertingLanguage)
        {
            return;
        }

        // Never switch away from a screen with unsaved edits: the screen would be rebuilt and the
        // edits lost with no warning. Decline like leaving the tab does; the selector snaps back.
        if (!CanLeaveCurrent())
        {
            revertingLanguage = true;
            LanguagePicker.SelectedIndex = Lang.English ? 1 : 0;
            revertingLanguage = false;
            return;
        }

        var item = (ComboBoxItem)LanguagePicker.SelectedItem;
        var en = (string)item.Tag == "en";
        Loc.SetLanguage(en);
        // Replaces the first merged dictionary of the application resources with the chosen
        // language's string file, picked by the item's Tag; the string dictionary must stay at
        // index 0.
        Application.Current.Resources.MergedDictionaries[0] = new ResourceDictionary
        {
            Source = new Uri($"Resources/Strings.{item.Tag}.xaml", UriKind.Relative),
        };
        crewView.SetLanguage(en);
        workRestView.SetLanguage(en);
        definitionsView.SetLanguage(en);
        patternsView.SetLanguage(en);
        helpView.SetLanguage(en);
        Loc.Apply(this);
        // Pages not currently hosted are outside the window's visual tree, so Loc.Apply on the
        // window alone would miss them.
        foreach (DependencyObject root in new DependencyObject[] { panelPage, voyagePage, crewPage, workRestView, excelView })
        {
            Loc.Apply(root);
        }

        HeaderTitle.Text = en ? "  ·  WORK AND REST HOURS" : "  ·  ÇALIŞMA VE DİNLENME SAATLERİ";
        UpdateMenuLanguage(en);
        TabTable.Text = en ? "HOURS TABLE" : "SAAT TABLOSU";
        TabVoyage.Text = en ? "VOYAGE & EVENTS" : "SEFER & OLAYLAR";
        TabExcel.Text = en ? "EXCEL OUTPUT" : "EXCEL ÇIKTI";
        TabCrew.Text = en ? "CREW" : "PERSONEL";
        TabHelp.Text = en ? "❔ HELP" : "❔ YARDIM";
        UpdateHeader();
        // During construction the language came from settings and no page is shown yet, so saving
        // and reloading would be redundant.
        if (!IsLoaded)
        {
            return;
        }

        ShowBackupStatus();
        UpdateDemoBar();
        try
        {
            settings.Save(settings.Load() with { Language = en ? "en" : "tr" });
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            BackupStatus.Text = exception.Message;
        }

        // Clearing current defeats the same-page check in NavigateTo, so the shown page reloads
        // its data in the new language. CanLeaveCurrent then sees the empty key and allows it.
        var refreshing = current;
        current = "";
        await NavigateTo(refreshing);
    }
}
