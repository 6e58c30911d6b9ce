/*
 * Runs the branch recovery, Data Safe backup and HQ enrolment actions of the main view model. The
 * recovery check asks HQ, stores the answer in _recoveryCheck and, when HQ gives no block reason,
 * loads the Data Safe backup list; the rebuild and restore commands refuse to run without that
 * stored check. Recovery commands go through RunRecoveryStepAsync, while Data Safe backups go
 * through RunDataSafeAsync, where _dataSafeGate lets only one backup run at a time and the panel
 * is refreshed from DataSafeService afterwards. Enrolment validates the form, calls HQ, binds a
 * local company to the branch when one is chosen, saves settings to the store and starts a sync
 * cycle. Disconnecting and saving the interval overwrite only a few stored settings keys.
 */
using System.Collections.ObjectModel;
using System.Threading;
using Avalonia.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using ElraTro.Desktop.SyncCenter.Services;

namespace ElraTro.Desktop.SyncCenter.ViewModels;

public partial class MainViewModel : ObservableObject
{
    // ---------------- Recovery ----------------

    [RelayCommand]
    private Task CheckRecoveryAsync() => RunRecoveryStepAsync(async () =>
    {
        // The check asks HQ, so it refuses to start until this PC holds a credential; the
        // exception is handed to RunRecoveryStepAsync.
        if (!HasCredential)
        {
            throw new InvalidOperationException("Connect this PC to HQ first (Connection to HQ tab). "
                + "If its ERP database is lost, choose '(none yet...)' as the company.");
        }

        RecoveryProgress = "Asking HQ...";
        // Kept in a field because RebuildRecoveryAsync and RestoreDataSafeAsync both need it and
        // pass it on to the recovery service.
        _recoveryCheck = await _recovery.CheckAsync(_settings);
        var hq = _recoveryCheck.Hq;
        var local = _recoveryCheck.Local;

        RecoveryFacts.Clear();
        // HQ times are UTC and are converted to local time for display in dd-MM-yyyy HH:mm form.
        RecoveryFacts.Add($"Authorised by {hq.AuthorizedByName} on {hq.AuthorizedAtUtc.ToLocalTime():dd-MM-yyyy HH:mm}, valid until "
            + $"{hq.ExpiresAtUtc.ToLocalTime():dd-MM-yyyy HH:mm}. Reason: {hq.Reason}");
        // The GSTIN part is added only when HQ sent a non-blank value.
        RecoveryFacts.Add($"Branch {hq.BranchCode} - {hq.BranchName}"
            + (string.IsNullOrWhiteSpace(hq.Gstin) ? string.Empty : $" (GSTIN {hq.Gstin})"));
        // The date range appears only when both first and last voucher dates are present; if
        // either is null the sentence goes straight on to HQ's posted total.
        RecoveryFacts.Add($"HQ can restore {hq.RecoverableVouchers} voucher(s)"
            + (hq.FirstVoucherDate is { } f && hq.LastVoucherDate is { } l ? $" dated {f:dd-MM-yyyy} to {l:dd-MM-yyyy}" : string.Empty)
            + $"; HQ's posted total {hq.HqPostedDebitTotal:N2} across {hq.HqPostedVouchers} voucher(s).");
        // A null LastReceivedAtUtc is shown as "never".
        RecoveryFacts.Add($"Last data received from this branch: {hq.LastReceivedAtUtc?.ToLocalTime().ToString("dd-MM-yyyy HH:mm") ?? "never"}.   "
            + $"Master packages: {hq.MasterPackages}.");
        // Three cases: no database at all, a database that exists but cannot be read (HQ's problem
        // text is shown), or a readable one with its company (shown as "none" when null) and
        // voucher counts.
        RecoveryFacts.Add(!local.Exists
            ? $"This PC: no ERP database named {_recoveryCheck.Database} on {_recoveryCheck.Server}."
            : !local.Readable
                ? "This PC: " + local.Problem
                : $"This PC: database {_recoveryCheck.Database} on {_recoveryCheck.Server}, company '{local.CompanyName ?? "none"}', {local.Vouchers} voucher(s), "
                    + $"{local.UnsentVouchers} not yet sent to HQ (they will be copied).");

        // HQ's limitations come first, followed by the fixed note about users.
        RecoveryNotes.Clear();
        foreach (var note in hq.Limitations) RecoveryNotes.Add(note);
        RecoveryNotes.Add("Users other than the owner are not restored; the owner signs in with the first-time password and re-creates them.");

        HasRecoveryCheck = true;
        RecoveryProgress = string.Empty;
        // Fetch the Data Safe backup list before the "Checked." status is shown.
        if (_recoveryCheck.BlockReason is null)
        {
            await LoadDataSafeBackupsAsync();
        }
        // A block reason replaces the instructions, so the user sees why the rebuild cannot go
        // ahead.
        RecoveryStatus = _recoveryCheck.BlockReason ?? "Checked. To rebuild, enter a reason, type the branch code, tick the box and click "
            + "'Rebuild into a new database'. Your current database is not changed by that step.";
    });

    [RelayCommand]
    private Task RebuildRecoveryAsync() => RunRecoveryStepAsync(async () =>
    {
        // Rebuild works from the stored check result, so a check must have succeeded in this
        // session.
        if (_recoveryCheck is null)
        {
            throw new InvalidOperationException("Click 'Check with HQ' first.");
        }

        // Measured after trimming: "  lost disk " is 9 characters and is rejected.
        if (RecoveryReason.Trim().Length < 10)
        {
            throw new InvalidOperationException("Describe why this branch is being recovered (at least 10 characters).");
        }

        // Compared after trimming and without regard to case, so typing "br01 " matches a branch
        // code of "BR01".
        if (!string.Equals(RecoveryConfirmCode.Trim(), _settings.BranchCode, StringComparison.OrdinalIgnoreCase))
        {
            throw new InvalidOperationException($"Type the branch code {_settings.BranchCode} to confirm this is the right branch.");
        }

        if (!RecoveryUnderstood)
        {
            throw new InvalidOperationException("Tick the box to confirm you understand what cannot be recovered.");
        }

        // Cleared before the rebuild starts, so a rebuild that throws leaves the results list
        // empty.
        RecoveryResults.Clear();
        // Progress<string> posts each report to the context captured here, so RecoveryProgress is
        // updated on the UI thread.
        var progress = new Progress<string>(text => RecoveryProgress = text);
        var outcome = await _recovery.RebuildAsync(_settings, _recoveryCheck, RecoveryReason.Trim(), progress);

        // One summary line comes first, then every check, every lost item and every warning, and
        // last the report path.
        RecoveryResults.Add($"Rebuilt from HQ: {outcome.FromHq}   Copied from this PC (unsent): {outcome.FromThisPc}   Deleted at branch: {outcome.DeletedSkipped}   NOT recovered: {outcome.NotRecovered.Count}");
        foreach (var check in outcome.Checks) RecoveryResults.Add(check);
        foreach (var lost in outcome.NotRecovered) RecoveryResults.Add("Not recovered: " + lost);
        foreach (var warning in outcome.Warnings) RecoveryResults.Add("Note: " + warning);
        RecoveryResults.Add("Full report: " + outcome.ReportPath);

        HasRecoveryResults = true;
        // The confirmation code and the tick box are reset after each rebuild, so another rebuild
        // has to be confirmed again; the reason text is kept.
        RecoveryConfirmCode = string.Empty;
        RecoveryUnderstood = false;
        // The banner is marked as an error exactly when outcome.Ok is false.
        ShowBanner(outcome.Ok
            ? "The recovered database is ready and passed every check. Close ElraTro, then click 'Switch to the recovered database'."
            : "The recovered database did not pass validation - do not use it. Discard it and send the report to support.", isError: !outcome.Ok);
        Notify?.Invoke("Branch recovery", outcome.Ok ? "Recovered database ready to switch." : "Recovery validation failed.");
    });

    [RelayCommand]
    private Task SwitchRecoveryAsync() => RunRecoveryStepAsync(async () =>
    {
        // The companies and then the settings are reloaded after the switch, so the screen
        // reflects the database now in use.
        var message = await _recovery.SwitchAsync(_settings);
        await ReloadCompaniesAsync();
        await ReloadSettingsAsync();
        ShowBanner(message + " If this PC's users were not recovered, sign in as owner@branorel.local "
            + "(first-time password Password123!) and re-create them.", isError: false);
    });

    [RelayCommand]
    private Task UndoRecoveryAsync() => RunRecoveryStepAsync(async () =>
    {
        // Undo is called without settings and also reloads companies and settings afterwards.
        var message = await _recovery.UndoSwitchAsync();
        await ReloadCompaniesAsync();
        await ReloadSettingsAsync();
        ShowBanner(message, isError: false);
    });

    [RelayCommand]
    private Task DiscardRecoveryAsync() => RunRecoveryStepAsync(async () =>
    {
        // Discarding also empties the results and hides the results panel.
        var message = await _recovery.DiscardAsync(_settings);
        RecoveryResults.Clear();
        HasRecoveryResults = false;
        ShowBanner(message, isError: false);
    });

    // ---------------- Data Safe (full branch backups) ----------------

    public IReadOnlyList<int> DataSafeIntervals => DataSafeService.IntervalChoices;

    /// <summary>
    /// Filled by LoadDataSafeBackupsAsync and used as the source for SelectedDataSafeBackup.
    /// </summary>
    public ObservableCollection<DataSafeBackupRow> DataSafeBackups { get; } = new();

    private async Task InitDataSafeAsync()
    {
        // Until this runs, _dataSafe is null and every Data Safe method below returns without
        // doing anything.
        _dataSafe = new DataSafeService(_store, _erp);
        await RefreshDataSafeAsync();
    }

    private async Task RefreshDataSafeAsync()
    {
        if (_dataSafe is null)
        {
            return;
        }

        try
        {
            // Any failure while reading the state is caught below, so the panel keeps the values
            // it already shows.
            var state = await _dataSafe.GetStateAsync();
            DataSafeEnabled = state.Enabled;
            DataSafeIntervalHours = state.IntervalHours;
            DataSafeLastOk = state.LastOk;
            // HQ's last result text takes priority; otherwise the time of the last backup is
            // shown, or the never-backed-up text.
            DataSafeLastText = state.LastResult
                ?? (state.LastBackupUtc is { } last ? $"Last backup {last.ToLocalTime():dd-MM-yyyy HH:mm}." : "No backup has been sent to HQ yet.");

            // Four cases: off; on but not enrolled; enrolled with no backup yet; enrolled with a
            // backup. In the last case the time is last backup plus interval, but never earlier
            // than now: a backup at 08:00 with 6 hours gives 14:00, and at 15:00 it shows 15:00.
            DataSafeNextText = state.Enabled
                ? (IsEnrolled
                    ? (state.LastBackupUtc is { } lastBackup
                        ? $"Next automatic backup around {Max(lastBackup.AddHours(state.IntervalHours), DateTimeOffset.Now).ToLocalTime():dd-MM-yyyy HH:mm} (skipped when nothing changed; at least once a day)."
                        : "The first automatic backup runs after the next sync.")
                    : "Starts once this branch is connected to HQ.")
                : "Automatic backups are OFF. This branch cannot be restored in full if this PC fails.";
        }
        catch
        {
            // The panel simply keeps its previous state.
        }
    }

    /// <summary>
    /// When the two values are equal, b is returned.
    /// </summary>
    private static DateTimeOffset Max(DateTimeOffset a, DateTimeOffset b) => a > b ? a : b;

    [RelayCommand]
    private async Task SaveDataSafeScheduleAsync()
    {
        if (_dataSafe is null)
        {
            return;
        }

        // The panel is refreshed from the stored state, and the banner is marked as an error when
        // backups are turned off.
        await _dataSafe.SaveScheduleAsync(DataSafeEnabled, DataSafeIntervalHours);
        await RefreshDataSafeAsync();
        ShowBanner(DataSafeEnabled
            ? $"Data Safe: this branch is backed up to HQ every {DataSafeIntervalHours} hour(s)."
            : "Data Safe automatic backups are off. Turn them back on to keep a full copy of this branch at HQ.",
            isError: !DataSafeEnabled);
    }

    /// <summary>
    /// A manual backup skips the due check that timer runs go through.
    /// </summary>
    [RelayCommand]
    private Task BackupNowAsync() => RunDataSafeAsync(userInitiated: true);

    /// <summary>Backs the branch up to HQ (Data Safe). When <paramref name="userInitiated"/> is false nothing is shown
    /// unless there is something worth saying, so the background timer stays silent.</summary>
    private async Task RunDataSafeAsync(bool userInitiated)
    {
        // Even a manual click returns silently when the service is missing, the PC is not enrolled
        // or a recovery step is running.
        if (_dataSafe is null || !IsEnrolled || IsRecoveryBusy)
        {
            return;
        }

        // Timer runs go ahead only when IsDue says so; any failure while reading the state just
        // skips this round.
        if (!userInitiated)
        {
            try
            {
                if (!DataSafeService.IsDue(await _dataSafe.GetStateAsync(), DateTimeOffset.UtcNow))
                {
                    return;
                }
            }
            catch
            {
                return;
            }
        }

        // WaitAsync(0) does not wait: it returns false at once if another backup holds the gate,
        // and timer runs then stay silent.
        if (!await _dataSafeGate.WaitAsync(0))
        {
            if (userInitiated)
            {
                ShowBanner("A Data Safe backup is already running.", isError: false);
            }

            return;
        }

        DataSafeBusy = true;
        try
        {
            // The settings reference and token are captured now, so the background work keeps
            // using the values current when the backup started.
            var settings = _settings;
            // Without a loop token source the backup cannot be cancelled; an already-cancelled
            // token makes Task.Run throw OperationCanceledException, which is caught below.
            var token = _loopCts?.Token ?? CancellationToken.None;
            var progress = new Progress<string>(text => DataSafeProgress = text);
            // Task.Run moves the backup off the UI thread, while progress reports still reach
            // DataSafeProgress through the Progress object created on the UI thread.
            var outcome = await Task.Run(() => _dataSafe.BackupAsync(settings, userInitiated, progress, token), token);

            if (userInitiated)
            {
                // Only unfinished outcomes whose message starts with the failure prefix count as
                // errors; any other message is shown as information.
                ShowBanner(outcome.Message, isError: !outcome.Done && outcome.Message.StartsWith("Data Safe backup did not", StringComparison.Ordinal));
            }
            else if (!outcome.Done && outcome.Message.StartsWith("Data Safe backup did not", StringComparison.Ordinal))
            {
                // Timer runs raise a notification only for that failure message and stay silent
                // otherwise.
                Notify?.Invoke("Data Safe", outcome.Message);
            }
        }
        catch (OperationCanceledException)
        {
            // Sync Center is closing.
        }
        catch (Exception ex)
        {
            // Unexpected errors are shown only for manual backups; background failures are
            // dropped.
            if (userInitiated)
            {
                ShowBanner(Inner(ex).Message, isError: true);
            }
        }
        finally
        {
            // Reached only after the gate was taken, since every earlier exit returns before the
            // try, so the release is always balanced.
            DataSafeProgress = string.Empty;
            DataSafeBusy = false;
            _dataSafeGate.Release();
            await RefreshDataSafeAsync();
        }
    }

    private async Task LoadDataSafeBackupsAsync()
    {
        // The list and selection are emptied first, so a listing failure leaves no backup
        // selectable.
        DataSafeBackups.Clear();
        SelectedDataSafeBackup = null;
        try
        {
            foreach (var backup in await _recovery.ListDataSafeBackupsAsync(_settings))
            {
                DataSafeBackups.Add(new DataSafeBackupRow { Backup = backup });
            }

            // The first row the service returned is preselected, or null when the list is empty.
            SelectedDataSafeBackup = DataSafeBackups.FirstOrDefault();
            DataSafeRestoreText = DataSafeBackups.Count == 0
                ? "HQ has no Data Safe backup of this branch. Use 'Rebuild into a new database' above."
                : "Recommended: restore the newest backup. It brings back everything as it was then - users and passwords, "
                  + "opening balances and opening stock, settings - and Sync Center then downloads from HQ every voucher saved after it.";
        }
        catch (Exception ex)
        {
            DataSafeRestoreText = "Data Safe backups could not be listed: " + Inner(ex).Message;
        }

        // Runs after success and after failure, so the restore button follows the current list.
        UpdateCanRestoreDataSafe();
    }

    /// <summary>
    /// Restore needs the same conditions as a rebuild plus a selected backup.
    /// </summary>
    private void UpdateCanRestoreDataSafe() => CanRestoreDataSafe = CanRebuild && SelectedDataSafeBackup is not null;

    [RelayCommand]
    private Task RestoreDataSafeAsync() => RunRecoveryStepAsync(async () =>
    {
        if (_recoveryCheck is null)
        {
            throw new InvalidOperationException("Click 'Check with HQ' first.");
        }

        // The pattern copies the selection into row, so later changes to the selection do not
        // affect this restore.
        if (SelectedDataSafeBackup is not { } row)
        {
            throw new InvalidOperationException("Choose the backup to restore.");
        }

        if (RecoveryReason.Trim().Length < 10)
        {
            throw new InvalidOperationException("Describe why this branch is being recovered (at least 10 characters).");
        }

        if (!string.Equals(RecoveryConfirmCode.Trim(), _settings.BranchCode, StringComparison.OrdinalIgnoreCase))
        {
            throw new InvalidOperationException($"Type the branch code {_settings.BranchCode} to confirm this is the right branch.");
        }

        if (!RecoveryUnderstood)
        {
            // The remaining checks match RebuildRecoveryAsync, so both recovery paths need the
            // same reason, branch code and tick box.
            throw new InvalidOperationException("Tick the box to confirm.");
        }

        RecoveryResults.Clear();
        var progress = new Progress<string>(text => RecoveryProgress = text);
        // Values are copied into locals, so the background lambda reads them as they were now
        // instead of reading view-model fields.
        var settings = _settings;
        var check = _recoveryCheck;
        var reason = RecoveryReason.Trim();
        var outcome = await Task.Run(() => _recovery.RestoreFromDataSafeAsync(
            settings, check, row.Backup, reason, progress));

        // row.Taken is the label of the chosen backup row; the voucher count comes from
        // outcome.FromHq.
        RecoveryResults.Add($"Restored the Data Safe backup of {row.Taken}: {outcome.FromHq} voucher(s), "
            + "with users, opening balances and settings.");
        foreach (var line in outcome.Checks) RecoveryResults.Add(line);
        RecoveryResults.Add("Full report: " + outcome.ReportPath);

        HasRecoveryResults = true;
        RecoveryConfirmCode = string.Empty;
        RecoveryUnderstood = false;
        ShowBanner(outcome.Ok
            ? "The backup is restored into a new database and passed every check. Close ElraTro, then click 'Switch to the recovered database'."
            : "The restored database did not pass validation - do not use it. Discard it and try an older backup.", isError: !outcome.Ok);
        Notify?.Invoke("Branch recovery", outcome.Ok ? "Data Safe backup restored - ready to switch." : "Restored backup failed validation.");
    });

    // ---------------- Enrolment ----------------

    [RelayCommand]
    private async Task EnrollAsync()
    {
        // Each check below shows a banner and stops, so only the first problem found is reported.
        if (_store is null || _erp is null)
        {
            return;
        }
        if (SelectedCompany is null)
        {
            ShowBanner("Choose the ElraTro company that is this branch.", isError: true);
            return;
        }
        if (string.IsNullOrWhiteSpace(EnrollHqUrl))
        {
            ShowBanner("Enter the HQ address shown in the HQ enrolment window.", isError: true);
            return;
        }
        // The ID is trimmed before parsing, so pasted spaces around it are accepted.
        if (!Guid.TryParse(EnrollHqCompanyId.Trim(), out var hqCompanyId))
        {
            ShowBanner("The HQ company ID is not valid - copy it from the HQ enrolment window.", isError: true);
            return;
        }
        if (string.IsNullOrWhiteSpace(EnrollBranchCode))
        {
            ShowBanner("Enter the branch code.", isError: true);
            return;
        }
        // Non-digits are dropped, so "123 456" and "123-456" both become "123456"; exactly six
        // digits are required.
        var code = new string(EnrollCode.Where(char.IsDigit).ToArray());
        if (code.Length != 6)
        {
            ShowBanner("The enrolment code is the 6-digit number from HQ.", isError: true);
            return;
        }

        IsBusy = true;
        try
        {
            // The address is normalised once and the same value goes to the request, the settings
            // and the branch identity.
            var url = HqClient.NormalizeUrl(EnrollHqUrl);
            // The device label is the machine name plus " (recovery)" for the no-company choice
            // (an empty Guid), otherwise plus the company name.
            var result = await HqClient.EnrollAsync(url, hqCompanyId, EnrollBranchCode.Trim(), code,
                Environment.MachineName ?? "", $"Sync Center on {Environment.MachineName}"
                    + (SelectedCompany.Id == Guid.Empty ? " (recovery)" : $" ({SelectedCompany.Name})"));

            // An empty company ID means enrolling for recovery, with no local company to bind.
            var noCompany = SelectedCompany.Id == Guid.Empty;
            // The secret is stored only in protected form; the interval falls back to 60 seconds
            // when the field is empty.
            var settings = new SyncCenterSettings
            {
                HqUrl = url,
                HqCompanyId = result.CompanyId,
                HqCompanyName = result.CompanyName,
                BranchId = result.BranchId,
                BranchCode = result.BranchCode,
                BranchName = result.BranchName,
                CredentialId = result.CredentialId,
                ProtectedSecret = SyncCenterSettings.Protect(result.CredentialSecret),
                EnrolledOnMachine = Environment.MachineName,
                LocalCompanyId = SelectedCompany.Id,
                LocalCompanyName = noCompany ? null : SelectedCompany.Name,
                IntervalSeconds = (int)(IntervalSeconds ?? 60)
            };

            if (!noCompany)
            {
                await using var db = _erp.Open();
                // Each company has one identity: an existing one is rebound to the new branch and
                // credential, otherwise a new one is created.
                var existing = db.BranchSyncIdentities.FirstOrDefault(i => i.CompanyId == SelectedCompany.Id);
                if (existing is null)
                {
                    db.BranchSyncIdentities.Add(
                        BranoRel.Domain.Entities.MultiBranch.BranchSyncIdentity.Create(SelectedCompany.Id, result.BranchId, result.BranchCode,
                            result.BranchName, result.CompanyId, url, result.CredentialId));
                }
                else
                {
                    existing.Rebind(result.BranchId, result.BranchCode, result.BranchName, result.CompanyId, url, result.CredentialId);
                }

                // The identity is saved before HQ's numbering series is applied to the same
                // context.
                await db.SaveChangesAsync();

                // Adopt HQ's voucher number series for this branch.
                var numbering = await BranoRel.Application.Features.BranchSync.Numbering.BranchNumbering.ApplyAsync(
                    db, SelectedCompany.Id, result.NumberPrefix, result.NumberSuffix, CancellationToken.None);
                // A log entry is written only when at least one voucher type changed.
                if (numbering.TypesChanged > 0)
                {
                    await _store.LogAsync("Info",
                        $"Voucher number series {numbering.Prefix}…{numbering.Suffix} applied to {numbering.TypesChanged} voucher type(s).");
                }
            }

            // Settings are saved only after the ERP steps succeed; if any of them throws, nothing
            // is saved and the failure banner is shown.
            await _store.SaveSettingsAsync(settings.ToDictionary());
            await _store.LogAsync("Info", $"Enrolled as branch {result.BranchCode} - {result.BranchName} of {result.CompanyName}.");

            await ReloadSettingsAsync();
            EnrollCode = string.Empty;
            IsReconnectOpen = false;
            ClearConnectionProblem();
            StartWithWindows = true;

            // A recovery enrolment stops here: no backfill and no sync cycle, only a move to
            // another tab and a banner.
            if (noCompany)
            {
                SelectedTab = 5;
                ShowBanner($"Connected to HQ as branch {result.BranchCode}. Ask HQ to authorise the recovery, then click 'Check with HQ' here.", isError: false);
                return;
            }

            ShowBanner($"Connected! This PC now syncs branch {result.BranchCode} with HQ {result.CompanyName}.", false);

            // Existing vouchers are queued only when the option is ticked and a start date is set,
            // and before the first cycle runs.
            if (SendExistingOnEnroll && BackfillFrom is { } from)
            {
                await _engine.QueueExistingVouchersAsync(_settings, DateOnly.FromDateTime(from.Date));
            }

            SelectedTab = 0;
            // The first cycle is run as user-initiated right after enrolment.
            await RunCycleAsync(userInitiated: true);
        }
        catch (Exception ex)
        {
            ShowBanner(EnrolFailureText(ex), isError: true);
        }
        finally
        {
            IsBusy = false;
        }
    }

    [RelayCommand]
    private async Task DisconnectAsync()
    {
        // Returns silently when there is no store, no ERP or no credential to remove.
        if (_store is null || _erp is null || !HasCredential)
        {
            return;
        }

        IsBusy = true;
        try
        {
            // Stop queuing on your side. Revoking the credential itself needs HQ's sign-in.
            if (_settings.LocalCompanyId != Guid.Empty)
            {
                await using var db = _erp.Open();
                var identity = db.BranchSyncIdentities.FirstOrDefault(i => i.CompanyId == _settings.LocalCompanyId);
                identity?.Disable();
                await db.SaveChangesAsync();
            }

            // Only these three keys are overwritten; the HQ address and the other settings stay
            // stored.
            await _store.SaveSettingsAsync(new Dictionary<string, string>
            {
                ["CredentialId"] = Guid.Empty.ToString(),
                ["ProtectedSecret"] = null,
                ["BranchId"] = Guid.Empty.ToString()
            });
            await _store.LogAsync("Info", "Disconnected from HQ on this PC. Vouchers are no longer queued for HQ.");

            await ReloadSettingsAsync();
            ShowBanner("Disconnected. Ask HQ to revoke this device too (Branches > devices), and enrol again with a new code when needed.", false);
        }
        catch (Exception ex)
        {
            ShowBanner(Inner(ex).Message, isError: true);
        }
        finally
        {
            IsBusy = false;
        }
    }

    [RelayCommand]
    private async Task SaveIntervalAsync()
    {
        if (_store is null)
        {
            return;
        }

        // Clamped to 15..3600 seconds: 5 becomes 15, 7200 becomes 3600, and an empty field gives
        // 60. Both the in-memory value and the store are updated.
        var seconds = (int)Math.Clamp(IntervalSeconds ?? 60, 15, 3600);
        _settings.IntervalSeconds = seconds;
        await _store.SaveSettingsAsync(new Dictionary<string, string> { ["IntervalSeconds"] = seconds.ToString() });
        ShowBanner($"Sync Center now checks HQ every {seconds} seconds.", false);
    }

    [RelayCommand]
    private void DismissBanner() => BannerText = null;

    public void ShowBanner(string text, bool isError = false)
    {
        BannerIsError = isError;
        BannerText = text;
    }

    /// <summary>Explains an enrolment failure in plain words.</summary>
    private string EnrolFailureText(Exception ex)
    {
        // The checks run in order, from unreachable host to HTTP status to the general fallback.
        var inner = Inner(ex);
        // Connection problems: a socket error or a timeout in the inner chain, or an HTTP error
        // that has no status code.
        if (inner is System.Net.Sockets.SocketException or TaskCanceledException
            || ex is HttpRequestException { StatusCode: null })
        {
            return $"Enrolment failed: HQ could not be reached at {EnrollHqUrl.Trim()}. Check the internet connection and that this address opens the ElraTro page in a browser.";
        }

        // A 401 or 403 is diagnosed only when the message starts with "HQ replied N: N " for that
        // status; other 401 and 403 errors fall through to the general text.
        if (ex is HttpRequestException { StatusCode: System.Net.HttpStatusCode reply }
            && (reply is System.Net.HttpStatusCode.Unauthorized or System.Net.HttpStatusCode.Forbidden)
            && ex.Message.StartsWith($"HQ replied {(int)reply}: {(int)reply} ", StringComparison.Ordinal))
        {
            var diagnosis = Core.Sync.HqAuthDiagnosis.NotErpServer(reply);
            return $"Enrolment failed: {diagnosis.Reason} Check the HQ address.";
        }

        if (ex is HttpRequestException { StatusCode: System.Net.HttpStatusCode.NotFound })
        {
            return "Enrolment failed: no ElraTro HQ was found at this address (404). "
                + "Check the HQ address shown in the HQ enrolment window.";
        }

        // The fallback adds the new-code hint whenever the inner message contains "code" in any
        // letter case.
        return "Enrolment failed: " + inner.Message
            + (inner.Message.Contains("code", StringComparison.OrdinalIgnoreCase) ? " Ask HQ for a new 6-digit code (each code works once, for 15 minutes)." : string.Empty);
    }

    private static Exception Inner(Exception ex)
    {
        // Walks down InnerException but stops at the first HttpRequestException so its StatusCode
        // is kept: AggregateException, then HttpRequestException, then SocketException returns the
        // HttpRequestException.
        while (ex.InnerException is not null && ex is not HttpRequestException)
        {
            ex = ex.InnerException;
        }

        return ex;
    }
}
