/*
 * Shows the vessel's current status as a coloured chip with a short explanation, and offers
 * buttons that record the next status or a separate event. RefreshAsync reads all stored state
 * records, takes the latest one, paints the chip, and rebuilds the buttons from the options
 * allowed after that status. Each button opens a modal window built from the same four
 * repositories the card holds. After the user confirms, the card shows any notice the window
 * returns and raises Changed so the host can reload. The constructor only builds the layout, so
 * the chip, text and buttons stay empty until RefreshAsync is first called.
 */
using System;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using RenriLor.WorkRest.Core;
using RenriLor.WorkRest.Infrastructure;

namespace RenriLor.WorkRest.App;

/// <summary>
/// Sade durum kartı — tek sorgu: "geminin şu anki durumu nedir?".
/// Seçilen durum saat tablosuna yansır(Ana sayfada).
/// </summary>
public sealed class StatusCard : Border
{
    /// <summary>
    /// The four repositories are never queried here except schedules; all four are handed to the
    /// dialog windows.
    /// </summary>
    private readonly ICrewRepository crew;
    private readonly IScheduleRepository schedules;
    private readonly SqliteDailyLogRepository logs;
    private readonly IWorkEventRepository events;
    private readonly TextBlock chip = new() { FontWeight = FontWeights.SemiBold, Padding = new Thickness(10, 3, 10, 3) };
    private readonly Border chipBox = new()
    {
        CornerRadius = new CornerRadius(12),
        Margin = new Thickness(8, 0, 0, 0),
        VerticalAlignment = VerticalAlignment.Center,
    };
    private readonly TextBlock info = new()
    {
        Margin = new Thickness(0, 6, 0, 0),
        Opacity = 0.85,
        TextWrapping = TextWrapping.Wrap,
    };
    private readonly StackPanel buttons = new() { Orientation = Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Center };

    /// <summary>
    /// Raised only after a dialog closes with a true result, so cancelled dialogs never notify the
    /// host.
    /// </summary>
    public event Func<Task>? Changed;

    public StatusCard(ICrewRepository crew, IScheduleRepository schedules,
        SqliteDailyLogRepository logs, IWorkEventRepository events)
    {
        this.crew = crew;
        this.schedules = schedules;
        this.logs = logs;
        this.events = events;
        // A resource reference rather than a fixed brush, so the card background follows later
        // changes to the "Surface" resource.
        SetResourceReference(BackgroundProperty, "Surface");
        CornerRadius = new CornerRadius(10);
        Padding = new Thickness(16);
        Margin = new Thickness(0, 0, 0, 14);

        chipBox.Child = chip;
        var left = new StackPanel { Orientation = Orientation.Horizontal };
        left.Children.Add(new TextBlock
        {
            Text = "Geminin şu anki durumu:",
            FontWeight = FontWeights.SemiBold,
            FontSize = 15,
            VerticalAlignment = VerticalAlignment.Center,
        });
        left.Children.Add(chipBox);

        var body = new StackPanel();
        body.Children.Add(left);
        body.Children.Add(info);

        // A DockPanel lets its last child fill the remaining space, so buttons are docked right
        // and added first, and body takes the rest.
        var dock = new DockPanel();
        DockPanel.SetDock(buttons, Dock.Right);
        dock.Children.Add(buttons);
        dock.Children.Add(body);
        Child = dock;
    }

    // Durum belli değilse de butonlar çıkar → ilk durum buradan girilir.
    public async Task RefreshAsync()
    {
        try
        {
            // A null result is treated below as "no status entered yet".
            var last = VesselStatus.Last(await schedules.ListStatesAsync(), DateTime.Now);

            if (last is null)
            {
                chip.Text = Lang.T("girilmedi", "not entered");
                chip.Foreground = Brushes.White;
                chipBox.Background = new SolidColorBrush(Color.FromRgb(65, 85, 108));
                info.Text = Lang.T("Henüz gemi durumu girilmedi. Geminin şu anki durumunu seçin; saat tablosu vardiyalardan bu durumla dolar.", "Ship status is not entered yet. Select the current status; the hours table fills from work patterns with it.");
            }
            else
            {
                // Sea is blue, Port is green, and every other position shares one amber colour.
                chip.Text = VesselStatus.Name(last.Position);
                (chipBox.Background, chip.Foreground) = last.Position switch
                {
                    ShipPosition.Sea => (new SolidColorBrush(Color.FromRgb(30, 64, 175)), Brushes.White),
                    ShipPosition.Port => (new SolidColorBrush(Color.FromRgb(22, 101, 52)), Brushes.White),
                    _ => (new SolidColorBrush(Color.FromRgb(146, 64, 14)), Brushes.White),
                };
                // Today's date is passed as a DateOnly, so the change text is computed against the
                // calendar day rather than the current time.
                info.Text = VesselStatus.LastChangeText(last, DateOnly.FromDateTime(DateTime.Today))
                    + Lang.T(" · Doğru değilse durum değişikliğini girmeyi unutmuş olabilirsiniz.", " · If this is wrong, a status change may not have been entered.");
            }

            // Butonlar aynı tablonun kurallarından listelenir.
            buttons.Children.Clear();
            // The buttons are cleared first, so repeated refreshes replace them instead of
            // appending. The options depend only on the last position, or on null when nothing is
            // recorded.
            foreach (var option in VesselStatus.NextOptions(last?.Position))
            {
                var label = option switch
                {
                    ShipPosition.Sea => Lang.T("🚢  Seyire çıkış", "🚢  Departure"),
                    ShipPosition.Port => Lang.T("⚓  Limana varış", "⚓  Port arrival"),
                    _ => Lang.T("Demire varış", "Anchoring"),
                };
                var button = new Button
                {
                    Content = label,
                    Margin = new Thickness(8, 0, 0, 0),
                    Padding = new Thickness(16, 10, 16, 10),
                    // Doygun su rengi metnin akça değil gece renginde okunmasını ister.
                    Background = (Brush)Application.Current.FindResource("Accent"),
                    Foreground = new SolidColorBrush(Color.FromRgb(11, 20, 36)),
                    FontWeight = FontWeights.SemiBold,
                };
                // The C# foreach variable is fresh on each pass, so each button opens the window
                // for its own option.
                button.Click += async (_, _) => await Open(option);
                buttons.Children.Add(button);
            }
            // The event button is added after the status options on every refresh, whatever the
            // current status is.
            var other = new Button
            {
                Content = Lang.T("+  Manevra / talim / bunker", "+  Manoeuvre / drill / bunkering"),
                Margin = new Thickness(8, 0, 0, 0),
                Padding = new Thickness(16, 10, 16, 10),
            };
            other.Click += async (_, _) => await OpenEvent();
            buttons.Children.Add(other);
        }
        catch (Exception exception) when (exception is not OutOfMemoryException)
        {
            // Any failure except OutOfMemoryException only replaces the info text. The chip and
            // buttons keep whatever state they had reached before the throw.
            info.Text = Lang.T("Gemi durumu okunamadı: ", "Ship status could not be read: ") + exception.GetBaseException().Message;
        }
    }

    private async Task Open(ShipPosition target)
    {
        var window = new StatusChangeWindow(target, crew, schedules, logs, events)
        { Owner = Window.GetWindow(this) };
        // ShowDialog returns a nullable bool, and only an explicit true counts as a saved change.
        // A false or null result exits without refreshing.
        if (window.ShowDialog() != true)
        {
            return;
        }

        // The notice is shown only when the window produced one, and it is shown before the
        // refresh.
        if (window.ManualDayNotice is { } notice)
        {
            MessageBox.Show(Window.GetWindow(this), notice, Lang.T("Olay", "Event"),
                MessageBoxButton.OK, MessageBoxImage.Information);
        }

        // The card refreshes itself before notifying, so it already shows the new status while
        // Changed handlers run.
        await RefreshAsync();
        if (Changed is not null)
        {
            await Changed();
        }
    }

    private async Task OpenEvent()
    {
        var window = new EventWindow(null, crew, schedules, logs, events) { Owner = Window.GetWindow(this) };
        if (window.ShowDialog() != true)
        {
            return;
        }

        if (window.ManualDayNotice is { } notice)
        {
            MessageBox.Show(Window.GetWindow(this), notice, Lang.T("Olay", "Event"),
                MessageBoxButton.OK, MessageBoxImage.Information);
        }

        // Unlike Open, this path does not call RefreshAsync; the card is updated only if a Changed
        // handler refreshes it.
        if (Changed is not null)
        {
            await Changed();
        }
    }
}
