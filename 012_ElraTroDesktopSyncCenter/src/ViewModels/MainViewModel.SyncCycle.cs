/*
 * Starts the Sync Center, runs its sync cycles and drives the branch commands and recovery steps
 * that the window binds to. InitializeAsync reads which database and run mode ElraTro uses and
 * decides whether this PC needs syncing at all. When it does, it builds the ERP and Sync Center
 * database objects, the sync engine and the recovery service, loads the bound state and starts a
 * background loop. That loop hops onto the UI thread on each tick to follow ElraTro's database and
 * to run an automatic cycle. RunCycleAsync and RunRecoveryStepAsync share _cycleGate, so a cycle
 * never overlaps a rebuild, and RefreshAllAsync rebuilds every list after each step.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using Avalonia.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using ElraTro.Desktop.Core.Sync;
using ElraTro.Desktop.SyncCenter.Services;
using BranoRel.Application.Features.BranchSync.Numbering;
using BranoRel.Application.Features.BranchSync.Services;
using BranoRel.Application.Features.InterBranchTransfers.Dtos;

namespace ElraTro.Desktop.SyncCenter.ViewModels;

public partial class MainViewModel : ObservableObject
{
    /// <summary>
    /// Can run again on the same instance, so it first clears the ERP, engine and recovery state
    /// and only then decides among three outcomes: nothing to sync here, not set up yet, or a full
    /// start.
    /// </summary>
    public async Task InitializeAsync()
    {
        IsBusy = true;
        try
        {
            StartWithWindows = StartupRegistration.IsEnabled;
            var connectionString = ErpDatabase.ReadElraTroionString();
            var runMode = ErpDatabase.ReadErpRunMode();
            // The signature of the connection string and run mode is recorded before any early
            // return, so it reflects the current settings on every outcome.
            _erpSignature = Signature(connectionString, runMode);

            // Anything already built against the previous database must let go of it NOW: the check
            // below may bail out (ConnectionString == null, or HasLocalBooks false), and after an
            // InitializeAsync re-run none of the assignment paths below would replace it.
            _erp = null!;
            _engine = null;
            _recovery = null;
            IsReady = false;
            ErpDatabaseText = string.Empty;

            // A connection string with no local books means there is nothing to sync. Only a run
            // mode equal to "Client" (ignoring case) gets the LAN-client text; every other such
            // mode gets the online-HQ text.
            if (connectionString is not null && !ErpDatabase.HasLocalBooks(runMode))
            {
                // A LAN client, or an HQ (RemoteHq) install - there is no local database to sync
                // either way.
                var client = string.Equals(runMode, "Client", StringComparison.OrdinalIgnoreCase);
                StatusText = client ? "Not needed on this PC - ElraTro here is a LAN client." : "Not needed on this PC - ElraTro here works on HQ's online database.";
                ShowBanner(client
                    ? "ElraTro on this PC uses the books of the LAN server PC; the Sync Center on that server PC syncs them with HQ. Nothing is synced from here."
                    : "ElraTro on this PC works directly on HQ's online database, so there is nothing to sync with HQ. Sync Center starts by itself if ElraTro is switched to a local database.");
                // The loop still starts so the tick can follow a later switch to a local database.
                // _engine stays null here, so RunCycleAsync and RefreshAllAsync do nothing until
                // then.
                StartLoop();
                return;
            }

            if (connectionString is null)
            {
                // ElraTro has never created its database (first-time setup not finished). Stay idle
                // and re-check - it may be set up now.
                StatusText = "ElraTro is not set up on this PC yet.";
                ShowBanner("Open ElraTro on this PC and finish its first-time setup (choose the database). Sync Center starts by itself once it is done.", true);
                StartLoop();
                return;
            }

            // Reached only with a connection string and local books. The Sync Center store is
            // opened through the same connection string as the ERP.
            _erp = new ErpDatabase(connectionString);
            ErpDatabaseText = DescribeDatabase(connectionString);
            _store = new SyncCenterDatabase(connectionString);
            DatabaseText = "Sync Center database: " + _store.DatabaseName + " on " + _store.ServerName;

            StatusText = "Preparing the Sync Center database...";
            // The store tables are created and the ERP migrations run before the engine and
            // recovery service are built on top of them.
            await _store.EnsureCreatedAsync();
            StatusText = "Checking the ERP database...";
            await _erp.EnsureMigratedAsync(CancellationToken.None);

            _engine = new SyncEngine(_store, _erp);
            _recovery = new BranchRecoveryService(_store, _erp);
            // Companies are loaded before settings because ReloadSettingsAsync picks its default
            // company from the Companies list when the branch is not enrolled.
            await ReloadCompaniesAsync();
            await ReloadSettingsAsync();
            await LoadLastOwnerAsync();
            await LoadTallySettingsAsync();
            await InitDataSafeAsync();
            // IsReady is raised only after every load step succeeded. An exception in any of them
            // lands in the catch below with IsReady still false.
            IsReady = true;
            await RefreshAllAsync();
            await RefreshRecoveryStateAsync();
            // The licence report is started without being awaited, so startup does not wait for
            // it.
            _ = ReportLicenseAsync(force: false);

            // A credential without enrolment means the ERP company link is missing, so the tab at
            // index 5 is selected. Without a credential, the tab at index 4 is chosen instead.
            if (!IsEnrolled && HasCredential)
            {
                SelectedTab = 5;
                StatusText = "Connected to HQ - this branch is waiting to be recovered.";
            }
            else if (!IsEnrolled)
            {
                // First run on a branch PC - nothing to sync until HQ sends the details.
                SelectedTab = 4;
                StatusText = "Not enrolled - enter the details from HQ to connect this branch.";
            }

            // Reached only when every step above succeeded. The failure path below starts no loop.
            StartLoop();
        }
        catch (Exception ex)
        {
            // Inner(ex) is used so the banner shows the underlying cause rather than a wrapper
            // exception.
            StatusText = "Could not start.";
            ShowBanner("Sync Center could not open its database: " + Inner(ex).Message, true);
            // The sign-in card's buttons learn the state they are in here too (no later step tells them).
            OnPropertyChanged(nameof(CanSignIn));
        }
        finally
        {
            IsBusy = false;
        }
    }

    /// <summary>
    /// Rebuilds the company choices from the ERP and appends NoCompanyYet last, so that entry is
    /// present even when the ERP returns no companies.
    /// </summary>
    private async Task ReloadCompaniesAsync()
    {
        Companies.Clear();
        foreach (var (id, name) in await _erp.GetCompaniesAsync(CancellationToken.None))
        {
            Companies.Add(new CompanyOption(id, name));
        }

        Companies.Add(NoCompanyYet);
    }

    /// <summary>
    /// Copies the stored settings into _settings and the bound texts in one of three states:
    /// enrolled, credential only (waiting for recovery) or not connected.
    /// </summary>
    private async Task ReloadSettingsAsync()
    {
        var data = await _store.GetSettingsAsync();
        _settings = SyncCenterSettings.From(data);
        IsEnrolled = _settings.IsEnrolled;
        HasCredential = _settings.HasCredential;
        // The interval is held as a decimal in the bound property, while the worker loop reads the
        // original value from _settings.
        IntervalSeconds = (decimal)_settings.IntervalSeconds;

        if (IsEnrolled)
        {
            BranchText = _settings.BranchCode + " · " + _settings.BranchName;
            HqText = $"HQ: {_settings.HqCompanyName} ({_settings.HqUrl})";
            EnrollmentText = $"Enrolled as branch {_settings.BranchCode} - {_settings.BranchName} of {_settings.HqCompanyName}.\n"
                + $"Local company: {_settings.LocalCompanyName}\nHQ: {_settings.HqUrl}\nEnrolled on computer: {_settings.EnrolledOnMachine}";
            Title = "Sync Center - " + _settings.BranchCode;
            // A stored UTC time is shown in local time, for example "05-03-2024 14:07:09". A null
            // LastSyncUtc shows "Never".
            LastSyncText = _settings.LastSyncUtc?.ToLocalTime().ToString("dd-MM-yyyy HH:mm:ss") ?? "Never";
        }
        else if (HasCredential)
        {
            // The branch credential is installed, but the ERP company has not been linked yet.
            BranchText = _settings.BranchCode + " · " + _settings.BranchName + " (waiting for recovery)";
            HqText = $"HQ: {_settings.HqCompanyName} ({_settings.HqUrl})";
            EnrollmentText = $"Connected to HQ as branch {_settings.BranchCode} - {_settings.BranchName}, but no ERP company is linked yet.\n"
                + "Use the Recovery tab to rebuild this branch from HQ, or enrol again choosing the branch's company.";
            Title = "Sync Center - " + _settings.BranchCode;
        }
        else
        {
            BranchText = "Not enrolled";
            HqText = string.Empty;
            EnrollmentText = "This branch is not connected to HQ yet.";
            // The ??= keeps a company the user already picked. Otherwise it takes the first ERP
            // company, or NoCompanyYet when the ERP has none.
            SelectedCompany ??= Companies.FirstOrDefault();
        }
    }

    /// <summary>
    /// Cancelling the previous token first means a re-run of InitializeAsync retires the old loop,
    /// which exits at its next check or during its delay.
    /// </summary>
    private void StartLoop()
    {
        _loopCts?.Cancel();
        _loopCts = new CancellationTokenSource();
        var token = _loopCts.Token;
        // The token is also passed to Task.Run, so a loop cancelled before it starts never runs.
        Task.Run(() => WorkerLoopAsync(token), token);
    }

    public void Stop() => _loopCts?.Cancel();

    /// <summary>
    /// The once-a-minute tick: follows the database ElraTro uses, then runs an automatic cycle when
    /// one is allowed. Work is posted to the UI thread because it changes bound state.
    /// </summary>
    private async Task WorkerLoopAsync(CancellationToken token)
    {
        while (!token.IsCancellationRequested)
        {
            try
            {
                // A switch re-runs InitializeAsync, which starts a fresh loop and cancels this one.
                if (await Dispatcher.UIThread.InvokeAsync(FollowErpDatabaseAsync)) return;
                // The automatic cycle is awaited here, so the delay below only starts after the
                // cycle has finished.
                if (AutomaticTryAllowed()) await Dispatcher.UIThread.InvokeAsync(() => RunCycleAsync(userInitiated: false));
            }
            catch
            {
                // A failed tick is retried on the next one.
            }

            try
            {
                // The wait never drops below 15 seconds: an interval of 10 waits 15, while 120
                // waits 120. Cancellation during the wait ends the loop.
                await Task.Delay(TimeSpan.FromSeconds(Math.Max(15, _settings.IntervalSeconds)), token);
            }
            catch (OperationCanceledException)
            {
                return;
            }
        }
    }

    /// <summary>
    /// Checks the licence before a cycle; an unusable licence stops the cycle and says why.
    /// </summary>
    private async Task<bool> LicenseAllowsSyncAsync(bool userInitiated)
    {
        // A user-initiated cycle forces a fresh licence report, while a background cycle passes
        // force: false.
        await ReportLicenseAsync(force: userInitiated);
        if (_license.IsUsable) return true;
        // The status is set on both kinds of cycle, but the banner only appears when the user
        // asked for the cycle.
        StatusText = "Sync paused - " + _license.Summary;
        if (userInitiated) ShowBanner("Licence: " + _license.Summary, true);
        return false;
    }

    [RelayCommand]
    private Task SyncNowAsync() => RunCycleAsync(userInitiated: true);

    private async Task RunCycleAsync(bool userInitiated)
    {
        // A PC without an engine (not set up, or no local books) or one that is not enrolled has
        // nothing to sync.
        if (_engine is null || !IsEnrolled)
        {
            return;
        }

        // A zero-timeout wait never queues: if another cycle or a recovery step holds the gate,
        // this call simply returns.
        if (!await _cycleGate.WaitAsync(0))
        {
            return;
        }

        IsBusy = true;
        StatusText = "Syncing with HQ...";
        try
        {
            // The licence decides whether this cycle may run at all.
            if (!await LicenseAllowsSyncAsync(userInitiated))
            {
                // Returning inside the try still runs the finally, which releases the gate, but it
                // skips the export and Data Safe step after the try.
                return;
            }

            var result = await _engine.RunCycleAsync(_settings!);
            // A completed engine cycle clears any connection problem that an earlier failure or
            // refusal left behind.
            ClearConnectionProblem();

            // The branch's own agreed number-series prefix/suffix, shown next to the branch name.
            BranchNumberingResult? numbering = _engine.NumberSeries;
            // Shown only for a branch that has a prefix, a suffix or both. For example, Prefix
            // "B1/" with no Suffix gives "voucher numbers start with B1/", and both together give
            // "start with B1/ and end with /B1".
            if (numbering is { IsBranch: true } && (numbering.Prefix is not null || numbering.Suffix is not null))
            {
                var parts = new[]
                {
                    numbering.Prefix is not null ? "start with " + numbering.Prefix : null,
                    numbering.Suffix is not null ? "end with " + numbering.Suffix : null
                }.Where(p => p is not null);
                BranchText = _settings!.BranchCode + " · " + _settings.BranchName + " · voucher numbers " + string.Join(" and ", parts);
            }

            // The sync time is stored in the round-trip "o" format, and LastError is cleared both
            // in memory and in the store.
            _settings!.LastSyncUtc = DateTimeOffset.UtcNow;
            _settings.LastError = null;
            await _store.SaveSettingsAsync(new Dictionary<string, string?>
            {
                ["LastSyncUtc"] = _settings.LastSyncUtc?.ToString("o"),
                ["LastError"] = null
            });
            // The shown time is the local clock at this point and is not formatted from
            // LastSyncUtc.
            LastSyncText = DateTime.Now.ToString("dd-MM-yyyy HH:mm:ss");

            StatusText = result.Problems.Count == 0 ? "Connected to HQ - all up to date." : "Connected to HQ - some items need attention.";

            // Only one banner is chosen per cycle. New data from HQ wins over problems, and
            // problems win over the user's up-to-date message.
            if (result.NewPackages > 0 || result.NewTransfers > 0 || result.FromHq > 0)
            {
                var parts = new List<string>();

                if (result.NewPackages > 0)
                {
                    parts.Add($"{result.NewPackages} master package(s)");
                }

                if (result.NewTransfers > 0)
                {
                    parts.Add($"{result.NewTransfers} stock transfer(s)");
                }

                // For example, NewPackages 2, NewTransfers 0 and FromHq 3 give "Received from HQ:
                // 2 master package(s). Open Sync Center to verify and import." followed by a line
                // about 3 vouchers. FromHq alone starts the text with the voucher line.
                var text = parts.Count > 0
                    ? "Received from HQ: " + string.Join(" and ", parts) + ". Open Sync Center to verify and import."
                    : string.Empty;

                if (result.FromHq > 0)
                {
                    text = (text.Length > 0 ? text + "\n" : string.Empty)
                        + $"{result.FromHq} voucher(s) entered at HQ for this branch were posted in the ERP.";
                }

                ShowBanner(text);
                Notify?.Invoke("New data from HQ", text);
            }
            else if (result.Problems.Count > 0)
            {
                // At most the first three problems are shown.
                ShowBanner(string.Join("\n", result.Problems.Take(3)), true);
                // A problem HQ reported about what it received is worth a notification even on a
                // background cycle.
                if (userInitiated || result.Problems.Any(p => p.StartsWith("HQ received", StringComparison.Ordinal)))
                {
                    // The notification carries the first problem in the list, whichever problem
                    // triggered it.
                    Notify?.Invoke("Sync needs attention", result.Problems[0]);
                }
            }
            else if (userInitiated)
            {
                ShowBanner(result.Sent > 0 ? $"Sent {result.Sent} voucher(s) to HQ. Everything is up to date." : "Everything is up to date.");
            }
        }
        catch (HqAccessDeniedException ex)
        {
            // This catch must stay ahead of the general one, or a refusal by HQ would be reported
            // as an ordinary error.
            await OnHqRefusedAsync(ex, notify: true);
        }
        catch (Exception ex)
        {
            var inner = Inner(ex);
            // A socket error or a TaskCanceledException in the inner exception, or an
            // HttpRequestException with no status code, counts as offline. An HTTP error that
            // carries a status shows the inner exception's message.
            var socket = inner is System.Net.Sockets.SocketException or TaskCanceledException;
            // An HTTP error that HQ answered with is shown as it is; only a missing connection counts as offline.
            var message = socket || ex is HttpRequestException { StatusCode: null }
                ? "HQ is not reachable (no internet or HQ server down). Billing continues normally - everything is sent automatically when the connection is back."
                : inner.Message;
            // The offline status is set for every failure handled here, including HTTP errors that
            // HQ answered.
            StatusText = "Offline - will retry automatically.";
            if (userInitiated)
            {
                ShowBanner(message, true);
            }

            // The error is stored and logged on both kinds of cycle, even when no banner is shown.
            await SaveErrorAsync(message);
        }
        finally
        {
            IsBusy = false;
            // The gate is released before the refresh, so the refresh does not hold the gate.
            _cycleGate.Release();
            await RefreshAllAsync();
        }

        // Exports and the Data Safe backup run only while HQ accepts this branch.
        if (IsEnrolled && ConnectionProblem is null)
        {
            _ = RunTallyExportsAsync(runAll: false);
            _ = RunDataSafeAsync(userInitiated: false);
        }
    }

    /// <summary>
    /// Stores the error in memory, in the settings and in the log. Any failure while saving is
    /// swallowed so that the caller's error handling cannot throw again.
    /// </summary>
    private async Task SaveErrorAsync(string message)
    {
        try
        {
            _settings!.LastError = message;
            await _store.SaveSettingsAsync(new Dictionary<string, string?> { ["LastError"] = message });
            await _store.LogAsync("Warning", message);
        }
        catch
        {
            // Nothing more can be done if even the Sync Center database is unreachable.
        }
    }

    [RelayCommand]
    private async Task RefreshAllAsync()
    {
        // Both the store and the engine must exist, so nothing refreshes until InitializeAsync has
        // reached its full start.
        if (_store is null || _engine is null)
        {
            return;
        }

        try
        {
            // The selected id is captured before the lists are cleared, so the same row can be
            // selected again after rebuilding.
            var selectedPackageId = SelectedPackage?.Package.Id;
            var packages = await _store.GetPackagesAsync();
            var importedCount = packages.Count(p => p.Status == StagedPackageStatus.Imported);
            var activeCount = packages.Count - importedCount;
            Packages.Clear();
            foreach (var package in packages.Where(p => ShowImportedPackages || p.Status != StagedPackageStatus.Imported))
            {
                Packages.Add(new PackageRow { Package = package });
            }

            // The selection falls back in order: the previously selected package, then the first
            // new one, then the first row.
            var previousPackage = Packages.FirstOrDefault(p => p.Package.Id == selectedPackageId);
            previousPackage ??= Packages.FirstOrDefault(p => p.IsNew) ?? Packages.FirstOrDefault();
            SelectedPackage = previousPackage;

            var receivedPackageCount = packages.Count(p => p.Status == StagedPackageStatus.Received);
            MastersTabHeader = receivedPackageCount > 0 ? $"Masters from HQ ({receivedPackageCount} new)" : "Masters from HQ";
            // For example, with 3 packages of which 1 is imported, the text reads "2 waiting to
            // import  ·  1 imported earlier". activeCount counts every status except Imported,
            // while the tab header counts Received only.
            PackagesListText = activeCount == 0
                ? importedCount > 0
                    ? $"Nothing waiting to import. {importedCount} imported earlier."
                    : "Nothing received from HQ yet."
                : $"{activeCount} waiting to import" + (importedCount > 0 ? $"  ·  {importedCount} imported earlier" : string.Empty);

            var selectedTransferId = SelectedTransfer?.Transfer.Id;
            var transfers = await _store.GetTransfersAsync();
            var pending = transfers.Count(t => t.Status == StagedTransferStatus.Received);
            var importedVoucherCount = transfers.Count(t => t.Status == StagedTransferStatus.ImportedToErp);
            // closedCount covers every transfer that is not Received. For example, 5 transfers
            // with 2 Received and 1 ImportedToErp give "2 waiting to import.  1 imported - … save.
            // 2 done earlier."
            var closedCount = transfers.Count - pending;
            Transfers.Clear();
            foreach (var transfer in transfers.Where(t => ShowImportedTransfers || t.Status == StagedTransferStatus.Received))
            {
                // A null deserialisation result becomes an empty list, so every row has a Lines
                // list.
                Transfers.Add(new TransferRow
                {
                    Transfer = transfer,
                    Lines = SyncJson.Deserialize<List<TransferItemInput>>(transfer.LinesJson) ?? new List<TransferItemInput>()
                });
            }

            var previousTransfer = Transfers.FirstOrDefault(t => t.Transfer.Id == selectedTransferId);
            // A voucher already imported into ERP is not offered as "next active" - it is done on
            // this side, and the admin's next step is saving the ERP voucher, not re-running import.
            previousTransfer ??= Transfers.FirstOrDefault(t => t.CanImport) ?? Transfers.FirstOrDefault();
            SelectedTransfer = previousTransfer;

            TransfersListText = (pending == 0 ? "Nothing waiting to import." : $"{pending} waiting to import.")
                + (importedVoucherCount > 0 ? $"  {importedVoucherCount} imported - open the voucher in ElraTro, 'Import from Sync Center', and save." : string.Empty)
                + (closedCount - importedVoucherCount > 0 ? $"  {closedCount - importedVoucherCount} done earlier." : string.Empty);
            VouchersTabHeader = pending > 0 ? $"Vouchers / transfers ({pending} new)" : "Vouchers / transfers";

            if (IsEnrolled)
            {
                // Outbox figures exist only for an enrolled branch, because they are read for the
                // linked local company.
                var outbox = await _engine.GetOutboxSummaryAsync(_settings!.LocalCompanyId);
                OutboxText = outbox.Pending == 0 && outbox.Failed == 0 && outbox.DeadLetter == 0
                    ? "All vouchers of this branch have been sent to HQ."
                    : $"Waiting to send: {outbox.Pending}   ·   Failed (will retry): {outbox.Failed}   ·   Stopped after repeated failures: {outbox.DeadLetter}";

                OutboxProblems.Clear();
                foreach (var item in outbox.Problems)
                {
                    // Only the first eight characters of the voucher id are shown, and the time is
                    // shown locally to the minute.
                    OutboxProblems.Add(new OutboxProblemRow(item.voucher.ToString()[..8], item.error ?? string.Empty, item.at.ToLocalTime().ToString("dd-MM-yyyy HH:mm")));
                }
            }

            Log.Clear();
            foreach (var entry in await _store.GetLogAsync(300))
            {
                Log.Add(new LogRow(entry.AtUtc.ToLocalTime().ToString("dd-MM-yyyy HH:mm:ss"), entry.Level, entry.Message));
            }

            if (IsEnrolled)
            {
                await RefreshHoldStateAsync();
                var restore = _engine.Restore.LastResult;
                // ReferenceEquals compares instances, so each restore result object is shown once
                // even though the engine keeps returning it.
                if (restore is not null && !ReferenceEquals(restore, _shownRestoreResult))
                {
                    _shownRestoreResult = restore;
                    ShowRestoreResult(restore);
                }
            }
        }
        catch (Exception ex)
        {
            ShowBanner("Could not read the Sync Center database: " + Inner(ex).Message, true);
        }
    }

    [RelayCommand]
    private async Task ImportPackageAsync()
    {
        if (SelectedPackage is null || _engine is null)
        {
            return;
        }

        IsBusy = true;
        try
        {
            var result = await _engine.ImportPackageAsync(_settings!, SelectedPackage.Package);
            // The banner is marked as a warning only when the import returned warnings, which are
            // then listed one per line.
            ShowBanner("Master package " + SelectedPackage.Number + " verified and imported into ElraTro: " + result.Summary
                + (result.Warnings.Count > 0 ? "\n" + string.Join("\n", result.Warnings) : string.Empty), result.Warnings.Count > 0);
        }
        catch (Exception ex)
        {
            ShowBanner(Inner(ex).Message, true);
        }
        finally
        {
            IsBusy = false;
            // The refresh runs after both success and failure, so the package's new status shows
            // either way.
            await RefreshAllAsync();
        }
    }

    [RelayCommand]
    private async Task ImportTransferAsync()
    {
        if (SelectedTransfer is null || _engine is null)
        {
            return;
        }

        IsBusy = true;
        try
        {
            await _engine.ImportTransferToErpAsync(_settings!, SelectedTransfer.Transfer);
            // Only the exact, case-sensitive value "Outward" gets the Material Out wording. Every
            // other direction gets the Material In wording.
            var isOutward = SelectedTransfer.Transfer.Direction == "Outward";
            ShowBanner($"{SelectedTransfer.Reference} is now in ElraTro. Open {(isOutward ? "a Material Out (or Stock Journal) voucher" : "a Material In (or Stock Journal) voucher")}, "
                + $"click 'Import from Sync Center', pick {SelectedTransfer.Reference}, check and save.");
        }
        catch (Exception ex)
        {
            ShowBanner(Inner(ex).Message, true);
        }
        finally
        {
            IsBusy = false;
            await RefreshAllAsync();
        }
    }

    [RelayCommand]
    private async Task RetryFailedAsync()
    {
        if (_engine is null || !IsEnrolled)
        {
            return;
        }

        // The failed vouchers are queued again first, and then a user-initiated cycle sends them.
        // That cycle's own banner may replace this one.
        var count = await _engine.RequeueFailedAsync(_settings!.LocalCompanyId);
        ShowBanner(count == 0 ? "Nothing to retry." : $"{count} voucher(s) queued again.");
        await RunCycleAsync(userInitiated: true);
    }

    [RelayCommand]
    private async Task SendExistingAsync()
    {
        // A backfill date is required, and only its date part is used as the starting day.
        if (_engine is null || !IsEnrolled || BackfillFrom is null)
        {
            return;
        }

        IsBusy = true;
        try
        {
            var queued = await _engine.QueueExistingVouchersAsync(_settings!, DateOnly.FromDateTime(BackfillFrom.Value.Date));
            ShowBanner($"{queued} existing voucher(s) queued - they are sent to HQ in the next minutes (HQ never duplicates a voucher it already has).");
        }
        catch (Exception ex)
        {
            ShowBanner(Inner(ex).Message, true);
        }
        finally
        {
            IsBusy = false;
        }

        // The cycle runs even when queueing failed, and only after IsBusy has been cleared.
        await RunCycleAsync(userInitiated: true);
    }

    /// <summary>
    /// Reads the stored recovery stage and derives the button states. CanSwitch needs stage Rebuilt
    /// and a summary equal to "Validated". CanUndoSwitch needs stage Switched and a stored previous
    /// database name. CanRebuild needs a recovery check with no block reason and a stage other than
    /// Rebuilt.
    /// </summary>
    private async Task RefreshRecoveryStateAsync()
    {
        if (_store is null)
        {
            return;
        }

        var settings = await _store.GetSettingsAsync();
        var stage = settings.GetValueOrDefault("Recovery.Stage");
        var rebuildOk = settings.GetValueOrDefault("Recovery.Summary") == nameof(RecoveryStageKind.Validated);
        CanSwitch = stage == nameof(RecoveryStageKind.Rebuilt) && rebuildOk;
        CanDiscard = stage == nameof(RecoveryStageKind.Rebuilt);
        CanUndoSwitch = stage == nameof(RecoveryStageKind.Switched) && !string.IsNullOrEmpty(settings.GetValueOrDefault("Recovery.PreDb"));
        CanRebuild = _recoveryCheck is not null && _recoveryCheck.BlockReason is null && stage != nameof(RecoveryStageKind.Rebuilt);

        // For any stage other than Rebuilt or Switched, RecoveryStatus is left as it was.
        if (stage == nameof(RecoveryStageKind.Rebuilt))
        {
            RecoveryStatus = rebuildOk
                ? "A recovered database (" + settings.GetValueOrDefault("Recovery.TempDb") + ") is ready and validated. Close ElraTro, then click 'Switch to the recovered database'."
                : "The recovered database (" + settings.GetValueOrDefault("Recovery.TempDb") + ") did not pass validation. Discard it. Report: " + settings.GetValueOrDefault("Recovery.ReportPath");
        }
        else if (stage == nameof(RecoveryStageKind.Switched))
        {
            RecoveryStatus = "ElraTro is using the recovered database. The earlier one is kept as "
                + settings.GetValueOrDefault("Recovery.PreDb") + ". Report: " + settings.GetValueOrDefault("Recovery.ReportPath");
        }
    }

    private async Task RunRecoveryStepAsync(Func<Task> step)
    {
        // IsRecoveryBusy stops a second step from starting while one is still waiting on or
        // holding the gates.
        if (_recovery is null || IsRecoveryBusy)
        {
            return;
        }

        IsRecoveryBusy = true;
        IsBusy = true;
        // A Data Safe backup of this same database may be running while the branch is rebuilt
        // from HQ; the rebuild waits for it to finish rather than overlap it.
        if (DataSafeBusy)
        {
            RecoveryProgress = "Waiting for the Data Safe backup that is running to finish...";
        }
        // The Data Safe gate is taken first and the cycle gate second, and they are released in
        // reverse order. Unlike RunCycleAsync these waits block, so a recovery step queues behind
        // a running cycle, while a cycle attempted during a step is skipped.
        await _dataSafeGate.WaitAsync();
        // Rebuild/revert rewrites the local database wholesale from HQ - it cannot overlap a running
        // sync cycle.
        await _cycleGate.WaitAsync();
        try
        {
            await step();
        }
        catch (HqAccessDeniedException ex)
        {
            await OnHqRefusedAsync(ex, notify: false);
            // A refusal by HQ is handled as in a sync cycle but without a notification, and its
            // summary becomes the recovery status.
            RecoveryStatus = ex.Problem.Summary;
        }
        catch (Exception ex)
        {
            ShowBanner(Inner(ex).Message, true);
            RecoveryStatus = Inner(ex).Message;
        }
        finally
        {
            _cycleGate.Release();
            _dataSafeGate.Release();
            IsBusy = false;
            IsRecoveryBusy = false;
            // The recovery state and the lists are refreshed only after both gates are released
            // and the busy flags are cleared.
            await RefreshRecoveryStateAsync();
            await RefreshAllAsync();
        }
    }
}
