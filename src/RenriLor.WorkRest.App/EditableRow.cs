/*
 * Models one editable day of a work/rest timeline for WPF data binding. Each TimelineRow wraps a
 * DailyLog and builds one TimelineCell per slot character. Cells raise notifications for their own
 * visuals, while the row re-raises its totals, comment and label after each edit. RowState
 * captures slots, custom comment and offset through State, and Apply restores them. ToLog turns
 * the current state into a validated DailyLog, and Accept makes a saved log the new baseline. The
 * owner supplies the Changed and WeekRestSource callbacks.
 */
using System.ComponentModel;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Windows.Media;
using RenriLor.WorkRest.Core;

namespace RenriLor.WorkRest.App;

/// <summary>
/// A record compares by value, so Dirty can test a whole snapshot with one inequality.
/// </summary>
public sealed record RowState(string Slots, string Comment, string Offset);

public sealed class TimelineCell(char value, bool hideUnknown = false) : INotifyPropertyChanged
{
    public event PropertyChangedEventHandler? PropertyChanged;
    private char code = value;
    private bool highlighted;
    public char Code
    {
        get => code;
        set
        {
            if (code == value) return;
            code = value;
            // Symbol, Background and HighlightBrush all derive from code, so one change must
            // notify all three.
            foreach (var name in new[] { "Symbol", "Background", "HighlightBrush" }) PropertyChanged?.Invoke(this, new(name));
        }
    }
    /// <summary>
    /// Rest ('.') shows blank, and '?' is hidden when the row passes hideUnknown, which it does for
    /// future rows and all-unknown days.
    /// </summary>
    public string Symbol => code switch { '.' => "", '?' => hideUnknown ? "" : "?", 'X' => "X", _ => $"{code}" };
    /// <summary>
    /// A new brush is built on every read from the mapped colour string.
    /// </summary>
    public Brush Background => new SolidColorBrush((Color)ColorConverter.ConvertFromString(code switch
    {
        'X' => "#A7ECE5",
        'M' => "#F5C78A",
        'D' => "#D8C2F0",
        'B' => "#ABD6F4",
        _ => "#F1F5F9"
    }));
    private static readonly Brush Amber = new SolidColorBrush(Color.FromRgb(245, 158, 11));
    public bool Highlighted
    {
        get => highlighted;
        set { if (highlighted == value) return; highlighted = value; PropertyChanged?.Invoke(this, new("HighlightBrush")); }
    }
    public Brush HighlightBrush => highlighted ? Amber : Background;
}

public sealed class TimelineRow : INotifyPropertyChanged
{
    public event PropertyChangedEventHandler? PropertyChanged;
    private readonly System.Collections.Generic.IReadOnlyList<VesselStateChange> states;
    private string customComment;
    private string offset;
    public DailyLog Original { get; private set; }
    public string BaseLabel { get; }
    public string Label => BaseLabel + (Original.Revision > 0 ? " ✎" : "") + (Dirty ? " *" : "");
    public string Origin { get; private set; }
    public string Comment
    {
        // A custom comment wins. A future row whose slots are all '?' shows nothing. Otherwise the
        // comment is generated from the day, slots and vessel states.
        get => customComment != "" ? customComment : Future && Slots().All(c => c == '?') ? "" : DayComment.For(Original.Day, Slots(), states);
        set
        {
            var automatic = DayComment.For(Original.Day, Slots(), states);
            var text = (value ?? "").Trim();
            // Text equal to the generated comment is stored as empty, so the row keeps following
            // the generated text as slots change.
            customComment = text == automatic ? "" : text;
            Notify();
        }
    }
    public bool Future { get; }
    public System.Func<TimelineRow, double?>? WeekRestSource { get; set; }
    public System.Action? Changed { get; set; }
    private double? WeekRest => Future ? null : WeekRestSource?.Invoke(this);
    public string WeekDisplay => WeekRest?.ToString("0.#") ?? "";
    /// <summary>
    /// Only a known value below 77 counts as low; null from a future row or a missing source gives
    /// false.
    /// </summary>
    public bool WeekLow => WeekRest is < 77;
    public System.Windows.Visibility ResetVisibility => Original.Revision > 0 ? System.Windows.Visibility.Visible : System.Windows.Visibility.Collapsed;
    public void NotifyWeek()
    {
        PropertyChanged?.Invoke(this, new(nameof(WeekDisplay)));
        PropertyChanged?.Invoke(this, new(nameof(WeekLow)));
    }
    public TimelineCell[] Cells { get; }
    /// <summary>
    /// Each cell is half an hour, so 16 work cells give 8.
    /// </summary>
    public double Work => Cells.Count(x => x.Code is 'B' or 'D' or 'M' or 'X') / 2.0;
    public double Rest => Cells.Count(x => x.Code == '.') / 2.0;
    public double Unknown => Cells.Count(x => x.Code == '?') / 2.0;
    /// <summary>
    /// A row whose unknown time totals 24 hours shows blank, and a partly unknown row shows a dash,
    /// because the totals would be incomplete.
    /// </summary>
    public string WorkDisplay => Unknown == 24 ? "" : Unknown > 0 ? "—" : Work.ToString("0.#");
    public string RestDisplay => Unknown == 24 ? "" : Unknown > 0 ? "—" : Rest.ToString("0.#");
    /// <summary>
    /// The stored comment goes through Stored, so a generated comment in the log compares equal to
    /// an empty custom one.
    /// </summary>
    public bool Dirty => State() != new RowState(Original.Slots, Stored(Original.Comment), DailyLog.FormatOffset(Original.UtcOffsetMinutes));
    public TimelineRow(DailyLog log, string label, string origin = "", System.Collections.Generic.IReadOnlyList<VesselStateChange>? states = null, bool future = false)
    {
        Original = log; BaseLabel = label; Origin = origin; Future = future; this.states = states ?? System.Array.Empty<VesselStateChange>();
        Cells = log.Slots.Select(c => new TimelineCell(c, future || log.Slots.All(x => x == '?'))).ToArray();
        customComment = Stored(log.Comment); offset = DailyLog.FormatOffset(log.UtcOffsetMinutes);
    }
    private static string Stored(string comment) => DayComment.IsAuto(comment) ? "" : comment.Trim();
    private string Slots() => new(Cells.Select(x => x.Code).ToArray());
    public RowState State() => new(Slots(), customComment, offset);
    public void Apply(RowState state)
    {
        // state.Slots and Cells must hold at least SlotCount entries, and only cells whose code
        // differs raise notifications.
        for (var i = 0; i < DayConverter.SlotCount; i++) Cells[i].Code = state.Slots[i];
        customComment = state.Comment; offset = state.Offset;
        NotifyAll(); Changed?.Invoke();
    }
    public void Paint(int index, char value)
    {
        Cells[index].Code = value; NotifyAll(); Changed?.Invoke();
    }
    /// <summary>
    /// The offset is trimmed before parsing, and Validate runs on the result, so a bad offset or
    /// slot string surfaces here.
    /// </summary>
    public DailyLog ToLog() => (Original with { Slots = Slots(), Comment = customComment, UtcOffsetMinutes = DailyLog.ParseOffset(offset.Trim()) }).Validate();
    /// <summary>
    /// Swapping the baseline makes Dirty false for the saved state without touching the cells or
    /// the comment.
    /// </summary>
    public void Accept(DailyLog log)
    {
        Original = log;
        Origin = "Elle / Manual";
        NotifyAll(); PropertyChanged?.Invoke(this, new(nameof(ResetVisibility))); Changed?.Invoke();
    }
    private void Notify([CallerMemberName] string? name = null) { PropertyChanged?.Invoke(this, new(name)); PropertyChanged?.Invoke(this, new(nameof(Label))); }
    private void NotifyAll()
    {
        foreach (var name in new[] { nameof(Comment), nameof(Work), nameof(Rest), nameof(Unknown), nameof(Label), nameof(WorkDisplay), nameof(RestDisplay), nameof(Origin) }) PropertyChanged?.Invoke(this, new(name));
    }
}
