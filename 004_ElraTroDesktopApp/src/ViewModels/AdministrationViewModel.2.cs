/*
 * Adds the duplicate-user panel to the administration view model. The panel shows groups of
 * duplicate users, and the merge command sends every user with a keep marker to the duplicates
 * service, then reloads the groups. Busy, error and message flags drive the panel, and closing it
 * clears its back action.
 */
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using ElraTro.Desktop.Client;
using BranoRel.Application.Users;

namespace ElraTro.Desktop.App.ViewModels;

public partial class AdministrationViewModel
{
    private readonly IDuplicateUsersService _duplicates;

    /// <summary>Mükerrer string listesi grup grup – her grup keepable adayları içerir.</summary>
    public ObservableCollection<DuplicateUserGroupRow> DuplicateGroups { get; } = [];

    [ObservableProperty]
    public partial bool IsDuplicatesOpen { get; set; }

    [ObservableProperty]
    public partial bool CanMergeDuplicates { get; set; }

    [ObservableProperty]
    public partial bool IsDuplicatesBusy { get; set; }

    [ObservableProperty]
    public partial bool IsDuplicatesError { get; set; }

    [ObservableProperty]
    public partial string? DuplicatesMessage { get; set; }

    /// <summary>Taranıp bitti, hiç mükerrer yok – "Duplicate yok" şeridi.</summary>
    public bool NoDuplicates => IsLoaded && !IsLoading && CurrentDuplicates.Count == 0 && DuplicateGroups.Count == 0;

    [RelayCommand(AllowConcurrentExecutions = false)]
    private async Task MergeDuplicatesAsync()
    {
        // Kim SİLİLECEK, kim KEEP kullanıcısı seçildi (satırda 'KEEP >'/SİLİNECEK
        // rozetiyle gösteriliyor)
        var toMerge = DuplicateGroups.SelectMany(g => g.Users.Where(u => u.KeepText is not null)).ToList();

        // When nothing is marked, the command returns before it touches the busy flag, the message
        // or CanMergeDuplicates.
        if (toMerge.Count == 0)
        {
            return;
        }

        IsDuplicatesBusy = true;
        DuplicatesMessage = "Mükerrer girişler temizleniyor...";

        try
        {
            var log = await _duplicates.MergeAsync(_api, toMerge);

            // A null or empty log from the service is reported as no duplicate users, so a merge
            // that removed nothing reads the same as having nothing to merge.
            DuplicatesMessage = log is not null && log.Count > 0 ? $"{log.Count} mükerrer kullanıcı temizlendi." : "Mükerrer kullanıcı yok.";

            // Reloads the groups so that merged users drop out of the panel before the busy flag
            // is cleared.
            await LoadDuplicatesAsync();
        }
        catch (Exception ex)
        {
            IsDuplicatesError = true;
            DuplicatesMessage = ex.Message;
        }
        finally
        {
            // The finally block copies the outcome to the shared status line and turns merging
            // back on, whether the merge succeeded or threw.
            StatusMessage = DuplicatesMessage;
            IsDuplicatesBusy = false;
            CanMergeDuplicates = true;
        }
    }

    [RelayCommand(AllowConcurrentExecutions = false)]
    private void CloseDuplicates()
    {
        IsDuplicatesOpen = false;
        UnregisterBackAction();
    }
}
