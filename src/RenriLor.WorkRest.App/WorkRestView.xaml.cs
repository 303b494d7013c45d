/*
 * Drives a WPF grid for editing crew work and rest in half-hour slots, either one day for all crew
 * who are aboard or every day of one month for a single person. LoadRowsAsync resolves each row
 * from the saved log, the schedule assignments, ship states and shared events through the schedule
 * generator. It also pre-resolves up to six earlier days so each row can show a 7-day rest total.
 * Mouse strokes, header clicks and comment edits first push a snapshot of every row onto the undo
 * stack. Save sends only dirty rows as one batch. The `busy` flag blocks re-entry during async
 * work, and `suppress` keeps picker changes made in code from triggering a reload.
 */
using System.Collections.ObjectModel;
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows.Media;
using RenriLor.WorkRest.Core;

namespace RenriLor.WorkRest.App;

public partial class WorkRestView
{
    private readonly ICrewRepository crewRepository;
    private readonly IDailyLogRepository logs;
    private readonly IScheduleRepository schedules;
    /// <summary>
    /// Optional; when it is null, resolution gets an empty event list.
    /// </summary>
    private readonly IWorkEventRepository? events;
    /// <summary>
    /// Optional; when it is null, earlier days that have no definition or are not aboard get no
    /// rest value.
    /// </summary>
    private readonly IPriorRestRepository? prior;
    private readonly IScheduleGenerator generator = new ScheduleGenerator();
    /// <summary>
    /// Rest hours for days before the loaded rows, keyed by crew and day. Null means unknown, which
    /// makes every 7-day total that needs that day unknown.
    /// </summary>
    private Dictionary<(Guid CrewId, DateOnly Day), double?> earlierRest = [];
    private readonly ObservableCollection<TimelineRow> rows = [];
    /// <summary>
    /// Each entry holds one RowState per row, in row order. It only fits the row set it was taken
    /// from, so loads and saves clear both stacks.
    /// </summary>
    private readonly Stack<RowState[]> undo = new();
    private readonly Stack<RowState[]> redo = new();
    /// <summary>
    /// `suppress` starts true so the picker setup in the constructor does not start a load.
    /// `strokeRemembered` limits one drag stroke to a single undo entry.
    /// </summary>
    private bool suppress = true, busy, english, painting, strokeRemembered, loadedMonthly;
    /// <summary>
    /// Brush codes match the button tags and the 1–5 shortcut keys ('X', 'M', 'D', 'B', '.').
    /// </summary>
    private char brush = 'X';
    /// <summary>
    /// The crew and date last loaded successfully; RestoreSelection returns the pickers to these
    /// values.
    /// </summary>
    private Guid? loadedCrew;
    private DateTime loadedDate = DateTime.Today;
    /// <summary>
    /// Upper and lower header text blocks for each slot column, kept so HighlightColumn can
    /// recolour them.
    /// </summary>
    private readonly (TextBlock Upper, TextBlock Lower)[] headers = new (TextBlock, TextBlock)[DayConverter.SlotCount];
    /// <summary>
    /// -1 means no column is highlighted.
    /// </summary>
    private int highlightedColumn = -1;
    private bool Monthly => MonthlyMode.IsChecked == true;
    public bool CanUndoChanges => !busy && undo.Count > 0;
    public bool CanRedoChanges => !busy && redo.Count > 0;

    public WorkRestView(ICrewRepository crewRepository, IDailyLogRepository logs, IScheduleRepository schedules,
        IWorkEventRepository? events = null, IPriorRestRepository? prior = null)
    { InitializeComponent(); this.crewRepository = crewRepository; this.logs = logs; this.schedules = schedules; this.events = events; this.prior = prior;
      // The date picker is limited to the demo window around today. `suppress` is cleared only at
      // the end, so setting SelectedDate here does not load rows.
      var today = DateOnly.FromDateTime(DateTime.Today); DayPicker.DisplayDateStart = DemoMode.WindowStart(today).ToDateTime(TimeOnly.MinValue); DayPicker.DisplayDateEnd = DemoMode.WindowEnd(today).ToDateTime(TimeOnly.MinValue); DayPicker.SelectedDate = DateTime.Today; Table.ItemsSource = rows; SetLanguage(false); suppress = false; }
    /// <summary>
    /// Returns the Turkish text, or the English text when `english` is set.
    /// </summary>
    private string L(string tr,string en)=>english?en:tr;
    /// <summary>
    /// Columns are rebuilt because their header texts are created in the current language.
    /// </summary>
    public void SetLanguage(bool en){english=en;DailyMode.Content=L("Günlük (tüm personel)","Daily (all crew)");MonthlyMode.Content=L("Aylık (tek kişi)","Monthly (one person)");MonthPrev.ToolTip=L("Önceki ay","Previous month");MonthNext.ToolTip=L("Sonraki ay","Next month");DayPrev.ToolTip=L("Önceki gün","Previous day");DayNext.ToolTip=L("Sonraki gün","Next day");TodayButton.Content=L("Bugün","Today");SaveButton.Content=L("Değişiklikleri kaydet","Save changes");UndoButton.Content=L("↶ Geri al","↶ Undo");RedoButton.Content=L("↷ İleri al","↷ Redo");ReloadButton.Content=L("Yeniden yükle","Reload");
        // The first character of a brush button's tag selects its label; any unlisted code is
        // labelled as erase.
        foreach(var b in BrushPanel.Children.OfType<Button>().Where(x=>x.Tag is string))b.Content=((string)b.Tag)[0] switch{'X'=>L("Çalışma  1","Work  1"),'M'=>L("Manevra  2","Manoeuvre  2"),'D'=>L("Talim  3","Drill  3"),'B'=>L("Bunker  4","Bunkering  4"),_=>L("Sil / Dinlenme  5","Erase / Rest  5")};
      Hint.Text=L("Vardiya ve gemi durumu otomatik uygulanır. Elle kaydedilen günler korunur. Fırçayla tıkla veya sürükle; dinlenme boş görünür, bilinmeyen hücre ? ile gösterilir. Tanım eksik satırlarda toplam gösterilmez. Kural dışı günler PANEL sekmesinde görünür.","Work patterns and ship positions from Definitions apply automatically. Manually saved days are preserved. Click or drag with a brush; rest appears blank and unknown cells show ?. Totals are unavailable for incomplete definitions. Days outside the rules are shown on the PANEL tab.");BuildColumns();UpdateTools();}
    /// <summary>
    /// Marks one slot column in every row and in its header. The upper header digit spans the whole
    /// hour, so both columns of the pair are coloured. For example, column 5 colours the upper
    /// blocks of columns 4 and 5 but only the lower block of column 5.
    /// </summary>
    private void HighlightColumn(int column)
    {
        // When the highlight is removed, the foreground goes back to the "Ink" resource reference
        // rather than a fixed brush, so it still follows resource changes.
        void Set(int i, bool on){if(i<0)return;foreach(var r in rows)r.Cells[i].Highlighted=on;var c=on?new SolidColorBrush(Color.FromRgb(245,158,11)):Brushes.Transparent;Brush? fore=on?new SolidColorBrush(Color.FromRgb(17,17,17)):null;void Fg(TextBlock tb){if(fore==null)tb.SetResourceReference(TextBlock.ForegroundProperty,"Ink");else tb.Foreground=fore;}
            foreach(var h in new[]{i/2*2,i/2*2+1}){headers[h].Upper.Background=c;Fg(headers[h].Upper);}headers[i].Lower.Background=c;Fg(headers[i].Lower);}
        // Cells are only touched when the column changes, because this runs on every mouse move.
        if(column!=highlightedColumn){Set(highlightedColumn,false);highlightedColumn=column;Set(column,true);}
    }
    /// <summary>
    /// During a paint stroke the highlight stays on the column under the pointer.
    /// </summary>
    private void ClearHighlight(object sender,MouseEventArgs e){if(!painting)HighlightColumn(-1);}
    private void BuildColumns()
    {
        // The header blocks are recreated below, so the old highlight index no longer refers to
        // anything.
        highlightedColumn=-1;
        // Row height is rounded to whole device pixels. At 125% scale, 27×1.25=33.75 rounds to 34,
        // which gives 27.2 DIPs.
        double scale=VisualTreeHelper.GetDpi(this).DpiScaleY,rowHeight=Math.Round(27*scale)/scale;Table.RowHeight=rowHeight;
        // Any stroke or open cell edit is closed before the columns they belong to are removed.
        if(painting)FinishStroke();Table.CommitEdit();Table.Columns.Clear();
        // Display index 0 is the label column; BeginPaint treats a click here as painting the
        // whole row.
        Table.Columns.Add(new DataGridTextColumn{Header=Monthly?L("Tarih","Date"):L("Personel","Crew"),Binding=new Binding("Label"),Width=170,MinWidth=170,IsReadOnly=true});
        // Slot column halfIndex sits at display index halfIndex+1, which the paint handlers
        // subtract back.
        for(int halfIndex=0;halfIndex<DayConverter.SlotCount;halfIndex++)
        {
            var cellVisual=new FrameworkElementFactory(typeof(TextBlock));
            cellVisual.SetBinding(TextBlock.TextProperty,new Binding($"Cells[{halfIndex}].Symbol"));
            cellVisual.SetBinding(TextBlock.BackgroundProperty,new Binding($"Cells[{halfIndex}].Background"));
            cellVisual.SetValue(TextBlock.ForegroundProperty,new SolidColorBrush(Color.FromRgb(11,20,36)));cellVisual.SetValue(TextBlock.TextAlignmentProperty,TextAlignment.Center);cellVisual.SetValue(VerticalAlignmentProperty,VerticalAlignment.Center);
            // The cell is wrapped in a border whose brush comes from the cell's highlight state.
            var highlight=new FrameworkElementFactory(typeof(Border));highlight.SetValue(Border.BorderThicknessProperty,new Thickness(2));highlight.SetBinding(Border.BorderBrushProperty,new Binding($"Cells[{halfIndex}].HighlightBrush"));highlight.SetBinding(Border.BackgroundProperty,new Binding($"Cells[{halfIndex}].Background"));highlight.SetValue(HeightProperty,rowHeight-1);highlight.AppendChild(cellVisual);
            string hour=(halfIndex/2).ToString("00");
            // Each half-hour column shows one digit of the two-digit hour. Column 14 shows "0"
            // right-aligned and column 15 shows "7" left-aligned, so the pair reads "07".
            var upperHalf=new TextBlock{Text=hour[halfIndex%2].ToString(),TextAlignment=halfIndex%2==0?TextAlignment.Right:TextAlignment.Left,FontSize=10};upperHalf.SetResourceReference(TextBlock.ForegroundProperty,"Ink");
            var lowerHalf=new TextBlock{Text=halfIndex%2==0?"00":"30",TextAlignment=TextAlignment.Center,FontSize=10};lowerHalf.SetResourceReference(TextBlock.ForegroundProperty,"Ink");
            // The tooltip gives the slot's span; halfIndex 15 gives "07:30 — 08:00".
            var headerPanel=new StackPanel{Width=halfIndex%2==0?18:17,ToolTip=$"{halfIndex/2:00}:{(halfIndex%2)*30:00} — {(halfIndex+1)/2:00}:{((halfIndex+1)%2)*30:00}"};
            headerPanel.Children.Add(upperHalf);headerPanel.Children.Add(lowerHalf);headers[halfIndex]=(upperHalf,lowerHalf);
            // Even (hour-start) columns get an explicit one-unit bottom border on top of the base
            // header style.
            var headerStyle=new Style(typeof(DataGridColumnHeader),(Style)FindResource(typeof(DataGridColumnHeader)));if(halfIndex%2==0)headerStyle.Setters.Add(new Setter(BorderThicknessProperty,new Thickness(0,0,0,1)));
            Table.Columns.Add(new DataGridTemplateColumn{Width=18,IsReadOnly=true,Header=headerPanel,CellTemplate=new DataTemplate{VisualTree=highlight},HeaderStyle=headerStyle});
        }
        Table.Columns.Add(new DataGridTextColumn{Header=L("Çal.","Work"),Binding=new Binding("WorkDisplay"),Width=44,MinWidth=44,IsReadOnly=true});
        Table.Columns.Add(new DataGridTextColumn{Header=L("Din.","Rest"),Binding=new Binding("RestDisplay"),Width=44,MinWidth=44,IsReadOnly=true});
        // Rows whose WeekLow flag is set show their 7-day rest in bold red.
        var weekStyle=new Style(typeof(TextBlock));weekStyle.Triggers.Add(new DataTrigger{Binding=new Binding("WeekLow"),Value=true,Setters={new Setter(TextBlock.ForegroundProperty,new SolidColorBrush(Color.FromRgb(255,138,128))),new Setter(TextBlock.FontWeightProperty,FontWeights.Bold)}});
        Table.Columns.Add(new DataGridTextColumn{Header=L("7 gün din.","7-day rest"),Binding=new Binding("WeekDisplay"),Width=68,MinWidth=68,IsReadOnly=true,ElementStyle=weekStyle});
        // The reset button appears only as far as ResetVisibility allows, and its clicks go to
        // ResetRow.
        var reset=new FrameworkElementFactory(typeof(Button));reset.SetValue(ContentControl.ContentProperty,"↺");reset.SetValue(PaddingProperty,new Thickness(7,0,7,0));reset.SetValue(MarginProperty,new Thickness(2));reset.SetValue(DockPanel.DockProperty,Dock.Right);reset.SetValue(ToolTipProperty,L("Elle değişikliği kaldır, otomatik düzene dön","Remove manual change, return to the automatic pattern"));reset.SetBinding(VisibilityProperty,new Binding("ResetVisibility"));reset.AddHandler(Button.ClickEvent,new RoutedEventHandler(ResetRow));
        var text=new FrameworkElementFactory(typeof(TextBlock));text.SetBinding(TextBlock.TextProperty,new Binding("Comment"));text.SetValue(VerticalAlignmentProperty,VerticalAlignment.Center);text.SetValue(TextBlock.TextTrimmingProperty,TextTrimming.CharacterEllipsis);text.SetValue(MarginProperty,new Thickness(3,0,3,0));
        var view=new FrameworkElementFactory(typeof(DockPanel));view.AppendChild(reset);view.AppendChild(text);
        // When the editor opens, it takes focus with the caret at the end, so typing continues the
        // existing comment.
        var edit=new FrameworkElementFactory(typeof(TextBox));edit.SetBinding(TextBox.TextProperty,new Binding("Comment"){Mode=BindingMode.TwoWay,UpdateSourceTrigger=UpdateSourceTrigger.PropertyChanged});edit.SetValue(TextBox.MaxLengthProperty,2000);edit.AddHandler(FrameworkElement.LoadedEvent,new RoutedEventHandler((s,_)=>{if(s is TextBox box){box.Focus();box.CaretIndex=box.Text.Length;}}));
        Table.Columns.Add(new DataGridTemplateColumn{Header=L("Yorum","Comment"),Width=165,CellTemplate=new DataTemplate{VisualTree=view},CellEditingTemplate=new DataTemplate{VisualTree=edit}});
    }
    /// <summary>
    /// Returns false while busy. It commits open edits first so Dirty is current. If the user
    /// agrees to discard, each row goes back to its loaded state, with automatic comments shown as
    /// empty, and undo and redo are cleared.
    /// </summary>
    public bool CanLeave() { if (busy) return false; FinishStroke(); Table.CommitEdit(DataGridEditingUnit.Cell,true); Table.CommitEdit(DataGridEditingUnit.Row,true); if (!rows.Any(x=>x.Dirty)) return true; if (MessageBox.Show(L("Kaydedilmemiş değişiklikler atılsın mı?","Discard unsaved changes?"),"RenriLor Work & Rest",MessageBoxButton.YesNo,MessageBoxImage.Question)!=MessageBoxResult.Yes) return false;
        foreach(var row in rows)row.Apply(new RowState(row.Original.Slots,DayComment.IsAuto(row.Original.Comment)?"":row.Original.Comment.Trim(),DailyLog.FormatOffset(row.Original.UtcOffsetMinutes)));undo.Clear();redo.Clear();UpdateTools();return true; }
    /// <summary>
    /// Sets the pickers to one day in daily mode under `suppress`, so no rows are loaded from here.
    /// </summary>
    public void ShowDay(DateOnly day) { suppress = true; try { DailyMode.IsChecked = true; MonthlyMode.IsChecked = false; DayPicker.SelectedDate = DemoClamp(day.ToDateTime(TimeOnly.MinValue)); } finally { suppress = false; } }
    /// <summary>
    /// Refreshes the crew list and keeps the loaded person if they are still listed, otherwise the
    /// first one. The load runs after `finally` because LoadRowsAsync returns at once while `busy`
    /// is set. A failed crew fetch shows the error and skips the load.
    /// </summary>
    public async Task ActivateAsync() { if (busy) return; SetBusy(true); suppress = true; try { var crew = await crewRepository.ListAsync(); CrewPicker.ItemsSource = crew; CrewPicker.SelectedItem = crew.FirstOrDefault(x => x.Id == loadedCrew) ?? crew.FirstOrDefault(); } catch (Exception exception) when (exception is not OutOfMemoryException) { Feedback.Text = exception.GetBaseException().Message; return; } finally { suppress = false; SetBusy(false); } await LoadRowsAsync(false); }
    /// <summary>
    /// A user change of mode, date or person reloads, asking first about unsaved edits.
    /// </summary>
    private async void SelectionChanged(object sender,RoutedEventArgs e) { if(!suppress) await LoadRowsAsync(true); }
    private async Task LoadRowsAsync(bool ask)
    {
        // Does nothing while another operation runs or when no date is chosen.
        if(busy || DayPicker.SelectedDate is not DateTime day) return;
        // If the user keeps their edits, the pickers snap back to what is loaded.
        if(ask && !CanLeave()) { RestoreSelection(); return; } SetBusy(true);
        try
        {
            var crew = (CrewPicker.ItemsSource as IEnumerable<CrewMember>)?.ToArray() ?? [];
            var persons = new List<(CrewMember Person, DateOnly Day)>();
            // Monthly mode plans one entry per calendar day of the selected person's month (29 for
            // February 2024). Daily mode plans each crew member on the chosen day.
            if(Monthly)
            {
                if(CrewPicker.SelectedItem is CrewMember selected)
                    for(int d=1; d<=DateTime.DaysInMonth(day.Year,day.Month); d++) persons.Add((selected,new DateOnly(day.Year,day.Month,d)));
            }
            else foreach(var person in crew) persons.Add((person,DateOnly.FromDateTime(day)));
            var list = new List<TimelineRow>();
            // Assignments, states and events are fetched once and shared by every resolution
            // below.
            var assignments = await schedules.ListAssignmentsAsync();
            var states = await schedules.ListStatesAsync();
            var sharedEvents = events is null ? [] : await events.ListAsync();
            foreach(var item in persons)
            {
                var log = await logs.GetAsync(item.Person.Id,item.Day);
                var resolved = generator.Resolve(item.Person.Id,item.Day,assignments,states,log,sharedEvents);
                // Daily mode omits people who are not aboard; monthly mode keeps every day so the
                // calendar has no gaps.
                if(Monthly || resolved.Origin != DayOrigin.NotAboard)
                {
                    // A clearly future day carries no outcome until real time reaches it,
                    // but an existing saved log is always real.
                    bool future = log is null && item.Day > DateOnly.FromDateTime(DateTime.Today)
                                  && resolved.Origin is (DayOrigin.Defined or DayOrigin.MissingPosition);
                    if(future) resolved = resolved with { Log = resolved.Log with { Slots=DailyLog.UnknownSlots, Comment="" } };
                    string origin = future ? L("Henüz gelmedi","Not yet")
                        : resolved.Origin switch {
                        DayOrigin.Manual=>L("Elle","Manual"),
                        DayOrigin.Defined=>L("Tanımdan","From definitions"),
                        DayOrigin.NotAboard=>L("Gemide değil","Not aboard"),
                        DayOrigin.ClockChange=>L("Saat değişimi","Clock change"),
                        DayOrigin.MissingDefinition=>L("Vardiya tanımla","Define work pattern"),
                        _=>L("Gemi durumu gir","Enter ship position")};
                    // Monthly rows are labelled by invariant-format date, daily rows by name and
                    // rank.
                    list.Add(new TimelineRow(resolved.Log,Monthly?item.Day.ToString("dd.MM.yyyy",CultureInfo.InvariantCulture):$"{item.Person.Name} · {item.Person.Rank}",origin,states,future));
                }
            }
            // For each planned day, the six days before it are resolved unless they are already
            // planned or already looked up. Days with no definition or not aboard use the
            // prior-rest record, and a log with any '?' slot counts as unknown.
            var nextEarlierRest = new Dictionary<(Guid CrewId, DateOnly Day), double?>();
            var previousDays = prior is null ? [] : await prior.ListAsync();
            var planned = persons.ToHashSet();
            foreach(var item in persons)
                for(int offset=1; offset<=6; offset++)
                {
                    var earlier = item.Day.AddDays(-offset);
                    if(planned.Contains((item.Person,earlier)) || nextEarlierRest.ContainsKey((item.Person.Id,earlier))) continue;
                    var earlierLog = await logs.GetAsync(item.Person.Id,earlier);
                    var r = generator.Resolve(item.Person.Id,earlier,assignments,states,earlierLog,sharedEvents);
                    nextEarlierRest[(item.Person.Id,earlier)] =
                        r.Origin is DayOrigin.MissingDefinition or DayOrigin.NotAboard
                            ? previousDays.FirstOrDefault(p=>p.CrewId==item.Person.Id && p.Day==earlier)?.RestHours
                            : r.Log.Slots.Contains('?') ? null : r.Log.RestHours;
                }
            // Rows and the earlier-day rest are replaced only after every lookup has finished, so a
            // failed load leaves the previous rows, their 7-day totals and their undo history untouched.
            earlierRest = nextEarlierRest; rows.Clear();
            // Each row gets callbacks so its 7-day total reads the current rows, and any edit
            // refreshes every total.
            foreach(var row in list)
            {
                row.WeekRestSource = WeekRestOf; row.Changed = RefreshWeeks; rows.Add(row);
            }
            // The loaded selection is recorded for RestoreSelection. The history is dropped
            // because its snapshots index the replaced rows, and the columns are rebuilt for the
            // mode's label header.
            loadedMonthly = Monthly; loadedDate = day; loadedCrew = (CrewPicker.SelectedItem as CrewMember)?.Id; undo.Clear();redo.Clear();BuildColumns();
            // Gaps are counted by comparing origin text with the same localized strings used when
            // the rows were built.
            int definitionGaps=list.Count(x=>x.Origin==L("Vardiya tanımla","Define work pattern")), shipGaps=list.Count(x=>x.Origin==L("Gemi durumu gir","Enter ship position")), gaps=definitionGaps+shipGaps;
            Feedback.Text=persons.Count==0?L("Önce Personel ekranından kayıt ekleyin.","First add crew records."):gaps>0?L($"Eksik bilgi: {(definitionGaps>0?$"{definitionGaps} satırda vardiya yok (PERSONEL). ":"")}{(shipGaps>0?$"{shipGaps} satırda gemi durumu yok (PANEL). ":"")}Bu saatler dinlenme sayılmaz.","Missing: "+(definitionGaps>0?$"{definitionGaps} rows have no work pattern (CREW). ":"")+(shipGaps>0?$"{shipGaps} rows have no ship position (PANEL). ":"")+"These hours are not counted as rest."):L("✎ = elle düzenlenmiş gün, * = kaydedilmemiş değişiklik. Diğer günler vardiya ve gemi durumundan kendiliğinden dolar.","✎ = manually edited day, * = unsaved change. Other days fill automatically from work patterns and ship position.");
        }catch(Exception exception) when(exception is not OutOfMemoryException){RestoreSelection();Feedback.Text=exception.GetBaseException().Message;}
        finally{SetBusy(false);UpdateTools();}
    }
    /// <summary>
    /// Adds rest for the row's day and the six days before it. A loaded row supplies its current,
    /// possibly edited, rest, or null if any cell is unknown; other days come from earlierRest. Any
    /// null makes the total null. For example, seven days of 10 hours give 70.
    /// </summary>
    private double? WeekRestOf(TimelineRow row)
    {
        double rest = 0;
        for(int offset=0; offset<7; offset++)
        {
            var day = row.Original.Day.AddDays(-offset);
            var source = rows.FirstOrDefault(x=>x.Original.CrewId==row.Original.CrewId && x.Original.Day==day);
            double? hours = source is null ? earlierRest.GetValueOrDefault((row.Original.CrewId,day)) : source.Unknown > 0 ? null : source.Rest;
            if(hours is not { } value) return null;
            rest += value;
        }
        return rest;
    }
    /// <summary>
    /// Every row is refreshed because one edited day feeds the totals of up to six later rows.
    /// </summary>
    private void RefreshWeeks() { foreach(var row in rows) row.NotifyWeek(); }
    /// <summary>
    /// Runs under `suppress` so putting the pickers back does not start another load.
    /// </summary>
    private void RestoreSelection() { suppress=true;DailyMode.IsChecked=!loadedMonthly;MonthlyMode.IsChecked=loadedMonthly;DayPicker.SelectedDate=loadedDate;CrewPicker.SelectedItem=(CrewPicker.ItemsSource as IEnumerable<CrewMember>)?.FirstOrDefault(x=>x.Id==loadedCrew);suppress=false; }
    /// <summary>
    /// Requery is raised because CanUndoChanges and CanRedoChanges depend on `busy`.
    /// </summary>
    private void SetBusy(bool value) { busy=value; EditorRoot.IsEnabled=!value; CommandManager.InvalidateRequerySuggested(); }
    private void ChooseBrush(object sender,RoutedEventArgs e) { brush=((string)((Button)sender).Tag)[0]; UpdateTools(); }
    /// <summary>
    /// Also shows the selected brush by giving its button a border of 1 and all others 0.
    /// </summary>
    private void UpdateTools() { CrewPicker.Visibility=Monthly?Visibility.Visible:Visibility.Collapsed;DayGroup.Visibility=Monthly?Visibility.Collapsed:Visibility.Visible;var day=DayPicker.SelectedDate??DateTime.Today;MonthLabel.Text=$"{Loc.MonthName(day.Month)} {day.Year}";UndoButton.IsEnabled=undo.Count>0;RedoButton.IsEnabled=redo.Count>0;CommandManager.InvalidateRequerySuggested();foreach(var b in BrushPanel.Children.OfType<Button>().Where(x=>x.Tag is string))b.BorderThickness=new Thickness(((string)b.Tag)[0]==brush?1:0); }
    private RowState[] Snapshot()=>rows.Select(x=>x.State()).ToArray();
    /// <summary>
    /// Keeps at most 50 undo entries. A stack enumerates newest first, so Take(49) keeps the newest
    /// 49 and Reverse lets pushing rebuild them in their old order. Any new change invalidates
    /// redo.
    /// </summary>
    private void Remember(){if(undo.Count>=50){var compact=undo.Take(49).Reverse().ToArray();undo.Clear();foreach(var state in compact)undo.Push(state);}undo.Push(Snapshot());redo.Clear();UpdateTools();}
    /// <summary>
    /// Assumes the snapshot was taken from the same rows in the same order.
    /// </summary>
    private void ApplySnapshot(RowState[] state){for(int i=0;i<rows.Count;i++)rows[i].Apply(state[i]);UpdateTools();}
    /// <summary>
    /// Public entry points honour `busy` and empty stacks through the Can properties.
    /// </summary>
    public void UndoChanges(){if(CanUndoChanges)Undo(this,new RoutedEventArgs());}
    public void RedoChanges(){if(CanRedoChanges)Redo(this,new RoutedEventArgs());}
    /// <summary>
    /// A pending cell edit is committed first so the snapshot pushed for redo includes it.
    /// </summary>
    private void Undo(object sender,RoutedEventArgs e){Table.CommitEdit();if(undo.TryPop(out var state)){redo.Push(Snapshot());ApplySnapshot(state);}}
    private void Redo(object sender,RoutedEventArgs e){Table.CommitEdit();if(redo.TryPop(out var state)){undo.Push(Snapshot());ApplySnapshot(state);}}
    /// <summary>
    /// Each comment edit is preceded by one undo entry holding the text before the edit.
    /// </summary>
    private void BeginEdit(object sender,DataGridBeginningEditEventArgs e){Remember();}
    /// <summary>
    /// Content elements such as text runs are not visuals, so their logical Parent is followed
    /// instead of VisualTreeHelper.
    /// </summary>
    private static T? Ancestor<T>(DependencyObject? node) where T:DependencyObject { while(node is not null){if(node is T wanted)return wanted;node=node is FrameworkContentElement content?content.Parent:VisualTreeHelper.GetParent(node);}return null; }
    /// <summary>
    /// A click on a slot header paints that column in every row as one undo step. A click in the
    /// upper (hour) half paints both halves of the hour; clicking the upper half of column 15
    /// paints columns 14 and 15.
    /// </summary>
    private void BeginPaint(object sender,MouseButtonEventArgs e){if(busy)return;Table.CommitEdit();var source = e.OriginalSource as DependencyObject;var header=Ancestor<DataGridColumnHeader>(source);var headerColumn=header?.Column;if(headerColumn is not null&&headerColumn.DisplayIndex is>=1 and<=DayConverter.SlotCount){int column=headerColumn.DisplayIndex-1;var around=e.GetPosition(header);bool upper=around.Y<header!.ActualHeight/2;Remember();foreach(var row in rows){if(upper){row.Paint(column/2*2,brush);row.Paint(column/2*2+1,brush);}else row.Paint(column,brush);}e.Handled=true;return;}
        var cell=Ancestor<DataGridCell>(source);if(cell?.DataContext is not TimelineRow clickedRow)return;
        // A click on the label cell paints all slots of that row after confirmation, as one undo
        // step.
        if(cell.Column.DisplayIndex==0){if(MessageBox.Show(L("Bu satırın 24 saati seçili fırçayla işaretlensin mi?","Mark this entire 24-hour row with the selected brush?"),"RenriLor Work & Rest",MessageBoxButton.YesNo,MessageBoxImage.Question)==MessageBoxResult.Yes){Remember();for(int column=0;column<DayConverter.SlotCount;column++)clickedRow.Paint(column,brush);}e.Handled=true;return;}
        // A click on a slot cell starts a drag stroke. Capturing the mouse lets moves and the
        // release outside the grid still reach these handlers.
        if(cell.Column.DisplayIndex is >=1 and<=DayConverter.SlotCount){painting=true;strokeRemembered=false;Table.Focus();Mouse.Capture(Table);PaintCell(cell);e.Handled=true;}
    }
    private void PaintCell(DataGridCell cell)
    {
        // Converts the display index back to a slot index and ignores anything outside the 0–47
        // range.
        int column=cell.Column.DisplayIndex-1;if(column<0||column>47)return;
        // Only cells whose code differs are painted. The first real change of a stroke pushes the
        // undo entry, so a stroke that changes nothing leaves no history.
        if(cell.DataContext is TimelineRow row&&row.Cells[column].Code!=brush){if(!strokeRemembered){Remember();strokeRemembered=true;}row.Paint(column,brush);Feedback.Text=L("Değişiklikler henüz kaydedilmedi.","Changes have not been saved.");}
    }
    private void ContinuePaint(object sender,MouseEventArgs e)
    {
        // Hit testing by position is needed because, under capture, events arrive at the table
        // rather than at the cell under the pointer.
        var hit=Table.InputHitTest(e.GetPosition(Table));var cell=Ancestor<DataGridCell>(hit as DependencyObject);
        HighlightColumn(cell?.Column?.DisplayIndex is >=1 and<=DayConverter.SlotCount?cell.Column.DisplayIndex-1:-1);
        if(!painting)return;
        // If the button was released without a mouse-up reaching the grid, the stroke is ended
        // here.
        if(e.LeftButton!=MouseButtonState.Pressed){FinishStroke();return;}
        if(cell is not null)PaintCell(cell);
    }
    private void EndPaint(object sender,MouseButtonEventArgs e){if(painting){FinishStroke();e.Handled=true;}}
    /// <summary>
    /// When capture is lost, the stroke flags are reset without releasing capture again.
    /// </summary>
    private void LostPaint(object sender,MouseEventArgs e){painting=false;strokeRemembered=false;}
    private void FinishStroke(){painting=false;strokeRemembered=false;if(Mouse.Captured==Table)Mouse.Capture(null);UpdateTools();}
    private async void Save(object sender,RoutedEventArgs e)
    {
        // Open edits are committed so they count as dirty. An ArgumentException from converting a
        // row stops the save before anything is sent.
        if(busy)return;FinishStroke();Table.CommitEdit(DataGridEditingUnit.Cell,true);Table.CommitEdit(DataGridEditingUnit.Row,true);DailyLog[] dirty;
        try{dirty=rows.Where(x=>x.Dirty).Select(x=>x.ToLog()).ToArray();}catch(ArgumentException exception){Feedback.Text=exception.Message;return;}
        if(dirty.Length==0){Feedback.Text=L("Kaydedilecek değişiklik yok.","No changes to save.");return;}
        SetBusy(true);
        try
        {
            // Each returned log is accepted into the single row with the same crew and day, which
            // updates its loaded state.
            var saved=await logs.SaveBatchAsync(dirty);foreach(var log in saved)rows.Single(x=>x.Original.CrewId==log.CrewId&&x.Original.Day==log.Day).Accept(log);
            // History is cleared because undo would step back past the saved state.
            undo.Clear();redo.Clear();Feedback.Text=L($"{saved.Count} satır kaydedildi.",$"{saved.Count} rows saved.");
        }catch(RecordConflictException){Feedback.Text=L("Kayıt başka pencerede değişti. Hiçbir satır kaydedilmedi; taslağınızı not edip yeniden yükleyin.","A record changed in another window. No rows were saved; note your draft and reload.");}
        catch(Exception exception) when (exception is not OutOfMemoryException){Feedback.Text=exception.GetBaseException().Message;}
        finally{SetBusy(false);UpdateTools();}
    }
    private async void Reload(object sender,RoutedEventArgs e)=>await LoadRowsAsync(true);
    private async void ResetRow(object sender,RoutedEventArgs e)
    {
        // Only rows with a saved revision can be reset. CanLeave runs first because the reload
        // afterwards replaces all rows and would drop other pending edits.
        if(busy || sender is not FrameworkElement { DataContext: TimelineRow row } || row.Original.Revision==0 || !CanLeave())return;
        if(MessageBox.Show(L($"{row.BaseLabel}: elle kaydedilmiş gün kaldırılıp otomatik düzene döndürülecek. Elle girilen işaret ve yorumlar silinir. Devam edilsin mi?",row.BaseLabel+": remove this manually saved day and regenerate it from definitions? Manual marks and comments will be deleted."),"RenriLor Work & Rest",MessageBoxButton.YesNo,MessageBoxImage.Warning)!=MessageBoxResult.Yes)return;
        // After the manual log is deleted, the rows reload without asking again, since the user
        // already agreed.
        SetBusy(true);try{await logs.DeleteManualAsync(row.Original);}catch(Exception exception) when (exception is not OutOfMemoryException){Feedback.Text=exception.GetBaseException().Message;return;}finally{SetBusy(false);}await LoadRowsAsync(false);
    }
    /// <summary>
    /// The button's tag holds the signed number of days to move, and the result is kept inside the
    /// demo window.
    /// </summary>
    private void StepDate(object sender,RoutedEventArgs e){DayPicker.SelectedDate=DemoClamp((DayPicker.SelectedDate??DateTime.Today).AddDays(int.Parse((string)((Button)sender).Tag)));}
    private void StepMonth(object sender,RoutedEventArgs e){DayPicker.SelectedDate=DemoClamp((DayPicker.SelectedDate??DateTime.Today).AddMonths(int.Parse((string)((Button)sender).Tag)));}
    private void Today(object sender,RoutedEventArgs e)=>DayPicker.SelectedDate=DateTime.Today;
    /// <summary>
    /// Keys pressed inside a text box are left alone so comment editing keeps its own undo and
    /// digits. Keys 1–5 index "XMDB."; key 3 selects 'D'.
    /// </summary>
    private void Shortcut(object sender,KeyEventArgs e){if(Ancestor<TextBox>(e.OriginalSource as DependencyObject)!=null)return;if(Keyboard.Modifiers==ModifierKeys.Control&&e.Key==Key.Z){Undo(sender,e);e.Handled=true;}else if(Keyboard.Modifiers==ModifierKeys.Control&&e.Key==Key.Y){Redo(sender,e);e.Handled=true;}else if(Keyboard.Modifiers==ModifierKeys.None&&e.Key>=Key.D1&&e.Key<=Key.D5){brush="XMDB."[e.Key-Key.D1];UpdateTools();e.Handled=true;}}
    /// <summary>
    /// Public command entry points route through the same handlers as the buttons.
    /// </summary>
    public void SaveChanges()=>Save(this,new RoutedEventArgs());
    public void ReloadRows()=>Reload(this,new RoutedEventArgs());
    public void GoToday()=>Today(this,new RoutedEventArgs());
    public void GoMonth(int step)=>DayPicker.SelectedDate=DemoClamp((DayPicker.SelectedDate ?? DateTime.Today).AddMonths(step));
    /// <summary>
    /// Clamps a date to the demo window around today.
    /// </summary>
    private static DateTime DemoClamp(DateTime date) => DemoMode.Clamp(date, DateOnly.FromDateTime(DateTime.Today));
}
