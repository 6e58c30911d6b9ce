using System.Collections.ObjectModel;
using System.Net.Http;
using System.Net.Http.Json;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using ElraTro.Desktop.Client;
using ElraTro.Desktop.Core.Services;
using BranoRel.Application.Features.Companies.Dtos;

namespace ElraTro.Desktop.App.ViewModels;

/// <summary>
/// Secured cloud companies (GOD-only).
/// Lists cloud-backed companies + their backups; check one backup (reports what
/// is inside) and select it to open the restore screen. Cloud API handles auth,
/// per-company key and decrypt.
/// </summary>
public sealed partial class DataSecureViewModel : ViewModelBase
{
    private readonly HttpClient _http;
    private readonly ConnectionService _connection;
    private readonly CloudBackupClient _cloud;

    public DataSecureViewModel(HttpClient http, ConnectionService connection, CloudBackupClient cloud)
    {
        _http = http;
        _connection = connection;
        _cloud = cloud;
        // Computed once at construction, so a later change in cloud configuration is not picked
        // up. It stays empty when configured, so the warning line shows nothing.
        NotAvailableText = _cloud.IsConfigured ? "" : "Cloud not available (offline device). Connect to the internet to use it.";
    }

    /// <summary>GOD-only: remove a cloud backup.</summary>
    [RelayCommand(CanExecute = nameof(CanRestore))]
    private async Task DeleteAsync()
    {
        if (SelectedBackup is null) return;
        StatusMessage = $"Deleting “{SelectedBackup.BackupFileName}”… this cannot be undone.";
        IsBusy = true;
        ErrorMessage = null;

        try
        {
            // The row is removed in the cloud first; the list is reloaded only after that
            // succeeds.
            await _cloud.DeleteBackupAsync(SelectedBackup.CompanyId, SelectedBackup.BackupId);

            StatusMessage = $"Deleted “{SelectedBackup.BackupFileName}”. Backup removed from cloud storage.";
            // Reloading drops the deleted backup from ReadyCompanies.
            await LoadAsync();
        }
        catch (Exception ex) { ErrorMessage = ElraTroHttpClient.FriendlyError(ex); }
        finally { IsBusy = false; }
    }

    /// <summary>Clear the cloud list and the preview, then reload the cloud companies.</summary>
    public void RefreshCompanyNames()
    {
        // Clears the preview and the typed target and passphrase, so values from an earlier
        // company are not reused on the next restore.
        ReadyCompanies.Clear();
        HasRestorePreview = false;
        RestorePreview = null;
        RestoreLastTransactionText = null;
        RestoreEstimateText = null;
        RestoreTargetName = "";
        RestorePassphrase = "";
        // Not awaited; LoadAsync catches its own errors into ErrorMessage and resets IsBusy.
        _ = LoadAsync();
    }
}
