using System.Globalization;
using ElraTro.Desktop.Core.Backup;
using ElraTro.Desktop.Core.Settings;
using ElraTro.Desktop.Host;
using ElraTro.Desktop.Setup;

namespace ElraTro.Desktop.App.Infrastructure;

/// <summary>
/// The daily backup for a stand-alone shop.
///
/// If today's backup has not been made yet, and it is at or after the configured
/// time (13:00 by default), it is made now. Otherwise, when an external drive or
/// a Google Drive folder is configured and its copy is still pending, the newest
/// backup is copied there.
///
/// Backups are taken on the server PC only. LAN counters take no backups and see
/// only the saved setting. Every failure is kept in the settings and reported;
/// it never stops Desktop from working.
/// </summary>
public sealed class DailyBackupRunner
{
    /// <summary>Default backup time of day: 13:00.</summary>
    public static readonly TimeOnly DefaultTime = new(13, 0);

    /// <summary>A failed automatic attempt is retried after this.</summary>
    private static readonly TimeSpan RetryAfterFailure = TimeSpan.FromMinutes(30);

    public static class Keys
    {
        public const string Enabled = "DailyBackup.Enabled";
        public const string Time = "DailyBackup.Time";
        public const string Folder = "DailyBackup.Folder";
        public const string External = "DailyBackup.ExternalFolder";
        public const string LastDate = "DailyBackup.LastDate";
        public const string LastAttempt = "DailyBackup.LastAttempt";
        public const string LastResult = "DailyBackup.LastResult";
        public const string LastOk = "DailyBackup.LastOk";
        public const string LastHealth = "DailyBackup.LastHealth";
        public const string ExternalResult = "DailyBackup.ExternalResult";
        public const string ExternalPending = "DailyBackup.ExternalPending";
        public const string Cloud = "DailyBackup.GoogleDriveFolder";
        public const string CloudResult = "DailyBackup.GoogleDriveResult";
        public const string CloudPending = "DailyBackup.GoogleDrivePending";
        public const string CloudLastTry = "DailyBackup.GoogleDriveLastTry";
    }

    private readonly ISettingsStore _settings;
    private readonly IEmbeddedHostManager _host;
    private int _busy;

    public DailyBackupRunner(ISettingsStore settings, IEmbeddedHostManager host)
    {
        _settings = settings;
        _host = host;
    }

    /// <summary>A notification for the shell: title, body, and whether it needs attention.</summary>
    public event Action<string, string, bool>? Notice;

    /// <summary>The saved state changed.</summary>
    public event Action? Changed;

    /// <summary>Whether this PC is the server, and so the one that backs up.</summary>
    public bool IsServerPc => _host.IsRunning;

    /// <summary>Whether a backup or a copy is running right now, from any source.</summary>
    public bool IsBusy => Volatile.Read(ref _busy) == 1 || DailyBackupService.IsRunning;

    /// <summary>The saved connection; on PostgreSQL the one the server runs on (its environment setting), as Sync Center reads it.</summary>
    private string? ConnectionString => DatabaseBackupService.IsPostgreSql
        ? Environment.GetEnvironmentVariable("ConnectionStrings__DefaultConnection")
        : _settings.Get<string>("ConnectionString");

    /// <summary>The saved folders and time of day.</summary>
    public DailyBackupConfig Load()
    {
        // An unreadable time falls back to 13:00 rather than failing, so an edited setting never
        // stops the schedule.
        var time = TimeOnly.TryParseExact(_settings.Get<string>(Keys.Time) ?? "", "HH:mm",
            CultureInfo.InvariantCulture, DateTimeStyles.None, out var t) ? t : DefaultTime;
        return new DailyBackupConfig(
            Enabled: _settings.Get<bool>(Keys.Enabled, true),
            Time: time,
            Folder: string.IsNullOrWhiteSpace(_settings.Get<string>(Keys.Folder)) ? DefaultFolder() : _settings.Get<string>(Keys.Folder)!,
            ExternalFolder: NullIfEmpty(_settings.Get<string>(Keys.External)),
            CloudFolder: NullIfEmpty(_settings.Get<string>(Keys.Cloud)));
    }

    /// <summary>
    /// Saves the schedule, validating first. An unsuitable folder is refused
    /// here, with the reason, rather than accepted and failed later.
    /// </summary>
    public void Save(DailyBackupConfig config)
    {
        var folder = Validate(config.Folder, "backup folder");
        var external = string.IsNullOrWhiteSpace(config.ExternalFolder) ? null : Validate(config.ExternalFolder!, "external drive folder");
        // The external copy is a recovery from the machine's disk failing, so the
        // two must not share one disk.
        if (external is not null && SameDrive(folder, external))
            throw new InvalidOperationException(
                "The external copy must be on a different drive from the daily backups (a pendrive or external disk), otherwise one disk failure loses both.");
        // The Google Drive folder must never be the same folder as the daily backups themselves.
        var cloud = string.IsNullOrWhiteSpace(config.CloudFolder) ? null : ValidateCloud(config.CloudFolder!);
        // The backup folder is normalised the same way as ValidateCloud's result, so a trailing
        // slash or case difference cannot get the same folder past this check.
        if (cloud is not null && string.Equals(WeeklyBackupStore.NormaliseRoot(folder), cloud, StringComparison.OrdinalIgnoreCase))
            throw new InvalidOperationException("The Google Drive folder must be different from the daily backup folder.");
        _settings.Set(Keys.Enabled, config.Enabled);
        _settings.Set(Keys.Time, config.Time.ToString("HH:mm", CultureInfo.InvariantCulture));
        _settings.Set(Keys.Folder, folder);
        if (external is null)
        {
            _settings.Remove(Keys.External);
            // Nothing left to copy, so a leftover "still to copy" must not linger.
            _settings.Remove(Keys.ExternalPending);
        }
        else
        {
            _settings.Set(Keys.External, external);
        }
        if (cloud is null)
        {
            _settings.Remove(Keys.Cloud);
            _settings.Remove(Keys.CloudPending);
            _settings.Remove(Keys.CloudResult);
        }
        else
        {
            // A different folder is another copy to make, so the newest backup
            // goes to it once, even if there is nothing new today.
            if (!string.Equals(_settings.Get<string>(Keys.Cloud), cloud, StringComparison.OrdinalIgnoreCase))
                _settings.Set(Keys.CloudPending, true);
            _settings.Set(Keys.Cloud, cloud);
        }
        // Raised only after every setting is written; a validation error above leaves all settings
        // untouched, because nothing is set before all checks pass.
        Changed?.Invoke();
    }

    /// <summary>
    /// Checks a Google Drive folder: it must be a valid folder, and the drive
    /// it is on must be present.
    /// </summary>
    private static string ValidateCloud(string folder)
    {
        string root;
        // Any exception from path resolution becomes a single "not a valid folder" message; the
        // original exception is not kept.
        try { root = GoogleDriveFolder.BackupRoot(Path.GetFullPath(folder.Trim())); }
        catch { throw new InvalidOperationException($"The Google Drive folder '{folder}' is not a valid folder."); }
        var drive = Path.GetPathRoot(root);
        // Only the drive root must exist, not the folder itself, so a missing folder under a
        // mounted Google Drive drive is still accepted.
        if (string.IsNullOrEmpty(drive) || !Directory.Exists(drive))
            throw new InvalidOperationException(
                $"Google Drive is not available at {root}. Open the Google Drive app, sign in, and choose the folder again.");
        return root;
    }

    /// <summary>The last backup made, and the outcome of the last attempt.</summary>
    public DailyBackupStatus Status()
    {
        // An unreadable date counts as no backup yet, which makes today's backup due.
        DateOnly? last = DateOnly.TryParseExact(_settings.Get<string>(Keys.LastDate) ?? "", "yyyy-MM-dd",
            CultureInfo.InvariantCulture, DateTimeStyles.None, out var d) ? d : null;
        return new(
            LastDate: last,
            LastResult: _settings.Get<string>(Keys.LastResult),
            LastOk: _settings.Get<bool>(Keys.LastOk, true),
            LastHealth: _settings.Get<string>(Keys.LastHealth),
            ExternalResult: _settings.Get<string>(Keys.ExternalResult),
            ExternalPending: _settings.Get<bool>(Keys.ExternalPending),
            CloudResult: _settings.Get<string>(Keys.CloudResult),
            CloudPending: _settings.Get<bool>(Keys.CloudPending));
    }

    /// <summary>
    /// The suggested folder: a data drive, not the system one, named
    /// “ElraTro Backups”. Not created here.
    /// </summary>
    public static string DefaultFolder()
    {
        try
        {
            var system = Path.GetPathRoot(Environment.GetFolderPath(Environment.SpecialFolder.Windows)) ?? @"C:\";
            // The candidate is a ready fixed drive other than the system one with more than 5 GiB
            // free (5 × 1024³ bytes), taking the first by name. With none, the system drive is
            // used.
            var drive = DriveInfo.GetDrives()
                .Where(d => d.DriveType == DriveType.Fixed && d.IsReady
                    && !string.Equals(d.Name, system, StringComparison.OrdinalIgnoreCase)
                    && d.AvailableFreeSpace > 5L * 1024 * 1024 * 1024)
                .OrderBy(d => d.Name, StringComparer.OrdinalIgnoreCase)
                .FirstOrDefault();
            return Path.Combine((drive?.Name ?? system), "ElraTro Backups");
        }
        catch
        {
            // Reached when drive enumeration throws, for example on a drive that stops being ready
            // during the query.
            return @"C:\ElraTro Backups";
        }
    }

    private static string Validate(string folder, string what)
    {
        if (string.IsNullOrWhiteSpace(folder))
            throw new InvalidOperationException($"Choose the {what}.");
        string normalised;
        try { normalised = WeeklyBackupStore.NormaliseRoot(folder); }
        catch { throw new InvalidOperationException($"The {what} '{folder}' is not a valid folder."); }
        if (!Path.IsPathRooted(normalised))
            throw new InvalidOperationException($"Choose a full path for the {what}, for example D:\\ElraTro Backups.");
        var windows = Environment.GetFolderPath(Environment.SpecialFolder.Windows);
        var pf = Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles);
        foreach (var off in new[] { windows, pf })
        {
            // This is a plain prefix test, so it also refuses a sibling whose name starts with the
            // same text, for example "Program Files Extra".
            if (!string.IsNullOrEmpty(off) && normalised.StartsWith(off, StringComparison.OrdinalIgnoreCase))
                throw new InvalidOperationException($"The {what} cannot be inside {off}.");
        }
        // The test is a substring match anywhere in the path, so any folder whose name contains
        // "OneDrive" is refused.
        if (normalised.Contains("OneDrive", StringComparison.OrdinalIgnoreCase))
            throw new InvalidOperationException($"Do not use a OneDrive folder for the {what}: it is synced while being written. Choose a plain folder.");
        return normalised;
    }

    /// <summary>
    /// Paths are compared by root only, so two folders on one drive count as the same drive; on a
    /// UNC path the root is the share.
    /// </summary>
    private static bool SameDrive(string a, string b) =>
        string.Equals(Path.GetPathRoot(Path.GetFullPath(a)), Path.GetPathRoot(Path.GetFullPath(b)), StringComparison.OrdinalIgnoreCase);

    private static string? NullIfEmpty(string? s) => string.IsNullOrWhiteSpace(s) ? null : s;

    /// <summary>
    /// The periodic check. Does nothing on a LAN counter, while a backup or a
    /// copy is running, or after an attempt that failed within the last retry
    /// period. Otherwise: if today's backup is due (and it is at or after the
    /// configured time), it is made now; else, when the external copy or the
    /// Google Drive copy is waiting and its folder is available, it is made now
    /// (the Google Drive one at most every 15 minutes).
    /// </summary>
    public async Task TickAsync()
    {
        // With no connection string nothing runs at all, not even a pending copy.
        if (!IsServerPc || IsBusy || string.IsNullOrWhiteSpace(ConnectionString))
            return;
        var config = Load();
        var status = Status();
        // Only failed attempts are held back. The stamp is read with the invariant culture because
        // it is written in round-trip "o" form; an unreadable stamp does not block.
        if (!status.LastOk && DateTimeOffset.TryParse(_settings.Get<string>(Keys.LastAttempt), CultureInfo.InvariantCulture, DateTimeStyles.None, out var when)
            && DateTimeOffset.Now - when < RetryAfterFailure)
            return;
        // Today's backup first: the pass at the end of it also makes the copies.
        if (DailyBackupSchedule.IsDue(config.Enabled, config.Time, status.LastDate, DateTime.Now))
        {
            await RunAsync(progress: null, userInitiated: false);
            return;
        }
        if (status.ExternalPending && config.ExternalFolder is not null
            && WeeklyBackupStore.IsAvailable(WeeklyBackupStore.NormaliseRoot(config.ExternalFolder)))
            await CopyToExternalAsync(userInitiated: false);
        // The Google Drive copy is tried at most every 15 minutes.
        if (status.CloudPending && config.CloudFolder is not null && WeeklyBackupStore.IsAvailable(config.CloudFolder)
            && !(DateTimeOffset.TryParse(_settings.Get<string>(Keys.CloudLastTry), CultureInfo.InvariantCulture, DateTimeStyles.None, out var lastTry)
                 && DateTimeOffset.Now - lastTry < TimeSpan.FromMinutes(15)))
        {
            // CopyLatestToCloudCoreAsync records its own failures, so what reaches here is the
            // busy or no-folder refusal; the next tick tries again.
            try { await CopyToGoogleDriveAsync(userInitiated: false); }
            catch { /* kept in the settings; tried again on the next tick */ }
        }
    }

    /// <summary>Makes today's backup now. Used by the periodic check and by the “back up now” button.</summary>
    public async Task<DailyBackupResult> RunAsync(IProgress<string>? progress, bool userInitiated)
    {
        if (!IsServerPc)
            throw new InvalidOperationException("This PC is a billing counter on the LAN: the daily backup runs on the server PC.");
        // The exchange both claims and tests the flag, so two callers can never both pass; a
        // second one is refused instead of waiting. The finally below clears the flag only after
        // it has been claimed here.
        if (Interlocked.Exchange(ref _busy, 1) == 1)
            throw new InvalidOperationException("The daily backup is already running.");
        var config = Load();
        try
        {
            // The attempt time is written before the work starts, so a crash or failure still
            // leaves a stamp that TickAsync measures the 30-minute retry wait from.
            _settings.Set(Keys.LastAttempt, DateTimeOffset.Now.ToString("o", CultureInfo.InvariantCulture));
            var version = typeof(DailyBackupRunner).Assembly.GetName().Version?.ToString(3) ?? "";
            var result = await Task.Run(() => DailyBackupService.RunAsync(
                ConnectionString!, new DailyBackupOptions(config.Folder, config.ExternalFolder, version), progress));
            if (!result.Saved)
            {
                // Nothing was saved, so nothing is recorded as done: today's
                // backup is still owed. A button click is refused; the automatic
                // pass just returns the result.
                if (userInitiated) throw new BackupSkippedException(result.Message);
                return result;
            }
            _settings.Set(Keys.LastDate, DateTime.Today.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture));
            // A backup saved outside the rotation still marks today as done, so it is not retried
            // today, but LastOk turns false and the retry wait applies until the next day.
            _settings.Set(Keys.LastOk, result.InRotation);
            _settings.Set(Keys.LastResult, result.Message);
            _settings.Set(Keys.LastHealth, result.Health?.Summary);
            // A pendrive copy that was not made stays pending and is tried again later.
            if (config.ExternalFolder is not null && result.InRotation)
            {
                _settings.Set(Keys.ExternalResult, result.ExternalMessage);
                _settings.Set(Keys.ExternalPending, !result.ExternalCopied);
            }
            if (!result.InRotation)
                Notice?.Invoke("Database problem found", result.Message, true);
            else if (result.Health is { Warnings.Count: > 0 } health)
                Notice?.Invoke("Daily backup done - check database health", health.Summary, true);
            else if (userInitiated)
                Notice?.Invoke("Daily backup done", result.Message, false);
            if (config.ExternalFolder is not null && result.InRotation && !result.ExternalCopied && result.ExternalMessage is not null)
                Notice?.Invoke("Pendrive / external copy", result.ExternalMessage, false);
            // The Google Drive copy of the file, when a Google Drive folder is saved.
            if (config.CloudFolder is not null && result.InRotation)
            {
                // Google Drive failures are only reported here; they never fail the backup and
                // never change LastOk.
                var (cloudCopied, cloudMessage) = await CopyLatestToCloudCoreAsync(config);
                if (!cloudCopied) Notice?.Invoke("Google Drive copy", cloudMessage, false);
            }
            return result;
        }
        catch (BackupSkippedException) { throw; }
        catch (Exception ex)
        {
            // The retry note appears only on the automatic path, which is the only path the
            // 30-minute wait holds back.
            var message = $"Daily backup failed: {Inner(ex).Message}" + (userInitiated ? "" : " It is tried again in 30 minutes.");
            _settings.Set(Keys.LastOk, false);
            _settings.Set(Keys.LastResult, message);
            if (!userInitiated)
                Notice?.Invoke("Daily backup failed", message, true);
            if (userInitiated)
                throw new InvalidOperationException(message, ex);
            // The automatic path swallows the failure and returns null, so callers of the
            // non-button path must allow a null result; the failure is kept in LastOk and
            // LastResult.
            return null!;
        }
        finally
        {
            Volatile.Write(ref _busy, 0);
            Changed?.Invoke();
        }
    }

    /// <summary>
    /// Copies the newest verified backup to the external drive now: runs from
    /// the periodic check when a copy is pending and from “copy now”.
    /// </summary>
    public async Task<string> CopyToExternalAsync(bool userInitiated)
    {
        var config = Load();
        if (config.ExternalFolder is null)
            throw new InvalidOperationException("Choose the pendrive / external drive folder first.");
        // One flag covers backups and both copies, so an external copy and a Google Drive copy
        // never run together.
        if (Interlocked.Exchange(ref _busy, 1) == 1)
            throw new InvalidOperationException("The daily backup is running; the copy follows it.");
        try
        {
            var (copied, message) = await Task.Run(() =>
                DailyBackupService.CopyLatestToExternalAsync(ConnectionString!, config.Folder, config.ExternalFolder));
            _settings.Set(Keys.ExternalResult, message);
            // "No backup yet" is not counted as pending: with nothing to copy, retrying every tick
            // would only repeat the same message. This compares against the exact text from the
            // service, so a change in that wording makes it pending again.
            _settings.Set(Keys.ExternalPending, !copied && message != "There is no daily backup to copy yet.");
            if (copied && !userInitiated)
                Notice?.Invoke("Backup copied to the external drive", message, false);
            if (!copied && userInitiated)
                throw new InvalidOperationException(message);
            return message;
        }
        finally
        {
            Volatile.Write(ref _busy, 0);
            Changed?.Invoke();
        }
    }

    /// <summary>
    /// Copies the newest backup to the Google Drive folder now: used by
    /// “copy now” and by the periodic check when a copy is pending.
    /// </summary>
    public async Task<string> CopyToGoogleDriveAsync(bool userInitiated)
    {
        var config = Load();
        if (config.CloudFolder is null)
            throw new InvalidOperationException("Choose the Google Drive folder first.");
        if (Interlocked.Exchange(ref _busy, 1) == 1)
            throw new InvalidOperationException("The daily backup is running; the Google Drive copy follows it.");
        try
        {
            var (copied, message) = await CopyLatestToCloudCoreAsync(config);
            if (!copied && userInitiated)
                throw new InvalidOperationException(message);
            return message;
        }
        finally
        {
            Volatile.Write(ref _busy, 0);
            Changed?.Invoke();
        }
    }

    private async Task<(bool Copied, string Message)> CopyLatestToCloudCoreAsync(DailyBackupConfig config)
    {
        // Stamped first, so a try that throws still counts toward the 15-minute spacing.
        _settings.Set(Keys.CloudLastTry, DateTimeOffset.Now.ToString("o", CultureInfo.InvariantCulture));
        try
        {
            var db = DatabaseName();
            var latest = WeeklyBackupStore.Latest(WeeklyBackupStore.NormaliseRoot(config.Folder), db);
            if (latest?.File is null)
            {
                const string none = "There is no daily backup to copy to Google Drive yet.";
                _settings.Set(Keys.CloudResult, none);
                // With no backup yet, pending is cleared rather than kept; the next daily backup's
                // pass sets the copy state again.
                _settings.Remove(Keys.CloudPending);
                return (false, none);
            }
            // Google Drive must be signed in and running; otherwise the copy stays pending.
            if (!WeeklyBackupStore.IsAvailable(config.CloudFolder))
                throw new IOException(
                    "Google Drive is not available (the Google Drive app is closed or signed out). The copy is made when it is back.");
            // Kept in the day's own folder.
            var dest = WeeklyBackupStore.SlotFolder(config.CloudFolder!, db, latest.Day);
            // The day's own folder is used, so copying the same day again replaces that day's copy
            // instead of adding another.
            var drive = await Task.Run(() => WeeklyBackupStore.CopyVerifiedAsync(latest.File, dest, CancellationToken.None));
            var copiedMessage = $"Copied to Google Drive ({latest.DayName}'s backup, {WeeklyBackupStore.Size(latest.SizeBytes)}): {drive}. Google Drive uploads it in the background.";
            _settings.Set(Keys.CloudResult, copiedMessage);
            _settings.Set(Keys.CloudPending, false);
            return (true, copiedMessage);
        }
        catch (Exception ex)
        {
            var message = "Google Drive copy not made: " + Inner(ex).Message;
            _settings.Set(Keys.CloudResult, message);
            // Any failure, including Google Drive being closed, leaves the copy pending for the
            // periodic check.
            _settings.Set(Keys.CloudPending, true);
            return (false, message);
        }
    }

    /// <summary>The database the backups are for: the one in the saved connection string.</summary>
    private string DatabaseName()
    {
        var catalog = DatabaseBackupService.IsPostgreSql
            ? new Npgsql.NpgsqlConnectionStringBuilder(ConnectionString).Database
            : new Microsoft.Data.SqlClient.SqlConnectionStringBuilder(
            ConnectionString ?? "Server=localhost\\SQLEXPRESS;Database=ElraTro;Trusted_Connection=True;TrustServerCertificate=True;MultipleActiveResultSets=True;").InitialCatalog;
        // A connection string without a database name falls back to "ElraTro", which is the
        // same name Slots uses.
        return string.IsNullOrWhiteSpace(catalog) ? "ElraTro" : catalog;
    }

    /// <summary>Checks the database health without backing it up.</summary>
    public Task<DatabaseHealthReport> CheckHealthAsync(IProgress<string>? progress)
    {
        if (!IsServerPc)
            throw new InvalidOperationException("Check the database health on the server PC.");
        return Task.Run(() => DailyBackupService.CheckHealthAsync(ConnectionString!, progress));
    }

    /// <summary>
    /// Checks a chosen day's backup, together with its copies on the external
    /// drive and in Google Drive when those folders are configured.
    /// </summary>
    public Task<(bool Ok, IReadOnlyList<string> Problems)> CheckSlotAsync(WeeklyBackupSlot slot, CancellationToken ct = default)
    {
        if (slot.File is null)
            throw new InvalidOperationException($"There is no backup for {slot.DayName} yet.");
        var config = Load();
        var db = DatabaseName();
        var copies = new List<(string Where, string File)>();
        if (config.ExternalFolder is not null)
            copies.Add(("Pendrive / external drive", Path.Combine(
                WeeklyBackupStore.SlotFolder(WeeklyBackupStore.NormaliseRoot(config.ExternalFolder), db, slot.Day),
                WeeklyBackupStore.ZipName(db, slot.Day))));
        if (config.CloudFolder is not null)
            copies.Add(("Google Drive", Path.Combine(
                WeeklyBackupStore.SlotFolder(config.CloudFolder, db, slot.Day), WeeklyBackupStore.ZipName(db, slot.Day))));
        // A configured copy location is always included in the check, even if no copy was ever
        // made there.
        return Task.Run(() => WeeklyBackupStore.VerifyAsync(slot.File, copies, ct), ct);
    }

    /// <summary>The backup slots and whether each has a backup ([] when unreadable).</summary>
    public IReadOnlyList<WeeklyBackupSlot> Slots()
    {
        try
        {
            // Any error, such as a missing or unreadable folder, gives an empty list rather than
            // an exception.
            return WeeklyBackupStore.ListSlots(WeeklyBackupStore.NormaliseRoot(Load().Folder), DatabaseName());
        }
        catch
        {
            return Array.Empty<WeeklyBackupSlot>();
        }
    }

    /// <summary>
    /// Only one level is unwrapped, giving the first inner exception of an AggregateException so
    /// the message reads well.
    /// </summary>
    private static Exception Inner(Exception ex) => ex is AggregateException a && a.InnerException is not null ? a.InnerException : ex;

    /// <summary>Thrown on the button path when the backup was refused, not made.</summary>
    private sealed class BackupSkippedException : InvalidOperationException
    {
        public BackupSkippedException(string message) : base(message) { }
    }
}
