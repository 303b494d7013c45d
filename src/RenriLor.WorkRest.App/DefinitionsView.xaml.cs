/*
 * Provides two editors: one for each crew member's work-hour definitions, stored as versions by
 * effective date, and one for the list of ship position changes. ActivateAsync loads crew,
 * assignments and states from the repositories and fills the form. Each save or delete writes
 * through the repository, reloads the whole list and redraws the form. The suppress flag stops
 * handlers from reacting while code changes controls, busy disables the form during awaits, and
 * the two dirty flags decide when to ask before discarding edits. All visible text goes through L,
 * so SetLanguage can swap between Turkish and English.
 */
using RenriLor.WorkRest.Core;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;

namespace RenriLor.WorkRest.App;

public partial class DefinitionsView : UserControl
{
    private readonly ICrewRepository crewRepository;
    private readonly IScheduleRepository schedules;
    /// <summary>
    /// Cache of every crew's definitions. It is replaced wholesale after each save, and LoadProfile
    /// and the version list read from it.
    /// </summary>
    private IReadOnlyList<CrewSchedule> assignments = Array.Empty<CrewSchedule>();
    private IReadOnlyList<VesselStateChange> states = Array.Empty<VesselStateChange>();
    /// <summary>
    /// The definition in force on the selected date, or null. SaveProfile reuses its Revision only
    /// when saving over that same effective date.
    /// </summary>
    private CrewSchedule? loaded;
    private bool busy;
    private bool english;
    private bool profileDirty;
    private bool stateDirty;
    /// <summary>
    /// The last crew id and date that were loaded. ProfileSelection puts them back when the user
    /// declines to discard edits.
    /// </summary>
    private Guid? selectedCrew;
    private DateTime selectedDate;
    /// <summary>
    /// Tag of the "Custom…" picker entry. Every other entry's tag is its pattern text, so this
    /// value must never match a preset pattern.
    /// </summary>
    private const string CustomTag = "*";
    /// <summary>
    /// ToString returns the label, so the versions list shows the formatted text rather than the
    /// record.
    /// </summary>
    private sealed record VersionItem(CrewSchedule Source, string Label) { public override string ToString() => Label; }
    private sealed record StateItem(VesselStateChange Source, string When, string Position);
    /// <summary>
    /// Starts true so that change events raised while the constructor sets up controls do not mark
    /// anything dirty. The constructor clears it at the end.
    /// </summary>
    private bool suppress = true;
    /// <summary>
    /// Both the effective date and the state date default to the first day of the current month.
    /// </summary>
    public DefinitionsView(ICrewRepository crewRepository, IScheduleRepository schedules)
    { InitializeComponent(); this.crewRepository = crewRepository; this.schedules = schedules; var today=DateTime.Today; var first=new DateTime(today.Year,today.Month,1); EffectivePicker.SelectedDate=first; StateDate.SelectedDate=first; SetLanguage(false); suppress=false; }
    /// <summary>
    /// Rebuilds the picker's entries in the current language and reselects the entry whose tag
    /// matches the old selection. If no tag matches, the picker ends up with no selection.
    /// </summary>
    private void FillPreset(ComboBox picker)
    {
        var selected=(picker.SelectedItem as ComboBoxItem)?.Tag;
        picker.Items.Clear();
        foreach(var preset in WorkPatternPresets.All) picker.Items.Add(new ComboBoxItem{Content=L(preset.LabelTr,preset.LabelEn),Tag=preset.Pattern});
        picker.Items.Add(new ComboBoxItem{Content=L("Özel…","Custom…"),Tag=CustomTag});
        picker.SelectedItem=picker.Items.Cast<ComboBoxItem>().FirstOrDefault(x=>Equals(x.Tag,selected));
    }
    /// <summary>
    /// Set while SyncPresets or SetLanguage changes picker selections, so PresetChanged ignores
    /// those changes.
    /// </summary>
    private bool syncingPresets;
    /// <summary>
    /// Makes each preset picker match its text box: a known pattern selects that preset, anything
    /// else selects Custom and shows the text box. First() depends on the found pattern being among
    /// the picker's tags. With "same at all positions" ticked, the port and anchor pickers are
    /// disabled.
    /// </summary>
    private void SyncPresets()
    {
        syncingPresets=true;
        foreach(var item in new[]{(SeaPreset,SeaInput),(PortPreset,PortInput),(AnchorPreset,AnchorInput)})
        {
            var picker=item.Item1;
            if(picker.Items.Count==0) FillPreset(picker);
            var text=item.Item2.Text;
            var tag=WorkPatternPresets.Find(text)?.Pattern ?? CustomTag;
            picker.SelectedItem=picker.Items.Cast<ComboBoxItem>().First(x=>Equals(x.Tag,tag));
            item.Item2.Visibility=tag==CustomTag ? Visibility.Visible : Visibility.Collapsed;
        }
        var same=SameCheck.IsChecked==true; PortPreset.IsEnabled=AnchorPreset.IsEnabled=!same; syncingPresets=false;
    }
    /// <summary>
    /// A user's preset choice for sea, port or anchor. Custom leaves the existing text in place,
    /// shows the box and focuses it. A preset copies its pattern into the box, hides it, then
    /// re-syncs all three pickers.
    /// </summary>
    private void PresetChanged(object sender,SelectionChangedEventArgs e)
    {
        if(syncingPresets || sender is not ComboBox picker || picker.SelectedItem is not ComboBoxItem item) return;
        var box=picker==SeaPreset ? SeaInput : picker==PortPreset ? PortInput : AnchorInput;
        if((string)item.Tag==CustomTag){box.Visibility=Visibility.Visible;box.Focus();return;}
        box.Text=(string)item.Tag;box.Visibility=Visibility.Collapsed;SyncPresets();
    }
    private string L(string tr,string en)=>english?en:tr;
    /// <summary>
    /// The preset pickers are rebuilt under the sync guard so the rebuild is not treated as a user
    /// choice. The position picker keeps its index, falling back to 0 when nothing was selected.
    /// RefreshStates redraws the grid so position names appear in the new language.
    /// </summary>
    public void SetLanguage(bool en)
    {
        english=en;
        foreach(var picker in new[]{SeaPreset,PortPreset,AnchorPreset}){syncingPresets=true;FillPreset(picker);syncingPresets=false;}
        CrewTab.Header=L("Personel çalışma düzenleri","Crew work patterns"); StateTab.Header=L("Gemi durumu","Ship position");
        CrewLabel.Text=L("Personel","Crew"); EffectiveLabel.Text=L("Bu tarihten itibaren geçerli","Effective from this date");
        SeaLabel.Text=L("Seyirde çalışma saatleri","Work hours at sea"); PortLabel.Text=L("Limanda çalışma saatleri","Work hours in port"); AnchorLabel.Text=L("Demirde çalışma saatleri","Work hours at anchor");
        SameCheck.Content=L("Tüm durumlarda seyir vardiyasını kullan (oiler)","Use sea watch in every position (oiler)"); WatchCheck.Content=L("Vardiyacı","Watchkeeper"); OilerPreset.Content=L("Oiler düzeni","Oiler pattern"); OfficerPreset.Content=L("Zabit düzeni","Officer pattern");
        JoinedLabel.Text=L("Katılış (isteğe bağlı)","Joined (optional)"); LeftLabel.Text=L("Ayrılış (boşsa gemide)","Left (blank if aboard)"); SaveProfileButton.Content=L("Çalışma düzenini kaydet","Save work pattern");
        VersionsLabel.Text=L("Kayıtlı tanımlar (seçerek düzenle)","Saved definitions (select to edit)");
        ProfileHelp.Text=L("Listeden hazır bir düzen seçin. Listede yoksa Özel… seçeneğini seçip saatleri yazın (ör. 08:30-12:00, 20-24). Tam dinlenme günü için OFF yazın.\n\nOiler: seyir/liman/demir aynı vardiya.\nZabit: seyirde vardiya, liman/demirde gündüz. Saatler görev adına bakılarak atanmaz; burada seçilir.\n\nYeni geçerlilik tarihi geçmiş tanımı korur. SEFER & OLAYLAR sekmesindeki gemi durumundan ayın başlangıç durumunu ve sonraki değişiklikleri ekleyin. Elle kaydedilmiş günler otomatik hesapla ezilmez.","Watch examples: 00-04, 12-16 • 04-08, 16-20 • 08-12, 20-24.\nDay work: 08-12, 13-17 (lunch is rest).\nCustom ranges may use 08:30-12:00. Use OFF for a rest-only pattern.\n\nOiler: same watch at sea/in port/at anchor.\nOfficer: watch at sea, day work in port/at anchor. Assign explicitly rather than inferring from rank.\n\nA new effective date preserves the earlier definition. Add the month's initial ship position and later changes on the ship position on the VOYAGE & EVENTS tab. Manually saved days are never overwritten by automatic generation.");
        StateHelp.Text=L("Başlangıç için ayın ilk günü 00:00 durumunu ekleyin. Sonraki liman/demir/seyir değişikliklerini tarih ve saatle kaydedin. Durum, sonraki değişikliğe kadar sürer. Saatler :00 veya :30 olmalı; sessiz yuvarlama yapılmaz.","Start with the month's initial position at 00:00. Record later port/anchor/sea changes by date and time. Each position lasts until the next change. Use :00 or :30; times are never silently rounded.");
        StateDateLabel.Text=L("Geçiş tarihi (gemi saati)","Change date (ship clock)"); TimeLabel.Text=L("Saat (SS:dd)","Time (HH:mm)"); PositionLabel.Text=L("Gemi pozisyonu","Ship position"); SaveStateButton.Content=L("Gemi durumunu kaydet","Save ship position"); NewStateButton.Content=L("Yeni durum kaydı","New position record"); DeleteStateButton.Content=L("Seçili kaydı kaldır","Remove selected record"); WhenColumn.Header=L("Başlangıç","Effective from"); PositionColumn.Header=L("Pozisyon","Position");
        var selected=PositionPicker.SelectedIndex; suppress=true; PositionPicker.ItemsSource=en?new[]{"At sea","In port","At anchor"}:new[]{"Seyir","Liman","Demir"}; PositionPicker.SelectedIndex=selected<0?0:selected; suppress=false; RefreshStates();
    }
    /// <summary>
    /// Shows only the crew tab or only the state tab and selects it. Returns this so it can be
    /// chained after construction.
    /// </summary>
    public DefinitionsView Only(bool crewPatterns)
    {
        CrewTab.Visibility=crewPatterns?Visibility.Visible:Visibility.Collapsed;
        StateTab.Visibility=crewPatterns?Visibility.Collapsed:Visibility.Visible;
        Tabs.SelectedItem=crewPatterns?CrewTab:StateTab;
        return this;
    }
    /// <summary>
    /// Refuses while an operation is running. Otherwise it prompts only if either form has unsaved
    /// edits.
    /// </summary>
    public bool CanLeave()=>!busy && ConfirmDiscard(profileDirty||stateDirty);
    private bool ConfirmDiscard(bool changed) => !changed || MessageBox.Show(L("Kaydedilmemiş tanım değişiklikleri atılsın mı?","Discard unsaved definition changes?"), "RenriLor Work & Rest", MessageBoxButton.YesNo, MessageBoxImage.Warning) == MessageBoxResult.Yes;
    /// <summary>
    /// A second call while one is running returns at once. suppress stays on for the whole reload,
    /// so setting the crew picker does not fire ProfileSelection. The previous crew is reselected
    /// by id, otherwise the first one. Errors other than out-of-memory are shown in Feedback.
    /// </summary>
    public async Task ActivateAsync()
    {
        if(busy) return; SetBusy(true); suppress=true;
        try
        {
            var crew=await crewRepository.ListAsync(); assignments=await schedules.ListAssignmentsAsync(); states=await schedules.ListStatesAsync();
            CrewPicker.ItemsSource=crew; CrewPicker.SelectedItem=crew.FirstOrDefault(x=>x.Id==selectedCrew)??crew.FirstOrDefault();
            LoadProfile(); ResetState(); RefreshStates(); profileDirty=stateDirty=false; Feedback.Text="";
        }
        catch(Exception ex) when(ex is not OutOfMemoryException){Feedback.Text=ex.GetBaseException().Message;}
        finally{suppress=false;SetBusy(false);}
    }
    /// <summary>
    /// Picks the newest definition whose effective date is on or before the selected date. For
    /// example, with versions dated 01.01 and 15.03, selecting 10.03 loads 01.01. With no match,
    /// fixed default hours are shown and the crew is marked as a watchkeeper. Saving is disabled
    /// until both a crew member and a date are chosen.
    /// </summary>
    private void LoadProfile()
    {
        if(CrewPicker.SelectedItem is not CrewMember crew || EffectivePicker.SelectedDate is not DateTime date){SaveProfileButton.IsEnabled=false;return;}
        SaveProfileButton.IsEnabled=true; selectedCrew=crew.Id; selectedDate=date;
        loaded=assignments.Where(x=>x.CrewId==crew.Id && x.EffectiveFrom<=DateOnly.FromDateTime(date)).OrderByDescending(x=>x.EffectiveFrom).FirstOrDefault();
        SeaInput.Text=loaded?.Sea ?? "08-12, 20-24"; PortInput.Text=loaded?.Port ?? "08-12, 13-17"; AnchorInput.Text=loaded?.Anchor ?? "08-12, 13-17"; SameCheck.IsChecked=loaded?.SameAtAllPositions ?? false; WatchCheck.IsChecked=loaded?.Watchkeeper ?? true;
        JoinedPicker.SelectedDate=loaded?.Joined?.ToDateTime(TimeOnly.MinValue); LeftPicker.SelectedDate=loaded?.Left?.ToDateTime(TimeOnly.MinValue);
        PortInput.IsEnabled=AnchorInput.IsEnabled=SameCheck.IsChecked!=true; SyncPresets(); Versions.ItemsSource=assignments.Where(x=>x.CrewId==crew.Id).OrderByDescending(x=>x.EffectiveFrom).Select(x=>new VersionItem(x,$"{x.EffectiveFrom:dd.MM.yyyy} · S: {x.Sea} · P: {x.Port} · A: {x.Anchor}")).ToArray();
        ProfileStatus.Text=loaded is null?L("Bu kişi için henüz kayıtlı tanım yok. Alanları kontrol edip kaydedin.","No saved definition for this crew member. Review the fields and save."):L($"Gösterilen tanım: {loaded.EffectiveFrom:dd.MM.yyyy}. Seçili tarih yeni ise ayrı sürüm kaydedilir.",$"Displayed definition: {loaded.EffectiveFrom:dd.MM.yyyy}. A new selected date creates a separate version."); profileDirty=false;
    }
    /// <summary>
    /// If the user keeps their edits, the previous crew and date are restored under suppress, so
    /// this handler does not run again.
    /// </summary>
    private void ProfileSelection(object sender,RoutedEventArgs e){if(suppress||busy)return;if(!ConfirmDiscard(profileDirty)){suppress=true;CrewPicker.SelectedItem=((IEnumerable<CrewMember>?)CrewPicker.ItemsSource)?.FirstOrDefault(x=>x.Id==selectedCrew);EffectivePicker.SelectedDate=selectedDate;suppress=false;return;}suppress=true;LoadProfile();suppress=false;}
    /// <summary>
    /// Moves the effective date to the chosen version's own date, so the lookup in LoadProfile
    /// lands exactly on that version.
    /// </summary>
    private void ChooseVersion(object sender,SelectionChangedEventArgs e){if(!suppress&&Versions.SelectedItem is VersionItem item)EffectivePicker.SelectedDate=item.Source.EffectiveFrom.ToDateTime(TimeOnly.MinValue);}
    /// <summary>
    /// While "same at all positions" is ticked, editing the sea hours copies them into port and
    /// anchor.
    /// </summary>
    private void ProfileEdited(object sender,RoutedEventArgs e){if(!suppress){if(sender==SeaInput&&SameCheck.IsChecked==true)PortInput.Text=AnchorInput.Text=SeaInput.Text;profileDirty=true;Feedback.Text="";}}
    private void StateEdited(object sender,RoutedEventArgs e){if(!suppress){stateDirty=true;Feedback.Text="";}}
    /// <summary>
    /// The null check covers the handler running before the text boxes exist. Ticking the box
    /// copies the sea hours into port and anchor and locks them; either way the pickers are
    /// re-synced and the form is marked dirty.
    /// </summary>
    private void SameChanged(object sender,RoutedEventArgs e){if(PortInput is null || AnchorInput is null)return;if(SameCheck.IsChecked==true)PortInput.Text=AnchorInput.Text=SeaInput.Text;PortInput.IsEnabled=AnchorInput.IsEnabled=SameCheck.IsChecked!=true;SyncPresets();ProfileEdited(sender,e);}
    /// <summary>
    /// Only ticks the same-position box and marks the form dirty.
    /// </summary>
    private void ApplyOiler(object sender,RoutedEventArgs e)
    { SameCheck.IsChecked = true; profileDirty = true; }

    /// <summary>
    /// Unticks the box and sets port and anchor to day work. The sea hours are left unchanged.
    /// </summary>
    private void ApplyOfficer(object sender,RoutedEventArgs e)
    {
        SameCheck.IsChecked = false;
        PortInput.Text = AnchorInput.Text = "08-12, 13-17";
        SyncPresets(); profileDirty = true;
    }

    /// <summary>
    /// Builds the definition from the form. Revision is carried over only when the date equals the
    /// loaded version's date, otherwise it is 0. For example, if version 01.01 at revision 3 is
    /// loaded, saving on 01.01 sends 3, while saving on 01.04 sends 0 and creates a new version.
    /// Validation runs before busy is set, so an invalid entry only shows a message.
    /// </summary>
    private async void SaveProfile(object sender,RoutedEventArgs e)
    {
        if(busy||CrewPicker.SelectedItem is not CrewMember crew||EffectivePicker.SelectedDate is not DateTime d)return;
        var date=DateOnly.FromDateTime(d);
        var schedule=new CrewSchedule(crew.Id,date,SeaInput.Text,PortInput.Text,AnchorInput.Text,SameCheck.IsChecked==true,WatchCheck.IsChecked==true,JoinedPicker.SelectedDate is DateTime j?DateOnly.FromDateTime(j):null,LeftPicker.SelectedDate is DateTime l?DateOnly.FromDateTime(l):null,loaded?.EffectiveFrom==date ? loaded.Revision:0);
        try{schedule.Validate();}catch(ArgumentException ex){Feedback.Text=ex.Message;return;}
        SetBusy(true);
        try
        {
            await schedules.SaveAssignmentAsync(schedule);
            // Reloads the full list so the version list and the loaded revision reflect what was
            // stored.
            assignments = await schedules.ListAssignmentsAsync();
            suppress=true; LoadProfile(); suppress=false;
            Feedback.Text=L("Çalışma düzeni kaydedildi. Saat tablosuna geçtiğinizde otomatik uygulanır.","Work pattern saved. It will apply when you open the hours table.");
        }
        catch(Exception ex) when(ex is not OutOfMemoryException){Feedback.Text=ex.GetBaseException().Message;}
        finally{suppress=false;SetBusy(false);}
    }
    /// <summary>
    /// Lists states newest first, with times in invariant culture as dd.MM.yyyy HH:mm. Any position
    /// other than Sea or Port is shown as anchor.
    /// </summary>
    private void RefreshStates()=>States.ItemsSource=states.OrderByDescending(x=>x.EffectiveLocal).Select(x=>new StateItem(x,x.EffectiveLocal.ToString("dd.MM.yyyy HH:mm",System.Globalization.CultureInfo.InvariantCulture),x.Position switch{ShipPosition.Sea=>L("Seyir","At sea"),ShipPosition.Port=>L("Liman","In port"),_=>L("Demir","At anchor")})).ToArray();
    /// <summary>
    /// Returns the form to a new record: the first day of the month at 00:00, with the first
    /// position selected.
    /// </summary>
    private void ResetState()
    {
        States.SelectedItem=null;StateDate.SelectedDate=new DateTime(DateTime.Today.Year,DateTime.Today.Month,1);
        TimeInput.Text="00:00"; PositionPicker.SelectedIndex=0; stateDirty=false;
    }
    private void NewState(object sender,RoutedEventArgs e){if(!ConfirmDiscard(stateDirty))return;suppress=true;ResetState();suppress=false;}
    /// <summary>
    /// Copies the chosen record into the form. The position enum value is used directly as the
    /// picker index.
    /// </summary>
    private void SelectState(object sender,SelectionChangedEventArgs e)
    {
        if(suppress||States.SelectedItem is not StateItem state)return;if(!ConfirmDiscard(stateDirty))return;
        suppress=true;StateDate.SelectedDate=state.Source.EffectiveLocal.Date;
        TimeInput.Text=state.Source.EffectiveLocal.ToString("HH:mm",System.Globalization.CultureInfo.InvariantCulture);
        PositionPicker.SelectedIndex=(int)state.Source.Position;stateDirty=false;suppress=false;
    }
    /// <summary>
    /// ParseTime's result is added as minutes, so "14:30" gives 870 and a time of 14:30 on the
    /// chosen day. A record already at that exact time is updated, keeping its revision and UTC
    /// offset. Otherwise the offset is taken from the last earlier state returned by
    /// VesselStatus.Last, or from the machine's local offset as a last resort.
    /// </summary>
    private async void SaveState(object sender,RoutedEventArgs e)
    {
        if(busy||StateDate.SelectedDate is not DateTime sourceDate)return;
        VesselStateChange state; try{var time=DateTime.SpecifyKind(sourceDate.Date.AddMinutes(WorkPattern.ParseTime(TimeInput.Text.Trim())),DateTimeKind.Unspecified); var existing=states.FirstOrDefault(x=>x.EffectiveLocal==time); var offset=existing?.UtcOffsetMinutes??VesselStatus.Last(states,time)?.UtcOffsetMinutes??(int)TimeZoneInfo.Local.GetUtcOffset(time).TotalMinutes; state=new VesselStateChange(time,(ShipPosition)PositionPicker.SelectedIndex,offset,existing?.Revision??0); state.Validate();}catch(ArgumentException ex){Feedback.Text=ex.Message;return;}
        SetBusy(true);
        try{await schedules.SaveStateAsync(state);states=await schedules.ListStatesAsync();suppress=true;RefreshStates();suppress=false;stateDirty=false;Feedback.Text=L("Gemi durumu kaydedildi. Elle düzenlenen günler korunur.","Ship position saved. Manually edited days are preserved.");}
        catch(Exception ex) when(ex is not OutOfMemoryException){Feedback.Text=ex.GetBaseException().Message;}
        finally{suppress=false;SetBusy(false);}
    }
    /// <summary>
    /// Asks for confirmation first. After deleting, it reloads the list and clears the form, since
    /// the selected record no longer exists.
    /// </summary>
    private async void DeleteState(object sender,RoutedEventArgs e)
    {
        if(busy||States.SelectedItem is not StateItem state || MessageBox.Show(L("Seçili gemi durumu kaydı kaldırılsın mı? Otomatik çizelge değişebilir.","Remove the selected ship position record? Automatic schedules may change."), "RenriLor Work & Rest", MessageBoxButton.YesNo, MessageBoxImage.Warning) != MessageBoxResult.Yes) return;
        SetBusy(true);
        try{await schedules.DeleteStateAsync(state.Source);states=await schedules.ListStatesAsync();suppress=true;RefreshStates();ResetState();suppress=false;Feedback.Text=L("Kayıt kaldırıldı.","Record removed.");}
        catch(Exception ex) when(ex is not OutOfMemoryException){Feedback.Text=ex.GetBaseException().Message;}
        finally{suppress=false;SetBusy(false);}
    }
    /// <summary>
    /// Disables both editors while an operation is running, so there is no input between an await
    /// and the reload that follows it.
    /// </summary>
    private void SetBusy(bool value){busy=value;ProfileRoot.IsEnabled=StateRoot.IsEnabled=!value;}
}
