/*
 * Adds or edits a WorkEvent in a dialog. The constructor fills the code picker, date, times and
 * note from the existing event or from defaults. Once the window has loaded, it fetches crew and
 * schedule assignments and shows one checkbox per person. Save parses the inputs, collects the
 * checked crew, builds and validates the event through WorkEvent.Times and Validate, and stores
 * it. It then uses ManualNotice to report picked crew who already have a daily log on a covered
 * day, exposed through ManualDayNotice. Any failure shows the base exception message in ErrorText.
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

public partial class EventWindow : Window
{
    /// <summary>
    /// Null means the dialog is adding a new event rather than editing one.
    /// </summary>
    private readonly WorkEvent? existing;
    private readonly ICrewRepository crew;
    private readonly IScheduleRepository schedules;
    private readonly SqliteDailyLogRepository logs;
    private readonly IWorkEventRepository events;
    /// <summary>
    /// Fixed for the life of the window, so every save attempt of a new event uses the same id.
    /// </summary>
    private readonly Guid newId = Guid.NewGuid();
    /// <summary>
    /// Both lists stay empty until the Loaded handler finishes, and Aboard treats a person with no
    /// assignment as aboard.
    /// </summary>
    private IReadOnlyList<CrewMember> people = Array.Empty<CrewMember>();
    private IReadOnlyList<CrewSchedule> assignments = Array.Empty<CrewSchedule>();

    /// <summary>
    /// Set only after a successful save, and null when none of the picked crew has a logged day
    /// inside the event.
    /// </summary>
    public string? ManualDayNotice { get; private set; }

    public EventWindow(WorkEvent? existing, ICrewRepository crew, IScheduleRepository schedules,
        SqliteDailyLogRepository logs, IWorkEventRepository events)
    {
        InitializeComponent();
        this.existing = existing;
        this.crew = crew;
        this.schedules = schedules;
        this.logs = logs;
        this.events = events;
        Loc.Apply(this);
        Title = TitleText.Text = existing is null ? Lang.T("Olay ekle", "Add event") : Lang.T("Olayı düzenle", "Edit event");

        var choices = WorkEvent.NewCodes.Select(c => new KeyValuePair<char, string>(c, $"{WorkEvent.Name(c)} ({c})")).ToList();
        // 'X' is added to the choices only when the event being edited already carries that code.
        if (existing?.Code == 'X') choices.Add(new('X', WorkEvent.Name('X')));
        CodePicker.ItemsSource = choices;
        CodePicker.SelectedValue = existing?.Code ?? 'M';

        // The rounded current time is only the default start of a new event; the end box is left
        // blank so it must be typed.
        var now = VesselStatus.RoundDown(DateTime.Now);
        DateBox.SelectedDate = existing?.From.Date ?? DateTime.Today;
        FromBox.Text = (existing?.From ?? now).ToString("HH:mm", CultureInfo.InvariantCulture);
        ToBox.Text = existing?.To.ToString("HH:mm", CultureInfo.InvariantCulture) ?? "";
        NoteBox.Text = existing?.Note ?? "";
        // Loading runs after the window is shown, so a failure here leaves the crew list empty and
        // the message in ErrorText.
        Loaded += async (_, _) =>
        {
            try
            {
                people = await crew.ListAsync();
                assignments = await schedules.ListAssignmentsAsync();
                ShowCrew();
            }
            catch (Exception ex) when (ex is not OutOfMemoryException) { ErrorText.Text = ex.GetBaseException().Message; }
        };
    }

    // Is this person on board on that day — bounded by their latest assignment:
    // onboard to offboard. A new event defaults to those aboard.
    private bool Aboard(CrewMember c, DateOnly day)
    {
        // Takes the latest assignment in force on the day, e.g. with assignments effective 1 Mar
        // and 10 Mar, day 5 Mar uses the 1 Mar one.
        var a = assignments.Where(x => x.CrewId == c.Id && x.EffectiveFrom <= day)
            .OrderByDescending(x => x.EffectiveFrom).FirstOrDefault();
        if (a is null) return true;
        // A null Joined or Left leaves that side open, so only dates outside a set boundary count
        // as off board.
        return (a.Joined is null || a.Joined <= day) && (a.Left is null || a.Left >= day);
    }

    private void ShowCrew()
    {
        var day = DateOnly.FromDateTime(DateBox.SelectedDate ?? DateTime.Today);
        CrewChecks.ItemsSource = people.Select(c =>
        {
            bool aboard = Aboard(c, day);
            // Tag carries the CrewMember that Save reads back; a new event pre-checks those
            // aboard, an edit keeps its stored crew.
            return new CheckBox
            {
                Content = c.Name + " — " + c.Rank + (aboard ? "" : Lang.T(" (gemide değil)", " (not on board)")),
                Tag = c,
                Opacity = aboard ? 1 : 0.5,
                IsChecked = existing is null ? aboard : existing.Crew.Contains(c.Id)
            };
        }).ToList();
        if (people.Count == 0) ErrorText.Text = Lang.T("Kayıtlı personel yok. Önce PERSONEL sekmesinden ekleyin.", "No crew recorded. Add them first in the CREW tab.");
    }

    private void DateChanged(object sender, SelectionChangedEventArgs e)
    {
        // IsLoaded blocks the call while the constructor sets the date before crew is loaded, and
        // edits keep their own selection.
        if (IsLoaded && existing is null) ShowCrew();
    }

    // SS:dd as the engineers write it; h:mm, h.mm and HH.mm also read, since
    // people do type the dot rather than hunt for the colon key.
    private static TimeOnly ParseTime(string text, string label)
    {
        // "7.45" and "07:45" both give 07:45; text such as "7:5" matches no format and throws with
        // the field's label.
        if (!TimeOnly.TryParseExact(text.Trim(), new[] { "HH:mm", "H:mm", "HH.mm", "H.mm" },
                CultureInfo.InvariantCulture, DateTimeStyles.None, out var t))
            throw new InvalidOperationException(Lang.T(
                label + " için saati SS:dd biçiminde yazın (ör. 14:30).",
                label + ": write the time as HH:mm (e.g. 14:30)."));
        return t;
    }

    private async void Save(object sender, RoutedEventArgs e)
    {
        // Re-enabled only in the catch, since a successful save closes the dialog through
        // DialogResult.
        SaveButton.IsEnabled = false;
        try
        {
            var day = DateOnly.FromDateTime(DateBox.SelectedDate ?? throw new InvalidOperationException(Lang.T("Tarih seçin.", "Select a date.")));
            var from = ParseTime(FromBox.Text, Lang.T("Başlangıç", "Start"));
            var to = ParseTime(ToBox.Text, Lang.T("Bitiş", "End"));
            // Only equal times are rejected here; start and end instants come from
            // WorkEvent.Times.
            if (from == to) throw new InvalidOperationException(Lang.T("Başlangıç ve bitiş aynı olamaz.", "Start and end cannot be the same."));
            var picked = ((IEnumerable<CheckBox>?)CrewChecks.ItemsSource ?? Array.Empty<CheckBox>())
                .Where(c => c.IsChecked == true).Select(c => (CrewMember)c.Tag!).ToList();
            if (picked.Count == 0) throw new InvalidOperationException(Lang.T("En az bir personel seçin.", "Select at least one crew member."));

            var (start, end) = WorkEvent.Times(day, from, to);
            // Editing keeps the existing Id; a new event gets one made with the window, so a save
            // retried after a failure replaces the stored event instead of adding it twice.
            var ev = new WorkEvent(existing?.Id ?? newId, (char)CodePicker.SelectedValue!,
                start, end, picked.Select(p => p.Id).ToList(), NoteBox.Text.Trim()).Validate();
            await events.SaveAsync(ev);
            // Runs after the event is stored, so an error here still leaves the event saved, and a
            // retry overwrites it through the same id.
            ManualDayNotice = await ManualNotice(ev, picked, logs);
            DialogResult = true;
        }
        catch (Exception ex) when (ex is not OutOfMemoryException)
        {
            ErrorText.Text = ex.GetBaseException().Message;
            SaveButton.IsEnabled = true;
        }
    }

    // Days both overlapped by the event and hand-edited are not repainted by the
    // event write. The save still counts the event; the user decides
    // whether those cells need fixing or returning to the automatic pattern.
    public static async Task<string?> ManualNotice(WorkEvent ev, IReadOnlyList<CrewMember> picked, SqliteDailyLogRepository logs)
    {
        var hit = new List<string>();
        foreach (var p in picked)
            foreach (var d in VesselStatus.Split(ev.From, ev.To).Keys)
                if (await logs.GetAsync(p.Id, d) is not null) { hit.Add($"{p.Name} ({d:dd.MM})"); break; }
        return hit.Count == 0
            ? null
            : Lang.T("Not: ", "Note: ") + string.Join(", ", hit) + Lang.T(" için bu gün saat tablosunda elle düzenlenmiş. Olay o günlere işlenmedi; gerekirse tablodaki ↺ ile otomatik düzene döndürün veya elle işaretleyin.",
                " : this day was edited by hand in the hours table. The event was not applied to those days; if needed use ↺ in the table to return to the automatic pattern, or mark it by hand.");
    }

    /// <summary>
    /// Closes the dialog reporting that nothing was saved.
    /// </summary>
    private void Cancel(object sender, RoutedEventArgs e) => DialogResult = false;
}
