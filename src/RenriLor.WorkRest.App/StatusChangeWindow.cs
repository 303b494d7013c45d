/*
 * Records a vessel status change (sea, or port/anchor) at a half-hour time and can add one
 * manoeuvre work event for crew who are on board that day. The constructor fills in default date
 * and times. When the window loads, the crew list is filtered by each member's latest schedule
 * assignment and shown as checkboxes, all ticked. Save checks the input, stores the state change,
 * then stores the manoeuvre event. It sets ManualDayNotice and DialogResult so the caller can read
 * the outcome after the dialog closes.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using RenriLor.WorkRest.Core;
using RenriLor.WorkRest.Infrastructure;

namespace RenriLor.WorkRest.App;

/// <summary>Status-change entry: records the vessel status change and optionally adds a manoeuvre for the selected crew in the same go.</summary>
public partial class StatusChangeWindow : Window {
  private readonly ShipPosition target; private readonly ICrewRepository crew; private readonly IScheduleRepository schedules; private readonly SqliteDailyLogRepository logs; private readonly IWorkEventRepository events;
  /// <summary>
  /// Stays null unless a manoeuvre event was saved; it then holds whatever EventWindow.ManualNotice
  /// returned for that event.
  /// </summary>
  public string? ManualDayNotice { get; private set; }
  public StatusChangeWindow(ShipPosition target, ICrewRepository crew, IScheduleRepository schedules, SqliteDailyLogRepository logs, IWorkEventRepository events) {
    InitializeComponent(); this.target = target; this.crew = crew; this.schedules = schedules; this.logs = logs; this.events = events; Loc.Apply(this);
    Title = TitleText.Text = VesselStatus.ChangeTitle(target);
    // Uses the same rounding that Save applies, so the default time matches what would be stored.
    DateTime t = VesselStatus.RoundDown(DateTime.Now);
    DateBox.SelectedDate = DateTime.Today; TimeBox.Text = t.ToString("HH:mm", CultureInfo.InvariantCulture);
    // The default manoeuvre is the hour ending at the status time; for example, 14:30 gives
    // 13:30–14:30.
    FromBox.Text = t.AddHours(-1).ToString("HH:mm", CultureInfo.InvariantCulture); ToBox.Text = t.ToString("HH:mm", CultureInfo.InvariantCulture);
    HintText.Text = Lang.T("Bu saatten itibaren herkes " + (target == ShipPosition.Sea ? "seyir (vardiya)" : "liman/demir") + " düzenine geçer. Manevra saatleri seçilen personele M olarak işlenir. Saatler yarım saate yuvarlanır.",
      "From this time everyone follows the " + (target == ShipPosition.Sea ? "sea (watch)" : "port/anchor") + " pattern. Manoeuvre hours are marked M for the selected crew. Times are rounded to the half hour.");
    // The crew list is filled after the window is shown, using the date selected at that moment.
    Loaded += async (_, _) => await LoadCrewAsync();
  }
  private async Task LoadCrewAsync() { try {
    DateOnly day = DateOnly.FromDateTime(DateBox.SelectedDate ?? DateTime.Today); var assignments = await schedules.ListAssignmentsAsync();
    // ONLY crew actually on board on the selected date (joined and not yet left); missing assignment -> legacy, always on board
    List<CrewMember> onboard = (await crew.ListAsync()).Where(c => {
      // Picks the newest assignment already in effect on the day; with assignments starting Jan 1
      // and Mar 1, a day of Feb 10 uses the Jan 1 one.
      CrewSchedule? s = assignments.Where(x => x.CrewId == c.Id && x.EffectiveFrom <= day).OrderByDescending(x => x.EffectiveFrom).FirstOrDefault();
      if (s == null) return true; // legacy fallback: treat as on board
      // A missing Joined or Left counts as open-ended, and both ends are inclusive, so someone
      // leaving on this day is still listed.
      return (s.Joined is not { } j || j <= day) && (s.Left is not { } l || l >= day);
    }).ToList();
    // The checkbox Tag carries the CrewMember that Save reads back.
    CrewChecks.ItemsSource = onboard.Select(c => new CheckBox { Content = c.Name + " · " + c.Rank, Tag = c, IsChecked = true }).ToList();
    if (onboard.Count == 0) ErrorText.Text = Lang.T("Gemide kayıtlı personel yok; yalnız durum değişikliği kaydedilir.", "No crew on board; only the status change is saved.");
  } catch (Exception ex) when (ex is not OutOfMemoryException) { ErrorText.Text = ex.GetBaseException().Message; } }
  /// <summary>
  /// The null check is needed because the Checked event can fire during InitializeComponent, before
  /// ManeuverPanel is connected.
  /// </summary>
  private void ManeuverToggled(object sender, RoutedEventArgs e) { if (ManeuverPanel != null) ManeuverPanel.Visibility = (ManeuverCheck.IsChecked ?? false) ? Visibility.Visible : Visibility.Collapsed; }
  /// <summary>
  /// Accepts a colon or a dot and a one- or two-digit hour, so "9.15" parses as 09:15; the message
  /// it throws is shown by Save's catch.
  /// </summary>
  private static TimeOnly ParseTime(string text, string label) { string t = text.Trim(); if (!TimeOnly.TryParseExact(t, ["HH:mm", "H:mm", "HH.mm", "H.mm"], CultureInfo.InvariantCulture, DateTimeStyles.None, out TimeOnly parsed)) throw new InvalidOperationException(Lang.T(label + " için saati SS:dd biçiminde yazın (ör. 14:30).", label + ": write the time as HH:mm (e.g. 14:30)."));
    return parsed; }
  private async void Save(object sender, RoutedEventArgs e) {
    // Blocks a double submit; it is re-enabled only when saving fails.
    SaveButton.IsEnabled = false;
    try {
      if (DateBox.SelectedDate is not { } pickedDate) throw new InvalidOperationException(Lang.T("Tarih seçin.", "Select a date."));
      // Only the date is compared, so a time later today is accepted.
      DateOnly day = DateOnly.FromDateTime(pickedDate); if (day > DateOnly.FromDateTime(DateTime.Today)) throw new InvalidOperationException(Lang.T("İleri tarihli durum değişikliği girilemez. Gün geldiğinde girin.", "A future status change cannot be entered. Enter it when the day comes."));
      DateTime at = VesselStatus.RoundDown(day.ToDateTime(ParseTime(TimeBox.Text, Lang.T("Durum saati", "Status time"))));
      var maneuverCrew = new List<CrewMember>(); DateTime maneuverStart = default, maneuverEnd = default;
      if (ManeuverCheck.IsChecked == true) {
        TimeOnly maneuverFrom = ParseTime(FromBox.Text, Lang.T("Manevra başlangıç", "Manoeuvre start")); TimeOnly maneuverTo = ParseTime(ToBox.Text, Lang.T("Manevra bitiş", "Manoeuvre end"));
        // Equal times are rejected. After the interval is built, a range whose end falls past the
        // selected date is moved back one day so that it ends on that day.
        if (maneuverFrom == maneuverTo) throw new InvalidOperationException(Lang.T("Manevra başlangıç ve bitiş saatini girin ya da \"Manevra da ekle\" işaretini kaldırın.", "Enter the manoeuvre start and end, or untick \"Also add manoeuvre\"."));
        (maneuverStart, maneuverEnd) = WorkEvent.Times(day, maneuverFrom, maneuverTo); if (maneuverEnd.Date > day.ToDateTime(TimeOnly.MinValue)) { maneuverStart = maneuverStart.AddDays(-1); maneuverEnd = maneuverEnd.AddDays(-1); }
        maneuverCrew = (CrewChecks.ItemsSource as IEnumerable<CheckBox> ?? []).Where(c => c.IsChecked ?? false).Select(c => (CrewMember)c.Tag!).ToList();
        // An empty selection is an error only when crew were listed; with no crew, only the status
        // is saved.
        if (maneuverCrew.Count == 0 && CrewChecks.Items.Count > 0) throw new InvalidOperationException(Lang.T("Manevra için en az bir personel seçin.", "Select at least one crew member for the manoeuvre."));
      }
      IReadOnlyList<VesselStateChange> changes = await schedules.ListStatesAsync();
      // A state at exactly the same rounded time blocks saving.
      if (changes.Any(c => c.EffectiveLocal == at)) throw new InvalidOperationException(Lang.T($"{at:dd.MM.yyyy HH:mm} için zaten bir durum kaydı var. SEFER & OLAYLAR sekmesinden düzeltin.", $"A status record already exists for {at:dd.MM.yyyy HH:mm}. Correct it in the VOYAGE & EVENTS tab."));
      VesselStateChange? last = VesselStatus.Last(changes, at);
      // The UTC offset is taken from the state that VesselStatus.Last returns for this time, or
      // else from this machine's local zone at that time.
      int offset = last?.UtcOffsetMinutes ?? (int)TimeZoneInfo.Local.GetUtcOffset(at).TotalMinutes;
      await schedules.SaveStateAsync(new VesselStateChange(at, target, offset, 0));
      if (maneuverCrew.Count > 0) {
        var evt = new WorkEvent(Guid.NewGuid(), 'M', maneuverStart, maneuverEnd, maneuverCrew.Select(p => p.Id).ToList(), VesselStatus.Name(target)).Validate();
        // The status is already stored at this point, so if this step fails, a retry meets the
        // duplicate-time check.
        await events.SaveAsync(evt); ManualDayNotice = await EventWindow.ManualNotice(evt, maneuverCrew, logs);
      }
      DialogResult = true;
    } catch (Exception ex) when (ex is not OutOfMemoryException) { ErrorText.Text = ex.GetBaseException().Message; SaveButton.IsEnabled = true; }
  }
  private void Cancel(object sender, RoutedEventArgs e) => DialogResult = false;
}
