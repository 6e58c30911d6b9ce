/*
 * Lists cloud-stored company backups and lets the user preview or delete one through HTTP calls.
 * LoadAsync fetches the company list, then each company's backups, and flattens them into
 * ReadyCompanies with one row per backup. RestoreAsync decrypts the selected backup with its
 * stored password, then fills the preview fields, a size estimate and a default target name.
 * DeleteAsync removes the selected backup and reloads the list. RefreshCompanyNames clears the
 * list and preview before reloading. IsBusy, StatusMessage and ErrorMessage report progress for
 * all of these operations.
 */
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
        // This is computed once, at construction. It is empty when the cloud client reports it is
        // configured; otherwise it holds the offline notice.
        NotAvailableText = _cloud.IsConfigured ? "" : "Cloud not available (offline device). Connect to the internet to use it.";
    }

    public string NotAvailableText { get; }

    [ObservableProperty] private bool _isBusy;
    [ObservableProperty] private string? _statusMessage;
    [ObservableProperty] private string? _errorMessage;

    public ObservableCollection<CloudCompanyRow> ReadyCompanies { get; } = new();

    [ObservableProperty] private CloudCompanyRow? _selectedReady;
    [ObservableProperty] private CloudBackupRow? _selectedBackup;
    [ObservableProperty] private string _restoreTargetName = "";
    [ObservableProperty] private string _restorePassphrase = "";

    [RelayCommand]
    private async Task LoadAsync()
    {
        IsBusy = true; ErrorMessage = null;
        try
        {
            StatusMessage = "Loading cloud companies…";
            // A null response body becomes an empty list, so the clear below leaves ReadyCompanies
            // empty. If this request throws, the outer catch runs before the clear, and the
            // previous rows stay in place.
            var cos = (await _http.GetFromJsonAsync<List<CloudCompanyDto>>(_connection.BaseUrl + "/cloud/companies")) ?? new();

            ReadyCompanies.Clear();

            foreach (var co in cos)
            {
                List<CloudBackupDto> bks = new();
                // A failed backup request skips only that company, and the others still load. A
                // company with no backups adds no rows.
                try { bks = (await _http.GetFromJsonAsync<List<CloudBackupDto>>(_connection.BaseUrl + $"/cloud/companies/{co.Id}/backups")) ?? new(); }
                catch { continue; }

                foreach (var bk in bks)
                            {
                                // Each row copies the company's fields alongside one backup. A
                                // company with three backups therefore appears three times, and
                                // the rows differ only by size and creation time in Title.
                                ReadyCompanies.Add(new CloudCompanyRow
                {
                    CompanyId = co.Id,
                    CompanyName = co.Name,
                    CompanyKey = co.Key,
                    BackupDbName = co.Database,
                    BackupUserId = co.UserId,
                    BackupPassword = co.Password,
                    Backup = bk,
                    EncryptedSizeBytes = bk.EncryptedSizeBytes,
                    Since = $"Since {bk.CreatedAtUtc:yyyy-MM-dd HH:mm} UTC",
                    SinceUtc = bk.CreatedAtUtc,
                    Title = $"{co.Name}  -  {bk.EncryptedSize}  -  Since {bk.CreatedAtUtc:yyyy-MM-dd HH:mm} UTC",
                    EncryptionStatus = "AES-256-GCM",
                    EncryptionEnabled = true,
                });
            }
        }
            }
        catch (Exception ex) { ErrorMessage = ex.Message; }
        finally { IsBusy = false; StatusMessage = null; }
    }

    /// <summary>Restore a cloud-encrypted backup: use the password from the user's stored company-master list.</summary>
    [RelayCommand(CanExecute = nameof(CanRestore))]
    private async Task RestoreAsync()
    {
        if (SelectedBackup is null) return;

        // A null password is treated like a blank one, so either case stops here with an error
        // message and no request is sent.
        var password = SelectedBackup.BackupPassword ?? "";
        if (string.IsNullOrWhiteSpace(password))
        {
            ErrorMessage = "Backup password not set — enter it when adding the company in Company Master, or re-save the company.";
            return;
        }

        IsBusy = true;
        ErrorMessage = null;

        try
        {
            StatusMessage = $"Downloading & decrypting “{SelectedBackup.BackupFileName}”… this may take a moment.";

            // The password is trimmed before it is sent, so spaces typed around it don't change
            // the value used.
            var prev = await _cloud.DownloadAndPreviewAsync(
                SelectedBackup.CompanyId, SelectedBackup.BackupId, password.Trim());

            RestorePreview = prev;
            HasRestorePreview = true;
            RestoreLastTransactionText = prev.LastTransactionUtc?.ToString("yyyy-MM-dd HH:mm:ss") ?? "—";

            // size estimate from preview rows
            var totalRows = prev.LedgersCount + prev.StockItemsCount + prev.VouchersCount +
                            prev.PriceListsCount + prev.PriceLevelsCount +
                            prev.CompanyCurrenciesCount + prev.StockGroupsCount;
            // Each row counts as 220 bytes. For example, 10,000 rows give 2,200,000 bytes, and the
            // next line shows 2,200,000 / 1,048,576 as 2.10 MB.
            var estBytes = totalRows * 220;
            RestoreEstimateText = $"{totalRows:n0} rows  ·  {estBytes / (1024.0 * 1024):F2} MB estimated  (est.)";

            // default restore target name = original backup DB
            RestoreTargetName = prev.ExportedFromDatabase ?? RestoreTargetName;

            // banner to confirm which DB preview vs restore will use
            StatusMessage =
                $"{SelectedBackup.CompanyName} — preview loaded. DB: {prev.ExportedFromDatabase ?? "—"}. " +
                $"Exported: {prev.ExportedAtUtc:yyyy-MM-dd HH:mm} UTC.  " +
                $"Total {totalRows:n0} rows  (est. {estBytes / (1024.0 * 1024):F2} MB).  " +
                "Confirm RestorePassphrase + target DB, then click Restore.";
        }
        catch (Exception ex) { ErrorMessage = ElraTroHttpClient.FriendlyError(ex); }
        finally { IsBusy = false; }
    }

    /// <summary>GOD-only: remove a cloud backup.</summary>
    [RelayCommand(CanExecute = nameof(CanRestore))]
    private async Task DeleteAsync()
    {
        if (SelectedBackup is null) return;
        // IsBusy is set only after this message, so the warning appears before the request starts.
        // ErrorMessage is cleared so an earlier failure doesn't linger beside it.
        StatusMessage = $"Deleting “{SelectedBackup.BackupFileName}”… this cannot be undone.";
        IsBusy = true;
        ErrorMessage = null;

        try
        {
            await _cloud.DeleteBackupAsync(SelectedBackup.CompanyId, SelectedBackup.BackupId);

            StatusMessage = $"Deleted “{SelectedBackup.BackupFileName}”. Backup removed from cloud storage.";
            // The reload sets StatusMessage to null and IsBusy to false when it finishes, so the
            // deleted message disappears once the list is refreshed.
            await LoadAsync();
        }
        catch (Exception ex) { ErrorMessage = ElraTroHttpClient.FriendlyError(ex); }
        finally { IsBusy = false; }
    }

    /// <summary>Clear the cloud list and the preview, then reload the cloud companies.</summary>
    public void RefreshCompanyNames()
    {
        // The preview fields and inputs are reset along with the list, so no preview from an
        // earlier selection stays on screen after the reload.
        ReadyCompanies.Clear();
        HasRestorePreview = false;
        RestorePreview = null;
        RestoreLastTransactionText = null;
        RestoreEstimateText = null;
        RestoreTargetName = "";
        RestorePassphrase = "";
        // The returned task is discarded, and the caller continues without waiting for the reload.
        // LoadAsync catches its own exceptions and reports them through ErrorMessage.
        _ = LoadAsync();
    }
}
