/*
 * Runs the Data Secure panel on the server PC: it reads the local Data Secure settings and the
 * server's status, sets up a key made from a passphrase, saves the schedule, starts backups, and
 * lists, checks, deletes and restores cloud backups. Every command goes through RunAsync, which
 * refuses a second run while one is busy and shows any exception as ErrorMessage. ApplyStatus
 * keeps the server's salt and check value in fields, and ReadLocal, TurnOnAsync and
 * RestoreKeyAsync compare the local key against them. Backup rows are cached by id in _rows, so a
 * Check result stays on a row across refreshes until that backup is gone.
 */
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using ElraTro.Desktop.Client;
using ElraTro.Desktop.Client.Apis;
using ElraTro.Desktop.Core.Backup;
using ElraTro.Desktop.Core.Settings;
using ElraTro.Desktop.Host;
using ElraTro.Desktop.Host.DataSecure;
using ElraTro.Licensing;
using BranoRel.Application.Features.Companies.Dtos;

namespace ElraTro.Desktop.App.ViewModels;

/// <summary>
/// The client's Data Secure panel: turn it on with a passphrase, see what is in
/// the cloud, and swap in a restored copy of a company.
///
/// It is the computer that keeps the companies (the server PC) that encrypts and
/// sends the backups - another PC never looks after the cloud copies.
/// </summary>
public partial class DataSecureViewModel : ViewModelBase
{
    private readonly IElraTroClient _client;
    private readonly ISettingsStore _settings;
    private readonly IEmbeddedHostManager _host;

    /// <summary>
    /// The runner whose Changed event this view model is subscribed to; AttachRunner swaps it when
    /// DataSecureRunner.Current changes.
    /// </summary>
    private DataSecureRunner? _runner;
    /// <summary>
    /// Hex salt from the last status applied; RestoreKeyAsync needs it to turn a typed passphrase
    /// into the same key the server PC uses.
    /// </summary>
    private string? _serverSalt;
    /// <summary>
    /// Check value of the licence's key from the last status; a local key only counts when its
    /// KeyCheck equals this.
    /// </summary>
    private string? _serverCheck;

    public DataSecureViewModel(IElraTroClient client, ISettingsStore settings, IEmbeddedHostManager host)
    {
        _client = client;
        _settings = settings;
        _host = host;
    }

    /// <summary>Data Secure is set up by the owner or an administrator.</summary>
    public bool IsOwnerOrAdministrator =>
        _settings.Get<bool>("CurrentUserIsOwner", false)
        || _settings.Get<bool>("CurrentUserIsAdministrator", false);

    /// <summary>
    /// The companies live on the server PC (the one running the built-in server),
    /// so Data Secure is set up there.
    /// </summary>
    public bool IsServerPc => _host.IsRunning;

    /// <summary>
    /// Every command checks this through RunAsync, so on a client PC or for other users each
    /// command returns without doing anything.
    /// </summary>
    public bool CanUse => IsOwnerOrAdministrator && IsServerPc;

    /// <summary>
    /// Null when the panel can be used; when both tests fail, only the owner/administrator text is
    /// shown.
    /// </summary>
    public string? NotAvailableText =>
        !IsOwnerOrAdministrator
            ? "Only the owner or an administrator can set up Data Secure."
            : !IsServerPc
                ? "This PC uses the database of another PC. Set up Data Secure on that PC (the server)."
                : null;

    /// <summary>How often the backup is run (a value of 0 means once a day).</summary>
    public IReadOnlyList<BackupFrequency> Frequencies { get; } =
        DataSecureSettings.IntervalChoices.Select(m => new BackupFrequency(m)).ToList();

    /// <summary>
    /// Set by RunAsync for the whole of a command; a command started while it is true is ignored.
    /// </summary>
    [ObservableProperty] private bool _isBusy;
    [ObservableProperty] private string? _statusMessage;
    [ObservableProperty] private string? _errorMessage;

    [ObservableProperty] private bool _isEnabled;
    [ObservableProperty] private bool _hasKeyHere;
    [ObservableProperty] private bool _serverHasKey;
    /// <summary>
    /// Same value that NormalTime falls back to when the typed time will not parse.
    /// </summary>
    [ObservableProperty] private string _backupTime = "21:00";
    [ObservableProperty] private BackupFrequency? _selectedFrequency;

    /// <summary>
    /// NeedsSetup is computed, so it has to be raised by hand whenever HasKeyHere changes.
    /// </summary>
    partial void OnHasKeyHereChanged(bool value) => OnPropertyChanged(nameof(NeedsSetup));
    /// <summary>
    /// IsDailyOnly depends only on the selected frequency, so it is refreshed here.
    /// </summary>
    partial void OnSelectedFrequencyChanged(BackupFrequency? value) => OnPropertyChanged(nameof(IsDailyOnly));

    /// <summary>True when the backup is run once a day (otherwise every few minutes).</summary>
    public bool IsDailyOnly => SelectedFrequency?.Minutes == 0;

    /// <summary>
    /// Both passphrase fields are cleared after a successful TurnOnAsync and are left as typed when
    /// it fails.
    /// </summary>
    [ObservableProperty] private string? _passphrase;
    [ObservableProperty] private string? _confirmPassphrase;
    [ObservableProperty] private bool _confirmStartOver;

    /// <summary>
    /// AsksConfirm reads ServerHasKey and ConfirmStartOver, so a change to either must raise it.
    /// </summary>
    partial void OnServerHasKeyChanged(bool value) => OnPropertyChanged(nameof(AsksConfirm));
    partial void OnConfirmStartOverChanged(bool value) => OnPropertyChanged(nameof(AsksConfirm));

    /// <summary>True when the passphrase must be typed twice: a first setup or a start over.</summary>
    public bool AsksConfirm => !ServerHasKey || ConfirmStartOver;

    [ObservableProperty] private string? _spaceText;
    [ObservableProperty] private double _spaceUsedPercent;
    [ObservableProperty] private string? _lastBackupText;
    [ObservableProperty] private string? _lastErrorText;
    [ObservableProperty] private string? _progressText;
    /// <summary>
    /// Mirrors the shared runner's IsRunning, so it is true for a backup started from anywhere, not
    /// just from this panel.
    /// </summary>
    [ObservableProperty] private bool _isBackingUp;

    /// <summary>
    /// The rows shown for the current company filter; FillBackups rebuilds it from _allBackups.
    /// </summary>
    public ObservableCollection<CloudBackupRow> CloudBackups { get; } = new();
    /// <summary>
    /// Always starts with the "All companies" entry, followed by the distinct company names in
    /// sorted order.
    /// </summary>
    public ObservableCollection<string> CompanyFilters { get; } = new();
    /// <summary>The backups per company, for the restore tab.</summary>
    public ObservableCollection<CloudCompanyRow> ReadyCompanies { get; } = new();
    /// <summary>
    /// Null, empty or "All companies" all mean no filter in FillBackups.
    /// </summary>
    [ObservableProperty] private string? _companyFilter;
    [ObservableProperty] private CloudBackupRow? _selectedBackup;
    [ObservableProperty] private CloudCompanyRow? _selectedReady;
    [ObservableProperty] private string? _uploadsOffText;

    /// <summary>
    /// Every backup from the last status, unfiltered; both the backup list and the restore tab are
    /// built from it.
    /// </summary>
    private List<DataSecureBackupInfo> _allBackups = new();
    private const string AllCompanies = "All companies";

    /// <summary>One row per backup, kept (so a "Check" result stays until the list is refreshed).</summary>
    private readonly Dictionary<string, CloudBackupRow> _rows = new();

    /// <summary>True when there is no passphrase on this computer yet.</summary>
    public bool NeedsSetup => !HasKeyHere;

    /// <summary>
    /// Shared wrapper for every command: it skips the call when busy or not allowed, clears the old
    /// error, and turns any exception into ErrorMessage instead of letting it reach the caller.
    /// </summary>
    private async Task RunAsync(Func<Task> work)
    {
        // This returns quietly without an error, so a double click while a command runs does
        // nothing.
        if (IsBusy || !CanUse)
        {
            return;
        }
        IsBusy = true;
        ErrorMessage = null;
        try
        {
            await work();
        }
        catch (Exception ex)
        {
            // A CryptographicException most likely comes from decrypting with the wrong key, so it
            // gets a passphrase message instead of the general text.
            ErrorMessage = ex is CryptographicException ? "The passphrase is not right (or the backup is damaged)." : ErpApi.Friendly(ex);
        }
        finally
        {
            // Runs even when the work throws, so the panel never stays stuck as busy.
            IsBusy = false;
        }
    }

    [RelayCommand]
    public Task LoadAsync() => RunAsync(async () =>
    {
        // Attaching first lets a backup that is already running show its progress as soon as the
        // panel opens.
        AttachRunner();
        // Runs before any status is applied: on the first load _serverCheck is null and
        // ServerHasKey is false, so only the local key is tested here, and ApplyStatus then
        // corrects HasKeyHere if the server's check differs.
        ReadLocal();

        // The client is disposed when the command's work ends.
        using var ds = new DataSecureClient();
        if (!ds.HasLicense)
        {
            throw new InvalidOperationException("ElraTro is not activated on this computer. Data Secure needs an activated licence.");
        }
        // A failed status is raised as an exception, so RunAsync shows status.Error.
        DataSecureResponse status = await ds.StatusAsync();
        if (!status.Ok)
        {
            throw new InvalidOperationException(status.Error);
        }
        ApplyStatus(status);
    });

    /// <summary>Shows a backup that is running, even one started from the Security settings tab.</summary>
    private void AttachRunner()
    {
        // The runner is shared by the whole app, so it may have been started or replaced somewhere
        // else since the last attach.
        DataSecureRunner? found = DataSecureRunner.Current;
        // The same instance is already subscribed; subscribing again would make OnRunnerChanged
        // run twice for each change.
        if (ReferenceEquals(found, _runner))
        {
            return;
        }
        if (_runner is not null)
        {
            // Unsubscribing from the old runner stops it from updating this panel after it has
            // been replaced.
            _runner.Changed -= OnRunnerChanged;
        }
        _runner = found;
        if (_runner is not null)
        {
            _runner.Changed += OnRunnerChanged;
        }
        // Called once directly so IsBackingUp and ProgressText match the new runner, or are
        // cleared when there is none.
        OnRunnerChanged();
    }

    private void OnRunnerChanged()
    {
        // Posting to the UI thread lets the bound properties be set safely, whichever thread
        // raised Changed.
        Avalonia.Threading.Dispatcher.UIThread.Post(() =>
        {
            IsBackingUp = _runner?.IsRunning ?? false;
            ProgressText = _runner?.Progress;
            if (!IsBackingUp)
            {
                // A backup has just finished - show what is saved now and how it went.
                ReadLocal(editable: false);
            }
        });
    }

    /// <param name="editable">
    /// Whether the passphrase/schedule fields may still be edited. The refresh
    /// timer re-reads the file while a backup is running, and that must not reset
    /// a time that is being typed.
    /// </param>
    private void ReadLocal(bool editable = true)
    {
        // Loaded fresh each time, so the values shown are whatever the settings file holds right
        // now.
        DataSecureSettings local = DataSecureSettings.Load();
        IsEnabled = local.Enabled;
        // A key flag with no readable key counts as no passphrase here, so setup is asked for
        // again.
        // A key whose check value differs from the server's was made from an older passphrase.
        HasKeyHere = local.HasKey && local.ReadKey() is not null
            && (!ServerHasKey || local.KeyCheck == _serverCheck);
        if (editable)
        {
            BackupTime = local.BackupTime;
            // A null Interval means once a day and maps to 0 minutes, the daily entry in
            // Frequencies.
            int minutes = (int)(local.Interval?.TotalMinutes ?? 0);
            // A stored interval that is not one of the choices, for example 7 minutes, shows as
            // the 10-minute choice.
            SelectedFrequency = Frequencies.FirstOrDefault(f => f.Minutes == minutes) ?? Frequencies.First(f => f.Minutes == 10);
        }
        string schedule = local.Interval is { } every
            ? $"changes are sent every {every.TotalMinutes:0} minutes"
            : $"backed up once a day at {local.BackupTime}";
        // The company count picks "company" for 1 and "companies" otherwise; the "Last sent" part
        // is added only when an upload time is stored.
        LastBackupText = local.LastSuccessUtc is { } t
            ? $"All companies safe in the cloud as of {t.ToLocalTime():dd-MMM-yyyy hh:mm tt} ({local.LastCompanies} compan{(local.LastCompanies == 1 ? "y" : "ies")}; {schedule})." +
              (local.LastUploadUtc is { } u ? $" Last sent {u.ToLocalTime():dd-MMM hh:mm tt} ({Size(local.LastSizeBytes)})." : string.Empty)
            : $"No cloud backup yet ({schedule}).";
        // A blank or whitespace-only error is treated as no error.
        LastErrorText = string.IsNullOrWhiteSpace(local.LastError) ? null : "Last problem: " + local.LastError;
    }

    /// <summary>
    /// Picks the unit by size; for example 500 bytes shows as "1 KB" because of the Math.Max floor,
    /// and 5,242,880 bytes shows as "5.0 MB".
    /// </summary>
    private static string Size(long bytes) => bytes switch
    {
        < 1024 * 1024 => $"{Math.Max(1d, bytes / 1024d):N0} KB",
        < 1024L * 1024 * 1024 => $"{bytes / 1024d / 1024:N1} MB",
        _ => $"{bytes / 1024d / 1024 / 1024:N1} GB",
    };

    /// <summary>
    /// Reuses the cached row for a backup id, so a CheckResult set earlier stays on the row that is
    /// shown again.
    /// </summary>
    private CloudBackupRow RowFor(DataSecureBackupInfo b)
    {
        if (!_rows.TryGetValue(b.Id, out CloudBackupRow? row))
        {
            _rows[b.Id] = row = new CloudBackupRow(b);
        }
        return row;
    }

    private void FillBackups()
    {
        // The selection is saved by id because clearing the collection drops the selected row.
        string? selected = SelectedBackup?.Info.Id;
        CloudBackups.Clear();
        // A backup with no company name is matched as "(company)", the same label that ApplyStatus
        // puts in CompanyFilters.
        foreach (DataSecureBackupInfo b in _allBackups.Where(b =>
            string.IsNullOrEmpty(CompanyFilter) || CompanyFilter == AllCompanies || (b.CompanyName ?? "(company)") == CompanyFilter))
        {
            CloudBackups.Add(RowFor(b));
        }
        if (selected is not null)
        {
            // Becomes null when the selected backup is not in the filtered list.
            SelectedBackup = CloudBackups.FirstOrDefault(r => r.Info.Id == selected);
        }
    }

    /// <summary>One row per company that has a healthy backup, newest first.</summary>
    private void FillReadyCompanies()
    {
        // Rebuilt in full each time from _allBackups.
        ReadyCompanies.Clear();
        // Grouped by CompanyKey when present, otherwise by name, so two companies that share a
        // name but have different keys get separate rows; groups are sorted by name, ignoring
        // case.
        foreach (IGrouping<string, DataSecureBackupInfo> group in _allBackups
            .GroupBy(b => b.CompanyKey ?? b.CompanyName ?? "")
            .OrderBy(g => g.First().CompanyName ?? "", StringComparer.OrdinalIgnoreCase))
        {
            // Choosing the newest backup, by TakenAtUtc, that passes CloudCompanyRow.IsWhole is
            // left to RestorePoints.NewestHealthy.
            DataSecureBackupInfo? newest = RestorePoints.NewestHealthy(group, b => b.TakenAtUtc, CloudCompanyRow.IsWhole);
            // A company with no backup that passes is left off the restore tab.
            if (newest is null)
            {
                continue;
            }
            ReadyCompanies.Add(new CloudCompanyRow
            {
                Company = newest.CompanyName ?? "(company)",
                Newest = RowFor(newest),
                RestorePoints = group.Count(),
            });
        }
    }

    private void ApplyStatus(DataSecureResponse s)
    {
        // Kept for RestoreKeyAsync and for the check comparison in ReadLocal.
        _serverSalt = s.KeySalt;
        _serverCheck = s.KeyCheck;
        // A server with no check value has no key set up yet, so the passphrase has to be
        // confirmed (AsksConfirm).
        ServerHasKey = !string.IsNullOrEmpty(s.KeyCheck);

        // A different passphrase here would be wrong, so do not encrypt with it.
        DataSecureSettings local = DataSecureSettings.Load();
        // Only the in-memory flag is cleared here; the local key stays in the settings file until
        // a new passphrase is entered.
        if (local.HasKey && ServerHasKey && local.KeyCheck != s.KeyCheck)
        {
            HasKeyHere = false;
            ErrorMessage = "The Data Secure passphrase of this licence was changed on another PC. Enter the new passphrase below.";
        }

        // Capped at 100, and 0 when the quota is 0; for example, 3 GB used of a 2 GB quota gives
        // 150, which shows as 100.
        SpaceUsedPercent = s.QuotaBytes > 0 ? Math.Min(100, 100.0 * s.UsedBytes / s.QuotaBytes) : 0;
        SpaceText = $"Cloud space: {Size(s.UsedBytes)} of {Size(s.QuotaBytes)} used · restore points kept per company: " +
                    $"the latest {s.KeepRecent}, then one per hour for {s.KeepHours} hours, then one per day for {s.Keep} days" +
                    (s.UsedBytes > s.QuotaBytes ? ". The space is full: ask your ElraTro dealer for more, or delete old restore points." : "");
        UploadsOffText = s.UploadsOff
            ? "New cloud backups are switched off for this licence. The restore points below are kept and can still be checked and restored. Contact your ElraTro dealer to switch Data Secure on."
            : null;

        // A null list from the server is treated as no backups.
        _allBackups = s.Backups ?? new List<DataSecureBackupInfo>();
        // A deleted backup should not keep its old check result around.
        foreach (string gone in _rows.Keys.Except(_allBackups.Select(b => b.Id)).ToList())
        {
            _rows.Remove(gone);
        }
        // Filled before the filters, so it does not depend on the current company filter.
        FillReadyCompanies();
        List<string> companies = _allBackups.Select(b => b.CompanyName ?? "(company)").Distinct().OrderBy(n => n).ToList();
        // The current filter is saved first because clearing CompanyFilters may reset the bound
        // selection.
        string? current = CompanyFilter;
        CompanyFilters.Clear();
        CompanyFilters.Add(AllCompanies);
        foreach (string c in companies)
        {
            CompanyFilters.Add(c);
        }
        // Keeps the filter when that company still has backups; otherwise it goes back to all
        // companies.
        CompanyFilter = current is not null && CompanyFilters.Contains(current) ? current : AllCompanies;
        // Called directly because setting CompanyFilter to the same value raises no change, so
        // OnCompanyFilterChanged would not refill the list.
        FillBackups();
    }

    [RelayCommand]
    public Task TurnOnAsync() => RunAsync(async () =>
    {
        string pass = Passphrase ?? string.Empty;
        // A null passphrase is treated as empty, so it fails this length test.
        if (pass.Length < 8)
        {
            throw new InvalidOperationException("Use a passphrase of at least 8 characters.");
        }
        // The same licence may be set up once - a second PC uses the first one's passphrase.
        if (AsksConfirm && pass != ConfirmPassphrase)
        {
            throw new InvalidOperationException("The two passphrases are not the same.");
        }

        using var ds = new DataSecureClient();
        // A fresh status is fetched rather than the cached fields, so a key set meanwhile on
        // another PC is taken into account.
        DataSecureResponse status = await ds.StatusAsync();
        if (!status.Ok)
        {
            throw new InvalidOperationException(status.Error);
        }
        bool replace = ConfirmStartOver;
        // Reusing the server's salt lets the same passphrase give the same key on every PC; a new
        // salt is made only for a start over or when the server has none.
        byte[] salt = replace || string.IsNullOrEmpty(status.KeySalt)
            ? DataSecureCrypto.NewSalt()
            : Convert.FromHexString(status.KeySalt);
        StatusMessage = "Making the key from the passphrase...";
        // Key derivation runs off the UI thread while the status message is shown.
        byte[] key = await Task.Run(() => DataSecureCrypto.MasterKey(pass, salt));
        string check = DataSecureCrypto.KeyCheck(key);
        // A key whose check value differs from the server's would make backups the other PCs
        // cannot open, so it is rejected unless this is a start over.
        if (!replace && !string.IsNullOrEmpty(status.KeyCheck) && status.KeyCheck != check)
        {
            throw new InvalidOperationException("That is not the passphrase Data Secure uses on this licence. Enter the same passphrase as on the first PC (or tick \"Start over\" - that deletes the cloud backups made with the old passphrase).");
        }

        // The salt is sent as lower-case hex, and Replace tells the server this is a start over.
        DataSecureResponse saved = await ds.SendAsync(new DataSecureRequest
        {
            Action = "setkey",
            KeySalt = Convert.ToHexString(salt).ToLowerInvariant(),
            KeyCheck = check,
            Replace = replace,
        });
        if (!saved.Ok)
        {
            throw new InvalidOperationException(saved.Error);
        }

        // The key is saved on this PC only after the server has accepted it, so a rejected key is
        // never stored here.
        DataSecureSettings local = DataSecureSettings.Load();
        local.SetKey(key, check);
        local.Enabled = true;
        local.BackupTime = NormalTime(BackupTime);
        local.IntervalMinutes = SelectedFrequency?.Minutes ?? 10;
        local.CompanyHashes.Clear();   // so the companies are read again from now
        // Cleared together with the company hashes, so the next run starts without earlier check
        // data.
        local.LastCheckUtc = null;
        // The passphrase or schedule has changed - send the next changes again.
        DataSecureRunner.Current?.ResetChangeTracking();
        local.LastError = null;
        local.Save();
        // Zeroed only after SetKey and Save have used it.
        CryptographicOperations.ZeroMemory(key);

        Passphrase = ConfirmPassphrase = null;
        ConfirmStartOver = false;
        // Must come before ReadLocal, which compares the new local KeyCheck with the _serverCheck
        // this sets.
        ApplyStatus(saved);
        ReadLocal();
        StatusMessage = "Data Secure is on. Keep the passphrase safe: it is needed to restore, and no one (not even ElraTro support) can open the backups without it.";
    });

    [RelayCommand]
    public Task SaveScheduleAsync() => RunAsync(() =>
    {
        DataSecureSettings local = DataSecureSettings.Load();
        local.BackupTime = NormalTime(BackupTime);
        local.IntervalMinutes = SelectedFrequency?.Minutes ?? 10;
        local.Save();
        ReadLocal();
        // The message follows the saved interval, so a time that would not parse is reported as
        // the 21:00 NormalTime stored.
        StatusMessage = local.Interval is { } every
            ? $"Every {every.TotalMinutes:0} minutes the companies are checked and whatever changed is sent to the cloud."
            : $"The cloud backup runs once a day at {local.BackupTime} (or as soon as ElraTro runs after it).";
        return Task.CompletedTask;
    });

    [RelayCommand]
    public Task TurnOffAsync() => RunAsync(() =>
    {
        // Only the Enabled flag changes; the key stays, so TurnBackOnAsync can switch it on again
        // without the passphrase.
        DataSecureSettings local = DataSecureSettings.Load();
        local.Enabled = false;
        local.Save();
        IsEnabled = false;
        StatusMessage = "Data Secure is off on this PC. The cloud backups already taken are kept.";
        return Task.CompletedTask;
    });

    [RelayCommand]
    public Task TurnBackOnAsync() => RunAsync(() =>
    {
        DataSecureSettings local = DataSecureSettings.Load();
        // Without a stored key there is nothing to encrypt with, so the full setup through
        // TurnOnAsync is needed.
        if (!local.HasKey)
        {
            throw new InvalidOperationException("Enter the passphrase to turn Data Secure on.");
        }
        local.Enabled = true;
        local.Save();
        IsEnabled = true;
        StatusMessage = "Data Secure is on.";
        return Task.CompletedTask;
    });

    [RelayCommand]
    public Task BackupNowAsync() => RunAsync(async () =>
    {
        // Re-attaching picks up a runner started since the panel loaded.
        AttachRunner();
        // When there is no current runner, this is reported as the built-in server not running.
        DataSecureRunner runner = _runner ?? throw new InvalidOperationException("The built-in server is not running on this PC.");
        if (!HasKeyHere)
        {
            throw new InvalidOperationException("Turn Data Secure on first.");
        }
        StatusMessage = "Backing up to the cloud...";
        // The runner returns its error as text instead of throwing, so the status refresh below
        // still runs after a failed backup.
        string? error = await runner.RunAsync(true, CancellationToken.None);
        StatusMessage = error is null ? runner.Progress ?? "Cloud backup done." : null;
        if (error is not null)
        {
            ErrorMessage = error;
        }
        // A failed status here is ignored; the last error in the local file is still shown by
        // ReadLocal.
        using var ds = new DataSecureClient();
        DataSecureResponse status = await ds.StatusAsync();
        if (status.Ok)
        {
            ApplyStatus(status);
        }
        ReadLocal();
    });

    [RelayCommand]
    public Task DeleteBackupAsync(CloudBackupRow? row) => RunAsync(async () =>
    {
        // Uses the row passed to the command, or the selected row if none was passed.
        row ??= SelectedBackup ?? throw new InvalidOperationException("Choose a cloud backup first.");
        using var ds = new DataSecureClient();
        DataSecureResponse r = await ds.SendAsync(new DataSecureRequest { Action = "delete", BackupId = row.Info.Id });
        if (!r.Ok)
        {
            throw new InvalidOperationException(r.Error);
        }
        // Backed up again the next time anyway - forget it here too.
        DataSecureSettings local = DataSecureSettings.Load();
        // The hash is forgotten only when the backup has a CompanyKey, and the file is saved only
        // when a hash was really removed.
        if (row.Info.CompanyKey is { } hash && local.CompanyHashes.Remove(hash))
        {
            local.Save();
        }
        DataSecureRunner.Current?.ResetChangeTracking();
        // The delete response carries the new status, so the lists refresh without a separate
        // status call.
        ApplyStatus(r);
        StatusMessage = "The cloud backup was deleted.";
    });

    /// <summary>Downloads a backup, opens it and shows what is in it.</summary>
    [RelayCommand]
    public Task CheckBackupAsync(CloudBackupRow? row) => RunAsync(async () =>
    {
        // Uses the row passed in or, failing that, the selected row.
        row ??= SelectedBackup ?? throw new InvalidOperationException("Choose the restore point to check.");
        // Shown on the row while the download and preview run.
        row.CheckResult = "Checking...";
        try
        {
            (_, PreviewCompanyBackupResultDto preview) = await OpenCloudBackupAsync(row);
            row.CheckResult = DataSecureText.CheckedText(preview, DateTime.Now);
            StatusMessage = $"{row.Company}, {row.Taken}: {row.CheckResult}";
        }
        catch (Exception ex)
        {
            // The row keeps its own failure text, and the rethrow also lets RunAsync set
            // ErrorMessage.
            row.CheckResult = "Could not be opened: " + (ex is CryptographicException
                ? "the passphrase is not right, or the backup is damaged."
                : ErpApi.Friendly(ex));
            throw;
        }
    });

    /// <summary>
    /// Downloads the newest backup of every company, opens each one and reads it
    /// all the way through - so the whole cloud copy is proven before it is needed.
    /// </summary>
    [RelayCommand]
    public Task CheckAllNewestAsync() => RunAsync(async () =>
    {
        // ReadyCompanies only has companies with a backup that passed IsWhole, so an empty list
        // means nothing can be checked.
        if (ReadyCompanies.Count == 0)
        {
            throw new InvalidOperationException("There is no cloud backup to check yet.");
        }
        int ok = 0, bad = 0;
        // Loops over a copy; each failure is caught and counted, so one bad backup does not stop
        // the checks of the others.
        foreach (CloudCompanyRow company in ReadyCompanies.ToList())
        {
            CloudBackupRow row = company.Newest;
            row.CheckResult = "Checking...";
            try
            {
                (_, PreviewCompanyBackupResultDto preview) = await OpenCloudBackupAsync(row);
                row.CheckResult = DataSecureText.CheckedText(preview, DateTime.Now);
                ok++;
            }
            catch (Exception ex)
            {
                row.CheckResult = "Could not be opened: " + (ex is CryptographicException
                    ? "the passphrase is not right, or the backup is damaged."
                    : ErpApi.Friendly(ex));
                bad++;
            }
        }
        // The success text is only shown when every restore point opened; "y's"/"ies'" follows the
        // count.
        StatusMessage = bad == 0
            ? $"All {ok} compan{(ok == 1 ? "y's" : "ies'")} newest restore points were downloaded, opened and read: ready to restore."
            : null;
        if (bad > 0)
        {
            // For example, 1 failed and 3 opened gives "1 of 4 restore points".
            ErrorMessage = $"{bad} of {ok + bad} restore points could not be opened - see the list. Take a new backup now (Back up now).";
        }
    });

    /// <summary>
    /// Gives the key to decrypt with: from the typed restore passphrase and the server's salt when
    /// one is entered, otherwise from the key stored on this PC.
    /// </summary>
    private async Task<byte[]> RestoreKeyAsync()
    {
        if (!string.IsNullOrEmpty(RestorePassphrase))
        {
            // Without the server's salt, a typed passphrase cannot be turned into the licence's
            // key.
            if (string.IsNullOrEmpty(_serverSalt))
            {
                throw new InvalidOperationException("Data Secure has no passphrase on this licence yet.");
            }
            StatusMessage = "Making the key from the passphrase...";
            string pass = RestorePassphrase!;
            byte[] salt = Convert.FromHexString(_serverSalt);
            byte[] key = await Task.Run(() => DataSecureCrypto.MasterKey(pass, salt));
            // When the server reported no check value, the derived key is used without this
            // comparison.
            if (_serverCheck is not null && DataSecureCrypto.KeyCheck(key) != _serverCheck)
            {
                // The wrong key is zeroed before the error is raised.
                CryptographicOperations.ZeroMemory(key);
                throw new InvalidOperationException("That passphrase is not right.");
            }
            return key;
        }
        DataSecureSettings local = DataSecureSettings.Load();
        // A stored key made from another passphrase is not used; the user has to type the current
        // one.
        byte[]? stored = local.KeyCheck == _serverCheck ? local.ReadKey() : null;
        return stored ?? throw new InvalidOperationException("Enter the Data Secure passphrase to open the backup.");
    }

    /// <summary>
    /// Downloads one cloud backup, decrypts it with this PC's passphrase and asks
    /// the server what is in it. Used by both "Check" and "Restore".
    /// </summary>
    private async Task<(string payload, PreviewCompanyBackupResultDto preview)> OpenCloudBackupAsync(CloudBackupRow row)
    {
        // The key is made first, so a wrong passphrase fails before anything is downloaded.
        byte[] key = await RestoreKeyAsync();
        // A new GUID in the temp file name keeps two downloads from writing to the same file.
        string encrypted = Path.Combine(Path.GetTempPath(), $"elratro-restore-{Guid.NewGuid():N}.ecds");
        try
        {
            using (var ds = new DataSecureClient())
            {
                // Download progress is shown in the status as a percentage, with the company and
                // the time the backup was taken.
                DataSecureResponse dl = await ds.DownloadAsync(row.Info.Id, encrypted,
                    new Progress<double>(p => StatusMessage = $"Downloading {row.Company} ({row.Taken})... {p:P0}"));
                if (!dl.Ok)
                {
                    throw new InvalidOperationException(dl.Error);
                }
            }

            StatusMessage = "Opening the backup...";
            string payload;
            await using (FileStream input = File.OpenRead(encrypted))
            using (var plain = new MemoryStream())
            {
                // The local copy is what the background task captures.
                byte[] k = key;
                // Decryption and building the payload run off the UI thread, and the decrypted
                // data is held only in memory.
                payload = await Task.Run(() =>
                {
                    DataSecureCrypto.Decrypt(input, plain, k);
                    return DataSecureRunner.ToRestorePayload(plain.ToArray());
                });
            }

            StatusMessage = "Reading what is in it...";
            // The server reads the payload and reports what it holds; nothing is restored by this
            // call.
            PreviewCompanyBackupResultDto preview = await ErpApi.PostAsync<PreviewCompanyBackupResultDto>(
                _client.HttpClient, "api/v1/companies/preview-backup",
                new PreviewCompanyBackupRequestDto(payload, "connect"));
            return (payload, preview);
        }
        finally
        {
            // The key is zeroed on every path, including failures, so each call gets a fresh key
            // from RestoreKeyAsync.
            CryptographicOperations.ZeroMemory(key);
            try
            {
                // The encrypted temp file is removed whether the open worked or not.
                if (File.Exists(encrypted))
                {
                    File.Delete(encrypted);
                }
            }
            catch
            {
                // leaving a downloaded copy behind is not worth failing over
            }
        }
    }

    [RelayCommand]
    public Task RestoreAsync() => RunAsync(async () =>
    {
        // Restores only the selected backup, not a row passed in.
        CloudBackupRow row = SelectedBackup ?? throw new InvalidOperationException("Choose the cloud backup to restore.");
        if (string.IsNullOrWhiteSpace(RestoreTargetName))
        {
            throw new InvalidOperationException("Enter a name for the restored company.");
        }

        (string payload, PreviewCompanyBackupResultDto preview) = await OpenCloudBackupAsync(row);
        // The downloaded copy has now been read in full - so this one is checked too.
        row.CheckResult = DataSecureText.CheckedText(preview, DateTime.Now);

        StatusMessage = "Restoring the company...";
        // Whitespace around the name is dropped before it is sent.
        string name = RestoreTargetName.Trim();
        RestoreCompanyResultDto restored = await ErpApi.PostAsync<RestoreCompanyResultDto>(
            _client.HttpClient, "api/v1/companies/restore-company",
            new RestoreCompanyRequestDto(payload, "connect", name));

        string saved = $"Restored \"{preview.CompanyName}\" as \"{restored.NewCompanyName}\": " +
                       $"{restored.LedgersRestored:N0} ledgers, {restored.StockItemsRestored:N0} items, {restored.VouchersRestored:N0} vouchers";
        // The "last entry" part is added only when this gives a value.
        string? last = DataSecureText.When(preview.LastTransactionAtUtc);
        StatusMessage = saved + (last is not null ? " (last entry " + last + ")" : "") + ". Open it from File > Switch Company.";
        // Cleared only on success; after a failure the typed passphrase stays for another try.
        RestorePassphrase = null;
    });

    /// <summary>"9:0" -> "09:00". Anything that will not parse becomes the usual 21:00.</summary>
    private static string NormalTime(string? text)
    {
        // The time must parse and lie in the range from 0 up to, but not including, one day; for
        // example "9:0" becomes "09:00", while "abc" or "1.02:00" (one day and two hours) become
        // "21:00".
        return TimeSpan.TryParse(text, out TimeSpan t) && t >= TimeSpan.Zero && t < TimeSpan.FromDays(1)
            ? $"{t.Hours:00}:{t.Minutes:00}"
            : "21:00";
    }

    [ObservableProperty] private string? _restorePassphrase;
    [ObservableProperty] private string? _restoreTargetName;

    /// <summary>
    /// Each new selection suggests a restore name from the company and today's date, replacing any
    /// name typed before.
    /// </summary>
    partial void OnSelectedBackupChanged(CloudBackupRow? value)
    {
        if (value is not null)
        {
            RestoreTargetName = $"{value.Company} (restored {DateTime.Today:dd-MMM})";
        }
    }

    /// <summary>Choosing a company on the restore tab picks its newest backup.</summary>
    partial void OnSelectedReadyChanged(CloudCompanyRow? value)
    {
        if (value is not null)
        {
            // This sets SelectedBackup, which in turn fills in the suggested restore name.
            SelectedBackup = value.Newest;
        }
    }

    /// <summary>
    /// A new filter rebuilds the visible list from _allBackups, keeping the selection when it is
    /// still in the list.
    /// </summary>
    partial void OnCompanyFilterChanged(string? value) => FillBackups();
}
