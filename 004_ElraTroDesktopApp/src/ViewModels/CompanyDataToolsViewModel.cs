/*
 * Backs a company data tools screen that runs server-side company operations over HTTP and a local
 * daily backup runner. Company actions (export, restore, scheduled server backups, year-end split,
 * purge of old vouchers and deletion) go through RunAsync. RunAsync will not start one while
 * another is busy or when settings hold no active company id, and it turns any exception into
 * ErrorMessage. Daily backup actions go through RunDailyAsync, which has its own DailyBusy flag
 * and progress text and refreshes the weekly slot list afterwards. Restore takes two steps: a
 * payload is read from a file or a Google Drive link, previewed on the server, and only then sent
 * for restore. Purge and delete are gated by the computed CanPurge and CanDelete, which are
 * re-announced whenever one of their inputs changes.
 */
using System;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using System.Net.Http;
using System.Net.Http.Json;
using ElraTro.Desktop.Client;
using ElraTro.Desktop.Client.Apis;
using ElraTro.Desktop.Core.Settings;
using ElraTro.Desktop.Host;
using ElraTro.Desktop.Setup;
using BranoRel.Application.Features.Companies;
using BranoRel.Application.Features.Companies.Dtos;

namespace ElraTro.Desktop.App.ViewModels;

public partial class CompanyDataToolsViewModel : ViewModelBase, IKeyboardScreen
{
    private readonly IElraTroClient _client;
    private readonly ISettingsStore _settings;
    private readonly IEmbeddedHostManager _host;
    private readonly DataSecureViewModel? _dataSecure;
    /// <summary>
    /// Backup content read from a chosen file or a Drive download, sent unchanged to both the
    /// preview and the restore endpoints; it is cleared after a restore, on a source change and
    /// before a new Drive fetch.
    /// </summary>
    private string? _restorePayload;

    /// <summary>
    /// Choosing tab index 1 reloads the daily backup settings from the runner, so that tab never
    /// shows stale values.
    /// </summary>
    [ObservableProperty] private int _selectedTab;
    [ObservableProperty] private bool _isBusy;
    [ObservableProperty] private string? _statusMessage;
    [ObservableProperty] private string? _errorMessage;
    /// <summary>
    /// Typed confirmation names for purge and delete are compared against this value, ignoring case
    /// and surrounding spaces.
    /// </summary>
    [ObservableProperty] private string _companyName = string.Empty;

    // Downloaded company backup
    [ObservableProperty] private string? _lastSqlBackup;
    /// <summary>
    /// When blank, no password header is sent, and the saved-file message warns that the standard
    /// password was used.
    /// </summary>
    [ObservableProperty] private string? _exportPassword;
    [ObservableProperty] private string? _restoreFile;
    /// <summary>
    /// When blank, a fixed default password is sent instead, in both preview and restore, so the
    /// two calls always use the same value.
    /// </summary>
    [ObservableProperty] private string? _restorePassword;
    [ObservableProperty] private PreviewCompanyBackupResultDto? _restorePreview;
    /// <summary>
    /// Pre-filled by the preview with the backup's own name, or with the server's suggested name
    /// when that name already exists.
    /// </summary>
    [ObservableProperty] private string? _restoreTargetName;

    // Server backups
    public ObservableCollection<ServerBackupRow> RecentBackups { get; } = new();
    [ObservableProperty] private bool _autoEnabled;
    /// <summary>
    /// Matches the fallback LoadAsync uses when the server returns no time.
    /// </summary>
    [ObservableProperty] private string _autoTime = "22:00";
    [ObservableProperty] private int _autoRetentionDays = 30;
    /// <summary>
    /// Sent only when non-empty and cleared after a successful save, so it is never re-sent on the
    /// next save.
    /// </summary>
    [ObservableProperty] private string? _autoNewPassword;
    [ObservableProperty] private bool _autoHasCustomPassword;
    [ObservableProperty] private string? _autoLastText;

    // Year end
    [ObservableProperty] private string _newYearCompanyName = string.Empty;
    /// <summary>
    /// Defaults to the start of the current April-to-March year, worked out in the constructor.
    /// </summary>
    [ObservableProperty] private DateTimeOffset? _splitFromDate;
    [ObservableProperty] private string _retainedEarningsLedger = "Reserves & Surplus";
    [ObservableProperty] private bool _copyMasterPreferences = true;

    // Two-step cleanup
    [ObservableProperty] private DateTimeOffset? _purgeCutOff;
    /// <summary>
    /// Set only by PreviewPurgeAsync; a change of cut-off date clears it, which also makes CanPurge
    /// false.
    /// </summary>
    [ObservableProperty] private PurgePreviewDto? _purgePreview;
    [ObservableProperty] private string? _purgeConfirmName;

    // Delete company
    [ObservableProperty] private string? _deleteOwnerUsername;
    /// <summary>
    /// Cleared right after the delete request returns, whether or not the server reports success.
    /// </summary>
    [ObservableProperty] private string? _deleteAdminPassword;
    [ObservableProperty] private string? _deleteConfirmName;
    [ObservableProperty] private bool _deleteBackupConfirmed;

    /// <summary>
    /// Local daily backup runner; it loads and saves the daily config, reports status and slots,
    /// and runs backups, copies and checks.
    /// </summary>
    private readonly ElraTro.Desktop.App.Infrastructure.DailyBackupRunner _daily;

    // Daily backup
    [ObservableProperty] private bool _dailyEnabled = true;
    /// <summary>
    /// Parsed with the exact format HH:mm only, unlike AutoTime, so "7:05" is rejected here.
    /// </summary>
    [ObservableProperty] private string _dailyTime = "13:00";
    [ObservableProperty] private string _dailyFolder = string.Empty;
    /// <summary>
    /// Null means no second copy is made; the external status line is hidden in that case.
    /// </summary>
    [ObservableProperty] private string? _dailyExternal;
    [ObservableProperty] private string _dailyLastText = "No daily backup has run yet.";
    [ObservableProperty] private bool _dailyLastOk = true;
    [ObservableProperty] private string? _dailyHealthText;
    [ObservableProperty] private string? _dailyExternalText;
    [ObservableProperty] private string? _dailyGoogleDrive;
    [ObservableProperty] private string? _dailyGoogleDriveText;
    [ObservableProperty] private string? _googleDriveHint;
    /// <summary>
    /// Filled by the progress reporter in RunDailyAsync and cleared when the action ends.
    /// </summary>
    [ObservableProperty] private string? _dailyProgress;
    /// <summary>
    /// Separate from IsBusy, so daily actions neither block nor are blocked by company actions, and
    /// they need no open company.
    /// </summary>
    [ObservableProperty] private bool _dailyBusy;
    /// <summary>
    /// False when there is no report to show, so the findings list can be hidden.
    /// </summary>
    [ObservableProperty] private bool _hasHealthReport;

    /// <summary>One row per weekly backup slot.</summary>
    public ObservableCollection<DailySlotRow> DailySlots { get; } = new();

    /// <summary>The last verification's findings, as display lines.</summary>
    public ObservableCollection<HealthLine> HealthLines { get; } = new();

    /// <summary>
    /// Mirrors the Healthy flag of the last report shown by ShowHealth.
    /// </summary>
    [ObservableProperty] private bool _healthOk = true;

    /// <summary>
    /// dataSecure is optional; without it the cloud restore source loads nothing.
    /// </summary>
    public CompanyDataToolsViewModel(IElraTroClient client, ISettingsStore settings, IEmbeddedHostManager host,
        ElraTro.Desktop.App.Infrastructure.DailyBackupRunner dailyBackup,
        DataSecureViewModel? dataSecure = null)
    {
        _client = client;
        _settings = settings;
        _host = host;
        _dataSecure = dataSecure;
        _daily = dailyBackup;
        // Reads the daily config before anything else, so the daily tab is filled even if no
        // company is open.
        LoadDaily();
        CompanyName = _settings.Get<string>("ActiveCompanyName") ?? string.Empty;
        // The financial year starts on 1 April: from April onward the current year is used, and in
        // January to March the previous one.
        var start = new DateTime(DateTime.Today.Month >= 4 ? DateTime.Today.Year : DateTime.Today.Year - 1, 4, 1);
        SplitFromDate = new DateTimeOffset(start);
        // The default purge cut-off is the day before the previous year's start, so only vouchers
        // two years back or older are preselected.
        PurgeCutOff = new DateTimeOffset(start.AddYears(-1).AddDays(-1));
        // With start year Y the suffix is Y, a dash and (Y+1) % 100 padded to two digits, so a
        // year ending in 99 is followed by 00. Trim drops the leading space when CompanyName is
        // empty.
        NewYearCompanyName = $"{CompanyName} {start.Year}-{(start.Year + 1) % 100:00}".Trim();
        // Shows the path saved by the last full database backup, which SqlBackupAsync stores under
        // the same settings key.
        LastSqlBackup = _settings.Get<string>("LastBackupFile");
    }

    /// <summary>
    /// Raised after a restore, a year-end split or a delete, since each of these changes which
    /// companies exist.
    /// </summary>
    public event Action? CompaniesChanged;
    /// <summary>
    /// Raised when Enter is pressed while no company action is busy.
    /// </summary>
    public event Action? RequestClose;

    /// <summary>
    /// Guid.Empty stands for "no company open"; RunAsync and LoadAsync both refuse to call the
    /// server then.
    /// </summary>
    private Guid CompanyId => _settings.Get<Guid?>("ActiveCompanyId") ?? Guid.Empty;
    private HttpClient Http => _client.HttpClient;
    /// <summary>
    /// A full database backup is only possible where the embedded host is running.
    /// </summary>
    public bool IsServerPc => _host.IsRunning;
    public bool HasRestorePreview => RestorePreview is not null;

    /// <summary>"Last transaction: latest voucher dated ..., last entered / changed ..." - shown before the restore.</summary>
    public string? RestoreLastTransactionText => LastTransactionText(RestorePreview);

    /// <summary>
    /// Static so it can be reused for any preview. A null preview yields null, and a backup with
    /// zero vouchers gets a fixed sentence instead of dates.
    /// </summary>
    public static string? LastTransactionText(PreviewCompanyBackupResultDto? p)
    {
        if (p is null) return null;
        if (p.VouchersCount == 0) return "No vouchers in this backup.";
        var parts = new[]
        {
            p.LastVoucherDate is { } d ? $"latest voucher dated {d:dd-MMM-yyyy}" : null,
            DataSecureText.When(p.LastTransactionAtUtc) is { } t ? "last entered / changed " + t : null,
        }.Where(x => x is not null).ToList();
        // Missing parts are filtered out: with only a voucher date it reads "Last transaction:
        // latest voucher dated <date>.", and with neither part the result is null.
        return parts.Count == 0 ? null : "Last transaction: " + string.Join(", ", parts) + ".";
    }
    public bool HasPurgePreview => PurgePreview is not null;
    /// <summary>
    /// Voucher types are listed by count, highest first, separated by three spaces, for example
    /// "Sales: 1,200   Receipt: 45".
    /// </summary>
    public string PurgeBreakdown => PurgePreview is null
        ? string.Empty
        : string.Join("   ", PurgePreview.VoucherTypeBreakdown.OrderByDescending(k => k.Value).Select(k => $"{k.Key}: {k.Value:N0}"));
    /// <summary>
    /// A preview that finds nothing to remove can never be confirmed, even if the name matches.
    /// </summary>
    public bool CanPurge => PurgePreview is { VouchersCountToPurge: > 0 } && NameMatches(PurgeConfirmName);
    /// <summary>
    /// All four inputs are needed; the password only has to be non-empty, whereas the username must
    /// contain more than whitespace.
    /// </summary>
    public bool CanDelete => NameMatches(DeleteConfirmName) && DeleteBackupConfirmed
                             && !string.IsNullOrWhiteSpace(DeleteOwnerUsername) && !string.IsNullOrEmpty(DeleteAdminPassword);

    /// <summary>
    /// For example, "  acme ltd " matches a company named "ACME Ltd"; a blank entry never matches,
    /// even when CompanyName is empty.
    /// </summary>
    private bool NameMatches(string? typed) =>
        !string.IsNullOrWhiteSpace(typed) && string.Equals(typed.Trim(), CompanyName.Trim(), StringComparison.OrdinalIgnoreCase);

    public void OpenTab(int index) => SelectedTab = index;

    partial void OnSelectedTabChanged(int value)
    {
        if (value == 1) LoadDaily();
    }

    /// <summary>
    /// Dropping the preview forces a new preview for the new date, so a purge can only run on the
    /// date that was actually previewed.
    /// </summary>
    partial void OnPurgeCutOffChanged(DateTimeOffset? value) => PurgePreview = null;

    /// <summary>
    /// The derived properties have no backing field, so the views only learn of their new values
    /// from these explicit notifications.
    /// </summary>
    partial void OnPurgePreviewChanged(PurgePreviewDto? value)
    {
        OnPropertyChanged(nameof(HasPurgePreview));
        OnPropertyChanged(nameof(PurgeBreakdown));
        OnPropertyChanged(nameof(CanPurge));
    }

    partial void OnPurgeConfirmNameChanged(string? value) => OnPropertyChanged(nameof(CanPurge));

    partial void OnDeleteOwnerUsernameChanged(string? value) => OnPropertyChanged(nameof(CanDelete));

    partial void OnDeleteAdminPasswordChanged(string? value) => OnPropertyChanged(nameof(CanDelete));

    partial void OnDeleteConfirmNameChanged(string? value) => OnPropertyChanged(nameof(CanDelete));

    partial void OnDeleteBackupConfirmedChanged(bool value) => OnPropertyChanged(nameof(CanDelete));

    /// <summary>
    /// Shared wrapper for every company action: it ignores a call while one is busy, needs an open
    /// company, shows busyText while running, and on any failure puts the friendly message in
    /// ErrorMessage and clears the status.
    /// </summary>
    private async Task RunAsync(Func<Task> work, string? busyText = null)
    {
        // A second command started while one runs is dropped silently rather than queued.
        if (IsBusy) return;
        if (CompanyId == Guid.Empty)
        {
            ErrorMessage = "Open a company first (File > Switch Company).";
            return;
        }
        IsBusy = true;
        ErrorMessage = null;
        // Set before the work starts; the work may overwrite it with its own result text.
        StatusMessage = busyText;
        try
        {
            await work();
        }
        catch (Exception ex)
        {
            ErrorMessage = ErpApi.Friendly(ex);
            // Clears the busy text so a stale "Backing up..." line does not sit next to the error.
            StatusMessage = null;
        }
        finally
        {
            IsBusy = false;
        }
    }

    /// <summary>
    /// Not wrapped in RunAsync and catches its own errors, so save and run-now can await it while
    /// IsBusy is still set; through RunAsync it would return at once.
    /// </summary>
    [RelayCommand]
    public async Task LoadAsync()
    {
        if (CompanyId == Guid.Empty) { ErrorMessage = "Open a company first (File > Switch Company)."; return; }
        try
        {
            var config = await ErpApi.GetAsync<ScheduledBackupConfigDto>(Http, $"api/v1/companies/{CompanyId}/scheduled-backup");
            AutoEnabled = config.IsEnabled;
            // A blank time falls back to 22:00 and a retention of zero or less to 30 days, so the
            // form always shows usable values.
            AutoTime = string.IsNullOrWhiteSpace(config.BackupTime) ? "22:00" : config.BackupTime;
            AutoRetentionDays = config.RetentionDays <= 0 ? 30 : config.RetentionDays;
            AutoHasCustomPassword = config.HasCustomPassword;
            AutoLastText = config.LastBackupTime is null
                ? "No automatic backup has run yet."
                : $"Last run {config.LastBackupTime.Value.ToLocalTime():dd-MMM-yyyy hh:mm tt}: {config.LastBackupStatus ?? "unknown"}"
                + (string.IsNullOrWhiteSpace(config.LastErrorMessage) ? "" : $" ({config.LastErrorMessage})");
            RecentBackups.Clear();
            // The list is rebuilt newest first on every load.
            foreach (var f in config.RecentBackups.OrderByDescending(f => f.CreatedAtUtc)) RecentBackups.Add(new ServerBackupRow(f));
        }
        catch (Exception ex)
        {
            ErrorMessage = ErpApi.Friendly(ex);
        }
    }

    /// <summary>
    /// Backs up the whole database from the connection string in settings, not just the active
    /// company.
    /// </summary>
    [RelayCommand]
    public Task SqlBackupAsync() => RunAsync(async () =>
    {
        if (!IsServerPc)
            throw new InvalidOperationException("This PC is a billing counter on the LAN. Take the SQL backup on the server PC.");
        var result = await DatabaseBackupService.BackupAsync(_settings.Get<string>("ConnectionString"));
        // Storing the path lets the constructor show it again the next time the screen opens.
        _settings.Set("LastBackupFile", result.FilePath);
        LastSqlBackup = result.FilePath;
        StatusMessage = $"Full database backup saved: {result.FilePath}";
    }, "Backing up the whole database...");

    /// <summary>
    /// Downloads the company backup from the server and writes it to a path chosen by the user;
    /// cancelling the dialog ends the action quietly.
    /// </summary>
    [RelayCommand]
    public Task ExportBackupAsync() => RunAsync(async () =>
    {
        // Each character that is invalid in a file name splits the name and the pieces are joined
        // with underscores, so "A/B Co" becomes "A_B Co".
        var safe = string.Join("_", CompanyName.Split(System.IO.Path.GetInvalidFileNameChars()));
        var path = await ElraTro.Desktop.App.Infrastructure.FileDialogs.SaveAsync(
            "Save company backup", $"{safe}_Backup_{DateTime.Now:yyyyMMdd_HHmm}", "elratro", "ElraTro company backup");
        if (path is null) return;
        StatusMessage = "Preparing the company backup...";
        using var request = new HttpRequestMessage(HttpMethod.Get, $"api/v1/companies/{CompanyId}/export-backup");
        if (!string.IsNullOrWhiteSpace(ExportPassword))
            request.Headers.Add("X-Backup-Password", Uri.EscapeDataString(ExportPassword));
        using var response = await Http.SendAsync(request);
        response.EnsureSuccessStatusCode();
        var bytes = await response.Content.ReadAsByteArrayAsync();
        await System.IO.File.WriteAllBytesAsync(path, bytes);
        // Size is shown in KB to whole numbers, for example 1,536,000 bytes gives 1,500 KB.
        StatusMessage = $"Company backup saved ({bytes.Length / 1024.0:N0} KB): {path}" + (string.IsNullOrWhiteSpace(ExportPassword) ? "  It uses the standard password; keep the file safe." : "  Keep the password: it is needed to restore.");
    });

    /// <summary>
    /// Runs inside RunAsync, so PreviewCoreAsync is awaited directly and does not hit the busy
    /// guard.
    /// </summary>
    [RelayCommand]
    public Task PickRestoreFileAsync() => RunAsync(async () =>
    {
        var path = await ElraTro.Desktop.App.Infrastructure.FileDialogs.OpenAsync(
            "Choose a company backup", "ElraTro company backup", "elratro", "zip", "json");
        if (path is null) return;
        RestoreFile = path;
        // If the preview below fails, the payload stays but RestorePreview is null, so
        // RestoreAsync still refuses until a preview succeeds.
        _restorePayload = await ReadBackupPayloadAsync(path);
        RestoreSizeBytes = new System.IO.FileInfo(path).Length;
        await PreviewCoreAsync();
    });

    /// <summary>
    /// The whole file is read into memory and turned into the payload string the server endpoints
    /// expect.
    /// </summary>
    internal static async Task<string> ReadBackupPayloadAsync(string path)
    {
        var file = await System.IO.File.ReadAllBytesAsync(path);
        return ElraTro.Desktop.Core.Backup.BackupPayload.From(file);
    }

    [RelayCommand]
    public Task PreviewRestoreAsync() => RunAsync(PreviewCoreAsync);

    /// <summary>
    /// Shared by the file, preview and Drive paths; throws when no payload is loaded.
    /// </summary>
    private async Task PreviewCoreAsync()
    {
        // Cleared first so a failed preview leaves no old preview that could be restored.
        RestorePreview = null;
        if (string.IsNullOrEmpty(_restorePayload))
            throw new InvalidOperationException("Choose a backup file first.");
        var preview = await ErpApi.PostAsync<PreviewCompanyBackupResultDto>(Http, "api/v1/companies/preview-backup",
            new PreviewCompanyBackupRequestDto(_restorePayload!, string.IsNullOrWhiteSpace(RestorePassword) ? "connect" : RestorePassword!));
        RestorePreview = preview;
        // When the server reports a name clash, its suggested name is used so the restore does not
        // collide.
        RestoreTargetName = preview.NameAlreadyExists ? preview.SuggestedCompanyName : preview.CompanyName;
        StatusMessage = null;
    }

    /// <summary>
    /// Needs both a preview and a payload; the restore creates a new company under
    /// RestoreTargetName.
    /// </summary>
    [RelayCommand]
    public Task RestoreAsync() => RunAsync(async () =>
    {
        if (RestorePreview is null || string.IsNullOrEmpty(_restorePayload)) throw new InvalidOperationException("Preview the backup first.");
        if (string.IsNullOrWhiteSpace(RestoreTargetName)) throw new InvalidOperationException("Enter a name for the restored company.");
        var result = await ErpApi.PostAsync<RestoreCompanyResultDto>(Http, "api/v1/companies/restore-company",
            new RestoreCompanyRequestDto(_restorePayload!, string.IsNullOrWhiteSpace(RestorePassword) ? "connect" : RestorePassword!, RestoreTargetName.Trim()));
        StatusMessage = $"Restored as \"{result.NewCompanyName}\": {result.LedgersRestored:N0} ledgers, {result.StockItemsRestored:N0} items, {result.VouchersRestored:N0} vouchers. {result.Message} Open it from File > Switch Company.";
        // Everything read is discarded after success, so the same backup cannot be restored twice
        // by accident.
        RestorePreview = null;
        _restorePayload = null;
        RestoreFile = null;
        CompaniesChanged?.Invoke();
    }, "Restoring the company...");

    /// <summary>
    /// Validates the schedule locally before posting, then reloads the config from the server.
    /// </summary>
    [RelayCommand]
    public Task SaveAutoBackupAsync() => RunAsync(async () =>
    {
        // Accepts "22:00" or "7:05"; the value is re-sent as HH:mm, so "7:05" goes out as "07:05".
        if (!TimeOnly.TryParseExact(AutoTime?.Trim(), ["HH:mm", "H:mm"], System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.None, out var time))
            throw new InvalidOperationException("Enter the backup time as HH:mm, for example 22:00.");
        // Retention outside 1 to 365 days is refused before any request is sent.
        if (AutoRetentionDays is < 1 or > 365) throw new InvalidOperationException("Keep backups for 1 to 365 days.");
        await ErpApi.PostAsync<ScheduledBackupConfigDto>(Http, $"api/v1/companies/{CompanyId}/scheduled-backup",
            new UpdateScheduledBackupConfigDto(AutoEnabled, time.ToString("HH:mm", System.Globalization.CultureInfo.InvariantCulture),
                string.IsNullOrEmpty(AutoNewPassword) ? null : AutoNewPassword, AutoRetentionDays));
        AutoNewPassword = null;
        // The status is set after the reload, so it is not wiped by LoadAsync.
        await LoadAsync();
        StatusMessage = AutoEnabled
            ? $"Automatic backup is on: every day at {time:HH:mm}, kept for {AutoRetentionDays} days."
            : "Automatic backup is off.";
    });

    /// <summary>
    /// Asks the server to make a scheduled backup now, then reloads the list so the new file
    /// appears.
    /// </summary>
    [RelayCommand]
    public Task RunBackupNowAsync() => RunAsync(async () =>
    {
        var file = await ErpApi.PostAsync<ScheduledBackupFileDto>(Http, $"api/v1/companies/{CompanyId}/scheduled-backup/run-now", null);
        await LoadAsync();
        StatusMessage = $"Backup {file.FileName} created ({file.FileSizeBytes / 1024.0:N0} KB).";
    }, "Creating a backup on the server...");

    /// <summary>
    /// Asks the server to open the stored file and writes the outcome on the row itself.
    /// </summary>
    [RelayCommand]
    public Task CheckServerBackupAsync(ServerBackupRow? row) => RunAsync(async () =>
    {
        // Verify the backup is readable, not just that it exists.
        if (row is null) return;
        row.CheckResult = "Checking...";
        // Reset first, so a row that failed an earlier check shows as normal while it is checked
        // again.
        row.CheckOk = true;
        // On failure the row is marked and the exception is rethrown, so RunAsync also puts the
        // friendly error in ErrorMessage.
        try
        {
            var preview = await ErpApi.PostAsync<PreviewCompanyBackupResultDto>(Http,
                $"api/v1/companies/{CompanyId}/scheduled-backup/check/{Uri.EscapeDataString(row.File.FileName)}", null);
            row.CheckResult = DataSecureText.CheckedText(preview, DateTime.Now);
            StatusMessage = row.File.FileName + ": " + row.CheckResult;
        }
        catch (Exception ex) { row.CheckOk = false; row.CheckResult = "Could not be opened: " + ErpApi.Friendly(ex); throw; }
    }, "Opening the backup on the server...");

    /// <summary>
    /// A null row or a row without a file is ignored.
    /// </summary>
    [RelayCommand]
    public Task SaveBackupCopyAsync(ServerBackupRow? row) => RunAsync(async () =>
    {
        var file = row?.File;
        if (file is null) return;
        // The file's own extension is offered in the dialog: "x.zip" gives "zip", and a name
        // without an extension falls back to "zip".
        var path = await ElraTro.Desktop.App.Infrastructure.FileDialogs.SaveAsync(
            "Save a copy of the backup", Path.GetFileNameWithoutExtension(file.FileName),
            (Path.GetExtension(file.FileName).TrimStart('.') is { Length: > 0 } x ? x : "zip"), "Backup");
        if (path is null) return;
        var bytes = await ErpApi.GetBytesAsync(Http, $"api/v1/companies/{CompanyId}/scheduled-backup/download/{Uri.EscapeDataString(file.FileName)}");
        await File.WriteAllBytesAsync(path, bytes);
        StatusMessage = $"Copy saved: {path}";
    });

    /// <summary>
    /// Creates a new company for the next financial year from the active one; the active company
    /// itself is not replaced here.
    /// </summary>
    [RelayCommand]
    public Task SplitYearAsync() => RunAsync(async () =>
    {
        if (string.IsNullOrWhiteSpace(NewYearCompanyName)) throw new InvalidOperationException("Enter a name for the new year's company.");
        if (SplitFromDate is null) throw new InvalidOperationException("Choose the first day of the new financial year.");
        // Only the calendar date is used; the time and the offset are dropped.
        var from = DateOnly.FromDateTime(SplitFromDate.Value.Date);
        // The chosen date is passed for both date arguments of the request, and a blank ledger
        // name is sent as null.
        var result = await ErpApi.PostAsync<SplitCompanyYearEndResultDto>(Http, $"api/v1/companies/{CompanyId}/split-year-end", new SplitCompanyYearEndRequestDto(
            NewYearCompanyName.Trim(), from, from, string.IsNullOrWhiteSpace(RetainedEarningsLedger) ? null : RetainedEarningsLedger.Trim(), CopyMasterPreferences));
        StatusMessage = SplitResultText(result, from, RetainedEarningsLedger);
        CompaniesChanged?.Invoke();
    }, "Creating the new financial year...");

    /// <summary>
    /// The stock value clause only appears when that change is non-zero, and the carried-forward
    /// clause only when at least one voucher was copied; a blank ledger is shown as "Reserves &amp;
    /// Surplus".
    /// </summary>
    internal static string SplitResultText(SplitCompanyYearEndResultDto r, DateOnly from, string retained) =>
        $"Created \"{r.NewCompanyName}\" from {from:dd-MMM-yyyy}: {r.LedgersClonedCount:N0} ledgers and {r.StockItemsClonedCount:N0} items with closing balances; " +
        $"profit of ₹{r.TotalClosingProfitLossRolledOver:N2} moved to {(string.IsNullOrWhiteSpace(retained) ? "Reserves & Surplus" : retained.Trim())}" +
        (r.StockValueChangeInProfit != 0 ? $" (includes stock value change ₹{r.StockValueChangeInProfit:N2})" : "") +
        (r.VouchersCarriedForward > 0 ? $"; {r.VouchersCarriedForward:N0} voucher(s) dated on or after {from:dd-MMM-yyyy} were copied to it" : "") +
        ". Open it from File > Switch Company.";

    /// <summary>
    /// First step of the purge: fetches counts for the chosen cut-off without changing anything.
    /// </summary>
    [RelayCommand]
    public Task PreviewPurgeAsync() => RunAsync(async () =>
    {
        if (PurgeCutOff is null) throw new InvalidOperationException("Choose the last date to remove.");
        var cut = DateOnly.FromDateTime(PurgeCutOff.Value.Date);
        // The date goes into the query as yyyy-MM-dd.
        PurgePreview = await ErpApi.GetAsync<PurgePreviewDto>(Http, $"api/v1/companies/{CompanyId}/purge-preview?cutOffDate={cut:yyyy-MM-dd}");
        StatusMessage = null;
    });

    [RelayCommand]
    public Task PurgeAsync() => RunAsync(async () =>
    {
        // Re-checks the gate, because the command can be invoked without the view's enabled state.
        if (!CanPurge || PurgePreview is null) return;
        // Uses the cut-off stored in the preview, not the date picker, so exactly the previewed
        // range is purged.
        var result = await ErpApi.PostAsync<PurgeCompanyDataResultDto>(Http, $"api/v1/companies/{CompanyId}/purge-data",
            new PurgeCompanyDataRequestDto(PurgePreview.CutOffDate, PurgeConfirmName!.Trim()));
        StatusMessage = $"Removed {result.VouchersPurgedCount:N0} vouchers up to {result.CutOffDate:dd-MMM-yyyy}. Opening balances were carried forward; books now begin {result.NewBooksBeginningFrom:dd-MMM-yyyy}.";
        // Both are cleared so a second purge needs a new preview and a new typed name.
        PurgePreview = null;
        PurgeConfirmName = null;
    }, "Removing old vouchers...");

    /// <summary>
    /// Uses the null-forgiving operator, so callers must pass a non-null username and password;
    /// DeleteCompanyAsync only calls it after CanDelete has checked both.
    /// </summary>
    internal static DeleteCompanyRequestDto BuildDeleteRequest(string? ownerUsername, string? ownerPassword, bool backupConfirmed)
        => new(ownerUsername!.Trim(), ownerPassword!, backupConfirmed);

    [RelayCommand]
    public Task DeleteCompanyAsync() => RunAsync(async () =>
    {
        // Silently ignored unless every delete input is valid.
        if (!CanDelete) return;
        var result = await ErpApi.PostAsync<DeleteCompanyResultDto>(Http, $"api/v1/companies/{CompanyId}/delete-company",
            BuildDeleteRequest(DeleteOwnerUsername, DeleteAdminPassword, DeleteBackupConfirmed));
        DeleteAdminPassword = null;
        // A server refusal comes back as Success false and is turned into an exception, so
        // RunAsync shows its message.
        if (!result.Success) throw new InvalidOperationException(result.Message);
        // Removing the active company settings makes CompanyId Guid.Empty, so later company
        // actions ask for a company to be opened.
        _settings.Remove("ActiveCompanyId");
        _settings.Remove("ActiveCompanyName");
        StatusMessage = result.Message;
        CompaniesChanged?.Invoke();
    }, "Deleting the company...");

    /// <summary>
    /// Enter closes the screen even inside a text box, unless a company action is busy; returning
    /// true marks the key as handled.
    /// </summary>
    public bool HandleKey(Avalonia.Input.Key key, Avalonia.Input.KeyModifiers modifiers, bool inTextInput)
    {
        if (key == Avalonia.Input.Key.Enter && !IsBusy)
        {
            RequestClose?.Invoke();
            return true;
        }
        return false;
    }

    // ---------------- Daily backup ----------------

    private void LoadDaily()
    {
        // Copies the runner's saved config into the form, then refreshes the status texts and
        // slots.
        var config = _daily.Load();
        DailyEnabled = config.Enabled;
        DailyTime = config.Time.ToString("HH:mm", System.Globalization.CultureInfo.InvariantCulture);
        DailyFolder = config.Folder;
        DailyExternal = config.ExternalFolder;
        DailyGoogleDrive = config.CloudFolder;
        RefreshDailyStatus();
    }

    /// <summary>
    /// Rebuilds every daily status text and the weekly slot rows from the runner's current status.
    /// </summary>
    private void RefreshDailyStatus()
    {
        var status = _daily.Status();
        DailyLastOk = status.LastOk;
        // A stored result text wins; without one the last backup date is shown, and without that a
        // first-run hint.
        DailyLastText = status.LastResult ?? (status.LastDate is { } d ? $"Last daily backup: {d:dd-MMM-yyyy}." : "No daily backup has run yet. The first one runs at the time below (or now: Back up now).");
        DailyHealthText = status.LastHealth;
        // Hidden when no external folder is set; a pending copy is prefixed with a waiting note.
        DailyExternalText = DailyExternal is null ? null : (status.ExternalPending ? "Waiting for the drive: " : "") + (status.ExternalResult ?? "No copy made yet.");
        DailyGoogleDriveText = DailyGoogleDrive is null ? null : (status.CloudPending ? "Waiting: " : "") + (status.CloudResult ?? "No copy made yet.");

        // The rows are rebuilt, so per-row check results are lost on each refresh.
        DailySlots.Clear();
        // The slot for today's weekday is flagged so the view can mark it.
        var today = DateTime.Today.DayOfWeek;
        foreach (var slot in _daily.Slots())
            DailySlots.Add(new DailySlotRow { Slot = slot, IsToday = slot.Day == today });
    }

    /// <summary>Runs one daily action with the usual busy/error handling and progress text.</summary>
    private async Task RunDailyAsync(Func<IProgress<string>, Task> work, bool refresh = true)
    {
        // A call while a daily action runs is ignored.
        if (DailyBusy) return;
        DailyBusy = true;
        ErrorMessage = null;
        StatusMessage = null;
        // Progress reports are raised on the context captured here, so work running off the UI
        // thread can update DailyProgress.
        var progress = new Progress<string>(t => DailyProgress = t);
        try
        {
            await work(progress);
        }
        catch (Exception ex) when (ex is InvalidOperationException or IOException or UnauthorizedAccessException)
        {
            // These exception types carry messages meant for the user and are shown as they are;
            // other exceptions go through the friendly mapper.
            ErrorMessage = ex.Message;
        }
        catch (Exception ex)
        {
            ErrorMessage = ErpApi.Friendly(ex);
        }
        finally
        {
            DailyBusy = false;
            DailyProgress = null;
            // CheckDailySlotAsync passes false, because a refresh would rebuild the rows and drop
            // the result it just set.
            if (refresh) RefreshDailyStatus();
        }
    }

    [RelayCommand]
    public async Task ChooseDailyFolderAsync()
    {
        var folder = await ElraTro.Desktop.App.Infrastructure.FileDialogs.PickFolderAsync("Folder for the daily backups (another drive than C: is best)");
        // The picked folder is normalised before it is shown; nothing is saved until Save
        // settings.
        if (!string.IsNullOrWhiteSpace(folder)) DailyFolder = ElraTro.Desktop.Core.Backup.WeeklyBackupStore.NormaliseRoot(folder);
    }

    [RelayCommand]
    public async Task ChooseDailyExternalAsync()
    {
        var folder = await ElraTro.Desktop.App.Infrastructure.FileDialogs.PickFolderAsync("Pendrive or external disk for a second copy");
        // Same as the main folder, but for the optional second copy.
        if (!string.IsNullOrWhiteSpace(folder)) DailyExternal = ElraTro.Desktop.Core.Backup.WeeklyBackupStore.NormaliseRoot(folder);
    }

    /// <summary>
    /// Only clears the field; the change takes effect on Save settings.
    /// </summary>
    [RelayCommand]
    public void ClearDailyExternal() => DailyExternal = null;

    [RelayCommand]
    public async Task ChooseGoogleDriveAsync()
    {
        ErrorMessage = null;
        // When the field is empty and a Drive folder is detected, the first one found is filled in
        // without opening a dialog.
        var found = ElraTro.Desktop.Core.Backup.GoogleDriveFolder.DetectOnThisPc();
        if (found.Count > 0 && string.IsNullOrWhiteSpace(DailyGoogleDrive))
        {
            // Found on this very PC: that is almost certainly where the user means, so it is filled in at once.
            DailyGoogleDrive = ElraTro.Desktop.Core.Backup.GoogleDriveFolder.BackupRoot(found[0]);
            GoogleDriveHint = "Google Drive found at " + found[0] + ". Press Save settings to turn on the Google Drive copy.";
            return;
        }
        var folder = await ElraTro.Desktop.App.Infrastructure.FileDialogs.PickFolderAsync("Choose your Google Drive folder (\"My Drive\" from the Google Drive app)");
        // A cancelled dialog leaves the current value unchanged.
        if (string.IsNullOrWhiteSpace(folder)) return;
        DailyGoogleDrive = ElraTro.Desktop.Core.Backup.GoogleDriveFolder.BackupRoot(folder);
        // A folder that does not look like a Google Drive folder is only uploaded if the Drive app syncs it.
        GoogleDriveHint = ElraTro.Desktop.Core.Backup.GoogleDriveFolder.LooksLikeDrive(folder)
            ? "Press Save settings to turn on the Google Drive copy."
            : "This folder does not look like a Google Drive folder. Backups copied here are only uploaded if the Google Drive app syncs it.";
    }

    [RelayCommand]
    public void ClearGoogleDrive()
    {
        DailyGoogleDrive = null;
        GoogleDriveHint = "Press Save settings to stop copying to Google Drive. Copies already in your Drive are not deleted.";
    }

    /// <summary>
    /// Copies to Google Drive right away and shows the runner's returned text as the status.
    /// </summary>
    [RelayCommand]
    public Task CopyDailyToGoogleDriveAsync() => RunDailyAsync(async _ =>
    {
        StatusMessage = await _daily.CopyToGoogleDriveAsync(userInitiated: true);
    });

    [RelayCommand]
    public void SaveDailySettings()
    {
        ErrorMessage = null;
        try
        {
            // A time that does not parse throws into the catch below, so nothing is saved.
            if (!TimeOnly.TryParseExact(DailyTime?.Trim(), "HH:mm", System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.None, out var time))
                throw new InvalidOperationException("Enter the backup time as HH:mm, for example 13:00.");
            // The Drive setting is saved with the rest, which is why the hints ask the user to
            // press Save settings.
            _daily.Save(new ElraTro.Desktop.App.Infrastructure.DailyBackupConfig(DailyEnabled, time, DailyFolder, DailyExternal, DailyGoogleDrive));
            // Reloads from the runner so the form shows what was actually stored.
            LoadDaily();
            GoogleDriveHint = null;
            StatusMessage = DailyEnabled
                ? $"Daily backup is on: every day at {time:HH:mm} into {DailyFolder} (Monday to Sunday folders)"
                  + (DailyExternal is null ? "" : ", with a verified copy to " + DailyExternal)
                  + (DailyGoogleDrive is null ? "." : ", and a copy to Google Drive (" + DailyGoogleDrive + ").")
                : "Daily backup is OFF. Your data is not being backed up automatically.";
        }
        catch (Exception ex)
        {
            ErrorMessage = ex.Message;
        }
    }

    [RelayCommand]
    public Task DailyBackupNowAsync() => RunDailyAsync(async p =>
    {
        // A null result means nothing ran, and no message is shown.
        var result = await _daily.RunAsync(p, userInitiated: true);
        if (result is null) return;
        // A backup that did not go into the weekly rotation is reported as an error.
        if (result.InRotation) StatusMessage = result.Message + (result.ExternalMessage is null ? "" : " " + result.ExternalMessage);
        else ErrorMessage = result.Message;
        // The health report is shown whether or not the backup succeeded.
        ShowHealth(result.Health);
    });

    [RelayCommand]
    public Task CopyDailyToExternalAsync() => RunDailyAsync(async _ =>
    {
        StatusMessage = await _daily.CopyToExternalAsync(userInitiated: true);
    });

    [RelayCommand]
    public Task CheckDatabaseHealthAsync() => RunDailyAsync(async p =>
    {
        // An unhealthy report is shown as an error with a warning to stop entering data.
        var report = await _daily.CheckHealthAsync(p);
        ShowHealth(report);
        if (report.Healthy) StatusMessage = report.Summary;
        else ErrorMessage = report.Summary + " Contact ElraTro support before entering more data.";
    });

    /// <summary>
    /// Lists problems first, then warnings, then passed checks; a null report hides the list.
    /// </summary>
    private void ShowHealth(DatabaseHealthReport? h)
    {
        HealthLines.Clear();
        if (h is null) { HasHealthReport = false; return; }
        // Each line is prefixed with a symbol for its kind.
        foreach (var p in h.Problems) HealthLines.Add(new HealthLine("✖  " + p));
        foreach (var w in h.Warnings) HealthLines.Add(new HealthLine("⚠  " + w));
        foreach (var g in h.Passed) HealthLines.Add(new HealthLine("✔  " + g));
        HealthOk = h.Healthy;
        HasHealthReport = true;
    }

    [RelayCommand]
    public Task CheckDailySlotAsync(DailySlotRow? row) => RunDailyAsync(async p =>
    {
        // A null row is ignored; the slot list is not refreshed afterwards, so the result stays on
        // this row.
        if (row is null) return;
        p.Report($"Checking {row.Slot.DayName}'s backup...");
        row.CheckResult = "Checking...";
        // The runner returns a pass flag and the text lines, which are joined with two spaces.
        var (ok, lines) = await _daily.CheckSlotAsync(row.Slot);
        row.CheckOk = ok;
        row.CheckResult = string.Join("  ", lines);
        if (ok) StatusMessage = row.Slot.DayName + ": " + row.CheckResult;
        else ErrorMessage = row.Slot.DayName + ": " + row.CheckResult;
    }, refresh: false);

    [RelayCommand]
    public void OpenDailyFolder(DailySlotRow? row)
    {
        // Without a row, the normalised root folder is opened.
        var folder = row?.Slot.Folder ?? ElraTro.Desktop.Core.Backup.WeeklyBackupStore.NormaliseRoot(DailyFolder);
        try
        {
            if (!Directory.Exists(folder)) { ErrorMessage = folder + " does not exist yet - it is created by the first backup."; return; }
            // The path is quoted so folder names with spaces reach the file explorer as one
            // argument.
            System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo("explorer.exe", "\"" + folder + "\"") { UseShellExecute = true });
        }
        catch (Exception ex) { ErrorMessage = ex.Message; }
    }

    // Choosing where the backup to restore comes from

    /// <summary>Where the backup to restore comes from.</summary>
    [ObservableProperty] private string _restoreSource = SourceFile;

    /// <summary>
    /// These three values are the only ones the IsSource properties compare against.
    /// </summary>
    public const string SourceFile = "file";
    public const string SourceDrive = "drive";
    public const string SourceCloud = "cloud";

    public DataSecureViewModel? DataSecure => _dataSecure;

    /// <summary>
    /// Setters act only on true, so a radio button being unchecked never resets the source.
    /// </summary>
    public bool IsSourceFile { get => RestoreSource == SourceFile; set { if (value) RestoreSource = SourceFile; } }
    public bool IsSourceDrive { get => RestoreSource == SourceDrive; set { if (value) RestoreSource = SourceDrive; } }
    public bool IsSourceCloud { get => RestoreSource == SourceCloud; set { if (value) RestoreSource = SourceCloud; } }
    /// <summary>
    /// The file and Drive sources produce a payload for the server preview; the cloud source is
    /// handled through DataSecure.
    /// </summary>
    public bool IsPayloadSource => RestoreSource != SourceCloud;

    /// <summary>
    /// A Google Drive share link pasted by the user and read by FetchDriveBackupAsync.
    /// </summary>
    [ObservableProperty] private string? _driveLink;

    /// <summary>Size of the backup being restored, where known, so the expected time can be shown.</summary>
    [ObservableProperty] private long _restoreSizeBytes;

    /// <summary>What the restore is expected to take - a promise that the tool is alive, not a timer that must be hit.</summary>
    public string? RestoreEstimateText => RestorePreview is null ? null
        : "Estimated restore time: " + ElraTro.Desktop.Core.Backup.RestoreEstimate.Text(RestoreSizeBytes, RestorePreview.VouchersCount, RestorePreview.LedgersCount + RestorePreview.StockItemsCount)
        + " (a new company is created; nothing existing is changed).";

    partial void OnRestoreSourceChanged(string value)
    {
        OnPropertyChanged(nameof(IsSourceFile));
        OnPropertyChanged(nameof(IsSourceDrive));
        OnPropertyChanged(nameof(IsSourceCloud));
        OnPropertyChanged(nameof(IsPayloadSource));
        // Nothing read so far must be restorable under a different source: the payload, its preview and the file all go.
        RestorePreview = null;
        // The payload is cleared along with the preview, so RestoreAsync refuses until a new
        // payload is read and previewed.
        _restorePayload = null;
        RestoreFile = null;
        RestoreSizeBytes = 0;
        ErrorMessage = null;
        // The data box is loaded the first time the cloud source is chosen.
        if (value == SourceCloud && DataSecure is { } ds && ds.ReadyCompanies.Count == 0 && !ds.IsBusy)
            _ = ds.LoadCommand.ExecuteAsync(null);
    }

    /// <summary>
    /// The estimate uses both the size and the preview, so it is re-announced when either one
    /// changes.
    /// </summary>
    partial void OnRestoreSizeBytesChanged(long value) => OnPropertyChanged(nameof(RestoreEstimateText));

    /// <summary>
    /// These derived properties all depend on the preview.
    /// </summary>
    partial void OnRestorePreviewChanged(PreviewCompanyBackupResultDto? value)
    {
        OnPropertyChanged(nameof(HasRestorePreview));
        OnPropertyChanged(nameof(RestoreLastTransactionText));
        OnPropertyChanged(nameof(RestoreEstimateText));
    }

    /// <summary>
    /// Downloads a shared Drive file, keeps its payload and size, and previews it on the server.
    /// </summary>
    [RelayCommand]
    public Task FetchDriveBackupAsync() => RunAsync(async () =>
    {
        // Cleared first so a failed download leaves nothing that can be restored.
        RestorePreview = null;
        _restorePayload = null;
        RestoreFile = null;
        RestoreSizeBytes = 0;
        // A link without a recognisable file id is refused before any download.
        if (BackupFromLink.FileIdOf(DriveLink) is null)
            throw new InvalidOperationException("Paste a Google Drive file link (in Google Drive: Share › General access \"Anyone with the link\" › Copy link).");
        // A separate client is used for the Drive download, with automatic redirects turned off
        // and a five-minute timeout; it is disposed when the action ends.
        using var http = new HttpClient(new HttpClientHandler { AllowAutoRedirect = false }) { Timeout = TimeSpan.FromMinutes(5) };
        var downloaded = await BackupFromLink.DownloadAsync(http, DriveLink, CancellationToken.None);
        _restorePayload = downloaded.BackupPayload;
        RestoreFile = $"{downloaded.FileName} (Google Drive, {downloaded.SizeBytes / 1024.0:N0} KB)";
        RestoreSizeBytes = downloaded.SizeBytes;
        // The preview goes to the server through the normal API client, just as for a local file.
        await PreviewCoreAsync();
    }, "Downloading the backup from Google Drive...");
}
