/*
 * A WPF user control that lists crew members from a repository and edits, saves or deletes one at
 * a time. Loading, saving and deleting share a busy flag set through SetBusy, which disables the
 * inputs and makes handlers that fire meanwhile return early. The editor's target is held in
 * editingId: SelectCrew sets it, ClearEditor resets it to null for a new record, and SaveCrew
 * keeps it after a save. Deletion goes through CrewDeletion with the database path, not through
 * the repository, so it is offered only when a path was given.
 */
using RenriLor.WorkRest.Core;
using RenriLor.WorkRest.Infrastructure;
using System;
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Threading.Tasks;

namespace RenriLor.WorkRest.App;

public partial class CrewView : UserControl
{
    /// <summary>
    /// Every record built by SaveCrew gets this fixed vessel id.
    /// </summary>
    private static readonly Guid WorkspaceVesselId = Guid.Parse("93f97255-dc86-4c44-a926-f12e0080402c");

    /// <summary>
    /// Bound as the list's item source in the constructor, so RefreshAsync refills it in place and
    /// the bound list follows.
    /// </summary>
    private readonly ObservableCollection<CrewMember> crew = [];
    private readonly ICrewRepository repository;
    private readonly string? databasePath;
    private readonly Action<int> countChanged;
    private bool english;
    private bool busy;
    /// <summary>
    /// Null while a new member is being entered; otherwise the id of the loaded record, which
    /// SaveCrew reuses so a save updates rather than adds.
    /// </summary>
    private Guid? editingId;

    public CrewView(ICrewRepository repository, Action<int> countChanged, string? databasePath = null)
    {
        InitializeComponent();
        this.repository = repository;
        this.countChanged = countChanged;
        this.databasePath = databasePath;
        CrewList.ItemsSource = crew;
        SetLanguage(false);
        // Loading waits for Loaded and reruns each time that event fires.
        Loaded += LoadCrew;
    }

    public void SetLanguage(bool en)
    {
        english = en;
        NameColumn.Header = L("Ad Soyad", "Full name");
        RankColumn.Header = L("Görev", "Rank");
        EditorTitle.Text = L("Personel kaydı", "Crew record");
        NameLabel.Text = L("Ad Soyad", "Full name");
        RankLabel.Text = L("Görev", "Rank");
        SaveButton.Content = L("Kaydet", "Save");
        NewButton.Content = L("Yeni personel", "New crew member");
        DeleteButton.Content = L("Personeli sil", "Delete crew member");
        // Cleared because any message on screen is still in the previous language.
        Feedback.Text = "";
    }

    /// <summary>
    /// For example, L("Kaydet", "Save") gives "Save" when english is true and "Kaydet" otherwise.
    /// </summary>
    private string L(string tr, string en) => english ? en : tr;

    private async void LoadCrew(object sender, RoutedEventArgs e)
    {
        if (busy) return;
        SetBusy(true);
        try
        {
            await RefreshAsync();
            // The hint appears only when the repository returned no members.
            Feedback.Text = crew.Count == 0 ? L("İlk personel kaydını ekleyebilirsin.", "Add your first crew member.") : "";
        }
        catch (Exception exception) when (exception is not OutOfMemoryException)
        {
            // GetBaseException surfaces the innermost cause's message.
            Feedback.Text = L("Kayıtlar okunamadı: ", "Could not load records: ") + exception.GetBaseException().Message;
        }
        finally
        {
            SetBusy(false);
        }
    }

    public async Task RefreshAsync()
    {
        var people = await repository.ListAsync();
        // Clearing before adding keeps the collection an exact copy of the repository list; with
        // three stored members countChanged then receives 3.
        crew.Clear();
        foreach (var person in people) crew.Add(person);
        countChanged(crew.Count);
    }

    private void SelectCrew(object sender, SelectionChangedEventArgs e)
    {
        // Clearing the selection also raises this event; a null item is ignored here.
        if (CrewList.SelectedItem is not CrewMember person) return;
        editingId = person.Id;
        NameInput.Text = person.Name;
        RankInput.Text = person.Rank;
        Feedback.Text = "";
        DeleteButton.Visibility = databasePath is null ? Visibility.Collapsed : Visibility.Visible;
    }

    private void NewCrew(object sender, RoutedEventArgs e)
    {
        ClearEditor();
        NameInput.Focus();
    }

    private void ClearEditor()
    {
        DeleteButton.Visibility = Visibility.Collapsed;
        editingId = null;
        // This raises SelectionChanged, which SelectCrew ignores because the item is null.
        CrewList.SelectedItem = null;
        NameInput.Clear();
        RankInput.Clear();
        Feedback.Text = "";
    }

    private async void DeleteCrew(object sender, RoutedEventArgs e)
    {
        // Needs an editor record and a database path; the pattern copies editingId into id.
        if (busy || editingId is not { } id || databasePath is null) return;
        var person = crew.FirstOrDefault(x => x.Id == id);
        if (person is null) return;

        SetBusy(true);
        try
        {
            // Related record counts are read first so the confirmation can list what goes with the
            // member.
            var count = await CrewDeletion.CountAsync(databasePath, id);
            var message = L(
                $"{person.Name} ({person.Rank}) silinecek.\n\nBirlikte silinecekler:\n• {count.Days} günlük çalışma/dinlenme kaydı\n• {count.Explanations} uygunsuzluk açıklaması\n• {count.Schedules} çalışma düzeni sürümü\n• {count.PriorDays} önceki ay değeri\n• {count.Events} olaydaki katılımı (başka katılımcısı kalmayan olay silinir)\n\nBu işlem geri alınamaz. Gemiden ayrılan biriyse silmek yerine çalışma düzeninde Ayrılış tarihini girin; geçmiş kayıtları korunur.\n\nÖnce Yedek al ile bir yedek almanız önerilir. Silinsin mi?",
                $"{person.Name} ({person.Rank}) will be deleted.\n\nDeleted with it:\n• {count.Days} days of work/rest records\n• {count.Explanations} non-compliance explanations\n• {count.Schedules} work pattern versions\n• {count.PriorDays} previous-month values\n• their part in {count.Events} events (an event with no other crew is deleted)\n\nThis cannot be undone. If the person left the ship, enter the sign-off date in the work pattern instead of deleting; history is kept.\n\nTaking a backup first is recommended. Delete?");
            // No is the default button; any answer but Yes leaves, and finally still clears busy.
            if (MessageBox.Show(Window.GetWindow(this)!, message, L("Personeli sil", "Delete crew member"),
                    MessageBoxButton.YesNo, MessageBoxImage.Warning, MessageBoxResult.No) != MessageBoxResult.Yes) return;

            await CrewDeletion.DeleteAsync(databasePath, id);
            // The editor is emptied before the refresh so it no longer shows the deleted member.
            ClearEditor();
            await RefreshAsync();
            Feedback.Text = L("Personel silindi.", "Crew member deleted.");
        }
        catch (Exception exception) when (exception is not OutOfMemoryException)
        {
            Feedback.Text = L("Silinemedi: ", "Could not delete: ") + exception.GetBaseException().Message;
        }
        finally
        {
            SetBusy(false);
        }
    }

    private async void SaveCrew(object sender, RoutedEventArgs e)
    {
        if (busy) return;
        CrewMember record;
        try
        {
            // Validation runs before SetBusy, so invalid input never locks the view; Normalize
            // signals a rejected record with ArgumentException.
            record = CrewValidation.Normalize(new CrewMember(editingId ?? Guid.NewGuid(), WorkspaceVesselId, NameInput.Text, RankInput.Text));
        }
        catch (ArgumentException)
        {
            Feedback.Text = L("Ad soyad ve görev alanlarını doldurun.", "Enter a full name and rank.");
            return;
        }

        SetBusy(true);
        try
        {
            await repository.SaveAsync(record);
            // Keeping the id makes a repeated Save update this same record.
            editingId = record.Id;
            await RefreshAsync();
            // Reselects the saved record from the refreshed list; First throws if it is absent,
            // and that lands in the general catch.
            CrewList.SelectedItem = crew.First(x => x.Id == record.Id);
            Feedback.Text = L("Kaydedildi.", "Saved.");
        }
        catch (DemoLimitException limit)
        {
            // The demo limit message is shown both inline and in a dialog.
            Feedback.Text = limit.Message;
            MessageBox.Show(
                Window.GetWindow(this)!,
                limit.Message,
                L("Demo sürüm", "Demo version"),
                MessageBoxButton.OK,
                MessageBoxImage.Information);
        }
        catch (Exception exception) when (exception is not OutOfMemoryException)
        {
            Feedback.Text = L("İşlem tamamlanamadı. Listeyi yeniden açarak kaydı kontrol edin: ", "Operation incomplete. Reopen the list to check the record: ") + exception.Message;
        }
        finally
        {
            SetBusy(false);
        }
    }

    private void SetBusy(bool value)
    {
        // DeleteButton is not disabled here; DeleteCrew checks the busy flag instead.
        busy = value;
        SaveButton.IsEnabled = !value;
        NewButton.IsEnabled = !value;
        CrewList.IsEnabled = !value;
        NameInput.IsEnabled = !value;
        RankInput.IsEnabled = !value;
    }
}
