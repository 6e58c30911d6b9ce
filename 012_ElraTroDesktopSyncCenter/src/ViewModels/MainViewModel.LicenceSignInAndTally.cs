using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Net.Http;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;
using Avalonia.Media;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using ElraTro.Desktop.Core.Sync;
using ElraTro.Desktop.SyncCenter.Services;
using BranoRel.Application.Common.Interfaces;
using BranoRel.Application.Features.Auth;
using BranoRel.Domain.Enums;
using BranoRel.Infrastructure.Identity;

namespace ElraTro.Desktop.SyncCenter.ViewModels;

public partial class MainViewModel : ObservableObject
{
    private static string Signature(string? connectionString, string? runMode)
    {
        // With local books the mode is 'local' basically always, so the point of this check
        // is the DATABASE name: the server joined the LAN with a different (or an empty) database,
        // and that is the LAN silently switching to Online again.
        var mode = ErpDatabase.HasLocalBooks(runMode) ? "local" : (runMode ?? string.Empty).ToLowerInvariant();
        // With no connection string the signature is the mode alone plus a trailing separator, so
        // any later non-null string compares as changed.
        if (connectionString is null) return mode + "|";
        try
        {
            var builder = new Microsoft.Data.SqlClient.SqlConnectionStringBuilder(connectionString);
            // Example: mode "local", server ".\SQLEXPRESS", catalog "Books" gives
            // "local|localhost\sqlexpress|books"; server and catalog are lowercased so spelling
            // differences alone never count as a switch.
            return $"{mode}|{NormalServer(builder.DataSource).ToLowerInvariant()}|{(builder.InitialCatalog ?? string.Empty).ToLowerInvariant()}";
        }
        catch { return mode + "|" + connectionString; }
    }

    internal static string DescribeDatabase(string? connectionString)
    {
        try
        {
            if (ErpDatabase.IsPostgreSql)
            {
                var pg = new Npgsql.NpgsqlConnectionStringBuilder(connectionString);
                return (string.IsNullOrWhiteSpace(pg.Database) ? "ElraTro" : pg.Database) + " on " + pg.Host;
            }
            var builder = new Microsoft.Data.SqlClient.SqlConnectionStringBuilder(connectionString);
            // An empty catalog is shown as "ElraTro"; an unparseable string gets a generic name
            // instead of throwing.
            return (string.IsNullOrWhiteSpace(builder.InitialCatalog) ? "ElraTro" : builder.InitialCatalog) + " on " + builder.DataSource;
        }
        catch { return "the ElraTro database"; }
    }

    /// <summary>
    /// Same database as another, regardless of how the server is spelled. The ERP writes
    /// 'localhost', Sync Center builds '(LOCAL)' - and without this the once-a-minute check
    /// declared the link broken every time even though nothing had changed.
    /// </summary>
    internal static bool SameDatabase(string? a, string? b)
    {
        try
        {
            var x = new Microsoft.Data.SqlClient.SqlConnectionStringBuilder(a);
            var y = new Microsoft.Data.SqlClient.SqlConnectionStringBuilder(b);
            // Only server and catalog are compared; differences in credentials or other options do
            // not make two strings different databases.
            return string.Equals(NormalServer(x.DataSource), NormalServer(y.DataSource), StringComparison.OrdinalIgnoreCase)
                   && string.Equals(x.InitialCatalog, y.InitialCatalog, StringComparison.OrdinalIgnoreCase);
        }
        catch { return string.Equals(a, b, StringComparison.Ordinal); }
    }

    private static string NormalServer(string server)
    {
        var s = server.Trim();
        // The machine's own name counts as local too, so "PC1\SQLEXPRESS" and ".\SQLEXPRESS" both
        // become "localhost\SQLEXPRESS"; the instance suffix after the local name is kept.
        foreach (var local in new[] { ".", "(local)", "127.0.0.1", Environment.MachineName })
            if (s.Equals(local, StringComparison.OrdinalIgnoreCase)
                || s.StartsWith(local + "\\", StringComparison.OrdinalIgnoreCase))
                return "localhost" + s[local.Length..];
        return s;
    }

    /// <summary>
    /// When the ElraTro connection changes under Sync Center - a database backup that
    /// names a different machine rebinds the ONLINE database, the LAN host copies to a
    /// new place and every other PC rejoins it, the connection string is rewritten - the
    /// window used to keep its old engine, and everything there reported success against a
    /// database nobody is looking at. Now it stops its work and opens on the same database
    /// the ERP itself is on. Returns true if it re-pointed.
    /// </summary>
    private async Task<bool> FollowErpDatabaseAsync()
    {
        var now = ErpDatabase.ReadElraTroionString();
        var mode = ErpDatabase.ReadErpRunMode();
        // A null ERP connection string is never followed; the window stays on what it has rather
        // than closing its engine.
        if (now is null || Signature(now, mode) == _erpSignature) return false;

        // One at a time. The once-a-minute tick tries too, and it can't be assumed to go
        // inside the button's lock - two switches to two different databases in parallel is
        // exactly what the single-database lock-up was.
        if (Interlocked.Exchange(ref _following, 1) == 1) return false;
        try
        {
        // Finish the sync that is reading/writing now before the switch, so nothing half-build
        // gets a connection cut from under it. Bounded: a wedged cycle won't stall the switch
        // (the tick loop also takes the gate, so this really does wait for the one in flight).
        if (!await _cycleGate.WaitAsync(TimeSpan.FromMinutes(2))) return false;
        // Both descriptions are taken before the switch, while _erp still points at the old
        // database.
        var from = _erp is null ? "no local books" : DescribeDatabase(_erp.ConnectionString);
        var to = ErpDatabase.HasLocalBooks(mode) ? DescribeDatabase(now) : "HQ's online database / the LAN server";
        try
        {
            // Cancelling the loop inside the gate means no new cycle can start against the old
            // database between the cancel and the lock.
            _loopCts?.Cancel();
            try { if (_store is not null) await _store.LogAsync("Info", $"ElraTro now uses {to} (was {from}) - Sync Center switched to it."); } catch { }
            // Locking also clears the typed password and secrets, which is why sign-in must
            // restore what the user typed after a switch.
            Lock(); IsReady = false;                                        // nobody enroll/sync against the old database meanwhile
        }
        finally { _cycleGate.Release(); }
        // InitializeAsync runs outside the gate because the gate was released above; holding it
        // here would block the reopened loop.
        await InitializeAsync();                                            // opens the new database, re-arms the watcher
        // Only announce when LOCAL BOOKS were involved. Hosting a branch, or rejoining a LAN
        // host, also rewrites the ERP connection string to another device - and nothing here is
        // wrong for it, so the red "ElraTro now uses ..." banner was a false alarm. Joining a
        // LAN *file* share goes too fast to matter. (_erp here is the database in use right now.)
        if (ErpDatabase.HasLocalBooks(mode)) ShowBanner($"ElraTro now uses {to} (was {from}). Sync Center switched to it - sign in again.", false);
        return true;
        }
        finally { Interlocked.Exchange(ref _following, 0); }
    }

    [RelayCommand]
    private async Task CheckLicenseNowAsync()
    {
        await ReportLicenseAsync(force: true);
        // A network error with no server answer at all means the result came from the local
        // licence only, so the banner says so instead of showing the summary.
        if (_license.LastNetworkError is not null && !_license.LastServerAnswerUtc.HasValue)
            ShowBanner("Could not reach the licence server: " + _license.LastNetworkError + " The licence on this computer was checked locally.", true);
        else
            ShowBanner("Licence: " + _license.Summary, !_license.IsUsable);
    }

    /// <summary>
    /// Told to the LICENCE server too (on branch sync it is the one that decides) - from Sync
    /// Center, on its own schedule. Never allowed to bring sync down: a lost confirmation only
    /// loses a heartbeat, not the licence.
    /// </summary>
    private async Task ReportLicenseAsync(bool force)
    {
        try
        {
            var state = !IsEnrolled ? "Not enrolled with HQ" : $"{BranchText}; last sync {LastSyncText}; {StatusText}";
            // Enrolment is captured once so the three ids passed below agree with the state text
            // even if it changes while the check runs.
            var enrolled = IsEnrolled;
            // Run on the thread pool so a slow licence server never blocks the UI thread.
            await Task.Run(() => _license.CheckInAsync(state, force: force,
                companyId: enrolled ? _settings.HqCompanyId : null,
                branchId: enrolled ? _settings.BranchId : null,
                branchCode: enrolled ? _settings.BranchCode : null));
        }
        catch (Exception error)
        {
            // The error is kept inside the monitor and shown on the panel; only the reason
            // nothing could even be attempted (a bad server address) shows here.
            if (_license.Server is null) LicenseText = "check failed: " + error.GetBaseException().Message;
        }
        // The text is refreshed even after a failure, so a server-address error shown above is
        // overwritten by the monitor's summary.
        UpdateLicenseText();
    }

    private void UpdateLicenseText()
    {
        var text = _license.Summary;
        // A confirmed server answer takes precedence; the unreachable note appears only when the
        // local licence is still usable.
        if (_license.LastServerAnswerUtc is { } heard)
            text += $"  (confirmed {heard.ToLocalTime():dd-MMM HH:mm})";
        else if (_license.LastNetworkError is not null && _license.Local.IsUsable)
            text += "  (licence server not reachable - checked on this PC)";
        LicenseText = text;
        LicenseIsProblem = !_license.IsUsable;
    }

    // --- Restore verification (is this data HQ's, and is the data copied in complete?) ---

    public ObservableCollection<RestoreMonthView> RestoreMonths { get; } = new();
    public ObservableCollection<RestoreFindingView> RestoreFindings { get; } = new();
    public ObservableCollection<string> RestoreProblems { get; } = new();
    public bool HasRestoreProblems => RestoreProblems.Count > 0;
    public bool HasRestoreFindings => RestoreFindings.Count > 0;

    public IBrush HoldBackground => IsOnHold ? HoldBg : OkBg;
    public IBrush HoldBorder => IsOnHold ? HoldLine : OkLine;

    /// <summary>
    /// Reloads the branch-held flag (set when this database is seen to be a restore that has
    /// not yet been verified). The checking itself happens in the once-a-minute loop and in
    /// the button beside it - never here, and never while the operator has the hold page open.
    /// </summary>
    private async Task RefreshHoldStateAsync()
    {
        // Without an engine or a chosen local company there is nothing to query, and the previous
        // hold state is left as shown.
        if (_engine is null || _settings.LocalCompanyId == Guid.Empty) return;
        try
        {
            var state = await _engine.Restore.GetHoldStateAsync(_settings.LocalCompanyId);
            IsOnHold = state.OnHold;
            if (!state.IsBranch)
            {
                HoldTitle = "Not a branch company";
                HoldDetail = "The chosen company is not enrolled as a branch, so there is nothing to check against HQ.";
                return;
            }

            if (state.OnHold)
            {
                HoldTitle = "Data entry is PAUSED - this branch's books do not match HQ yet";
                HoldDetail = (state.Reason ?? "This database was restored or copied.")
                             + (state.Since is { } since ? $"  (since {since.ToLocalTime():dd-MMM-yyyy HH:mm})" : "")
                             + "\nSync Center checks against HQ by itself every minute while HQ is reachable; you can also click 'Check with HQ now'.";
                // The banner and notification fire once per hold; clearing the flag when the hold
                // lifts lets the next hold announce again.
                if (!_holdAnnounced)
                {
                    _holdAnnounced = true;
                    ShowBanner("Data entry is paused until this branch's books match HQ (the database was restored or is behind HQ). See the 'Check with HQ' tab.", true);
                    Notify?.Invoke("Branch data on hold", "This branch's books are being checked against HQ - data entry is paused until they match.");
                }
            }
            else
            {
                _holdAnnounced = false;
                HoldTitle = "The books match HQ - data entry is open";
                HoldDetail = state.VerifiedAtUtc is { } ok
                    ? $"Last verified against HQ on {ok.ToLocalTime():dd-MMM-yyyy HH:mm}."
                    : "No restore has been detected on this database.";
            }
        }
        catch { /* the hold page is a convenience; never break the window for it */ }
    }

    [RelayCommand]
    private async Task CheckWithHqAsync()
    {
        if (_engine is null || !IsEnrolled || IsRestoreBusy) return;
        // Same gate as the background loop, so two checks can never work the database at once.
        if (!await _cycleGate.WaitAsync(0))
        {
            ShowBanner("A sync is running right now - try again in a moment.", true);
            return;
        }
        IsRestoreBusy = true;
        RestoreProgress = "Starting...";
        try
        {
            using var hq = new HqClient(_settings.HqUrl, _settings.HqCompanyId, _settings.CredentialId, _settings.UnprotectSecret());
            var progress = new Progress<string>(t => RestoreProgress = t);
            var result = await _engine.Restore.VerifyAsync(hq, _settings, "Checked from Sync Center by the user", progress);
            ShowRestoreResult(result);
            ShowBanner(result.Matched
                ? (result.Outcome == "Corrected" ? "Missing data was downloaded from HQ - the books now match HQ." : "The books match HQ.")
                : $"{result.Remaining} voucher(s) still differ from HQ - data entry stays paused. See the list below.", !result.Matched);
        }
        catch (HqAccessDeniedException denied)
        {
            await OnHqRefusedAsync(denied, false);
            RestoreProgress = denied.Problem.Title;
        }
        catch (Exception error)
        {
            var cause = Inner(error);
            // Socket errors, timeouts and HTTP failures without a status code all mean HQ was
            // never reached, so the user sees the plain offline message.
            var firstTry = cause is SocketException or TaskCanceledException
                           || error is HttpRequestException { StatusCode: null };
            var text = firstTry
                ? "HQ is not reachable (no internet or HQ server down). The check runs by itself as soon as HQ can be reached."
                : Inner(error).Message;
            RestoreProgress = text;
            ShowBanner(text, true);
        }
        finally
        {
            IsRestoreBusy = false;
            // The gate is released before refreshing the hold so the refresh never holds up the
            // background loop.
            _cycleGate.Release();
            await RefreshHoldStateAsync();
        }
    }

    private void ShowRestoreResult(RestoreVerificationResult r)
    {
        RestoreMonths.Clear();
        foreach (var m in r.Months)
            RestoreMonths.Add(new RestoreMonthView(m.Month, m.HqCount, m.HereCount, m.HqAmount.ToString("N2"), m.HereAmount.ToString("N2"), m.Matches));

        RestoreFindings.Clear();
        // A mismatching month can contain thousands of vouchers; the window only ever
        // shows a bounded list, and the full detail is in the report file.
        foreach (var f in r.Findings.Take(2000))
            RestoreFindings.Add(new RestoreFindingView(f.Kind, f.Label, f.VoucherDate?.ToString("dd-MM-yyyy") ?? "", f.Amount.ToString("N2"), f.Action));

        RestoreProblems.Clear();
        foreach (var p in r.Problems.Take(200)) RestoreProblems.Add(p);
        // The Has properties are computed from the collections and are not raised by them, so they
        // are signalled by hand after refilling.
        OnPropertyChanged(nameof(HasRestoreProblems));
        OnPropertyChanged(nameof(HasRestoreFindings));

        RestoreSummary = $"HQ holds {r.HqVouchers} live voucher(s) from this branch; this PC now has {r.BranchVouchers}. " +
                         $"Downloaded {r.Downloaded}, updated {r.Updated}, deleted here {r.DeletedHere}, sent again {r.Resent}, " +
                         $"changed at both ends {r.Conflicts}, master packages re-imported {r.MasterPackages}. Still different: {r.Remaining}.";
        RestoreReportPath = "Full report: " + r.ReportPath;
        HasRestoreResult = true;
    }

    /// <summary>
    /// The rare authorised route out of the hold.
    /// </summary>
    [RelayCommand]
    private async Task OverrideHoldAsync()
    {
        if (_engine is null || !IsEnrolled) return;
        try
        {
            HqClient? hq = null;
            // Failing to build the HQ client still lets the override run with a null client; using
            // on null is allowed.
            try { hq = new HqClient(_settings.HqUrl, _settings.HqCompanyId, _settings.CredentialId, _settings.UnprotectSecret()); } catch { }
            using (hq)
                ShowBanner(await _engine.Restore.OverrideHoldAsync(_settings, OverrideEmail, OverridePassword, OverrideReason, hq), false);
            // The email is kept for a retry, while the password and reason are cleared only after
            // a successful call.
            OverridePassword = string.Empty;
            OverrideReason = string.Empty;
        }
        catch (Exception error) { ShowBanner(Inner(error).Message, true); }
        finally { await RefreshHoldStateAsync(); }
    }

    public bool HasSignInError => !string.IsNullOrWhiteSpace(SignInError);
    /// <summary>Pointless to try while the hub is still coming up - the button stays off until then.</summary>
    public bool CanSignIn => _erp is not null && !IsSigningIn;

    private async Task LoadLastOwnerAsync()
    {
        try
        {
            var settings = await _store.GetSettingsAsync();
            // A saved name never replaces one the user has already typed.
            if (string.IsNullOrWhiteSpace(SignInName) && settings.GetValueOrDefault(LastOwnerKey) is { Length: > 0 } saved)
                SignInName = saved;
        }
        catch { }
        OnPropertyChanged(nameof(CanSignIn));
    }

    [RelayCommand]
    private async Task SignInAsync()
    {
        if (IsSigningIn) return;
        if (_erp is null)
        {
            // The hub never opened - almost always a stale Run mode/Database name in the
            // registry. The reason shows with the error.
            SignInError = "The ElraTro database is not open yet, so the owner cannot be checked. " + (BannerText ?? StatusText);
            return;
        }
        var name = SignInName.Trim();
        var password = SignInPassword;

        // Settle on the database ElraTro is looking at BEFORE checking the owner - signing
        // in against the old one accepts a login that the same screen then rejects.
        if (await FollowErpDatabaseAsync())
        {
            if (_erp is null) { SignInError = BannerText ?? StatusText; return; }
            SignInName = name;           // the switch reloaded the box; put back what they typed
            SignInPassword = password;
        }

        IsSigningIn = true;
        SignInError = null;
        try
        {
            var outcome = await Task.Run(async () =>
            {
                // The context is opened on the worker thread and disposed there whether
                // verification succeeds or throws.
                var context = _erp.Open();
                try
                {
                    return await OwnerSignIn.VerifyAsync(context, new BcryptPasswordHasher(), name, password,
                        source: "Sync Center sign-in", CancellationToken.None);
                }
                finally { if (context is not null) await context.DisposeAsync(); }
            });

            if (!outcome.Ok)
            {
                SignInError = outcome.Message + " (Checked in " + ErpDatabaseText + " - the database shown on the ElraTro sign-in screen.)";
                // The password is cleared on every outcome so a failed attempt never leaves it in
                // the box.
                SignInPassword = string.Empty;
                return;
            }

            SignInPassword = string.Empty;
            SignedInAs = outcome.FullName ?? name;
            IsLocked = false;

            // Remember the name for the next sign-in (this is not a secret).
            try
            {
                // Saving the name and writing the log are best effort; a store failure does not
                // undo a successful sign-in.
                await _store.SaveSettingsAsync(new Dictionary<string, string> { [LastOwnerKey] = name });
                await _store.LogAsync("Info", "Sync Center opened by " + SignedInAs + ".");
            }
            catch { }

            await RefreshAllAsync();
        }
        catch (Exception error)
        {
            SignInError = "The owner could not be checked: " + Inner(error).Message;
            SignInPassword = string.Empty;
        }
        finally
        {
            IsSigningIn = false;
        }
    }

    /// <summary>
    /// Re-asks the owner for the password. Sync itself keeps running in the background -
    /// only the window is locked, and the screen underneath is cleared.
    /// </summary>
    [RelayCommand]
    public void Lock()
    {
        // Repeated locking is a no-op so it does not clear a sign-in error shown on the lock
        // screen.
        if (IsLocked) return;
        IsLocked = true;
        SignInPassword = string.Empty;
        ShowSignInPassword = false;
        SignInError = null;
        SignedInAs = string.Empty;
        // Anything typed but not yet saved or requested is a secret - it goes with the window.
        EnrollCode = string.Empty;
        IsReconnectOpen = false;
        OverridePassword = string.Empty;
    }

    public ObservableCollection<TallyExportRow> TallyExports { get; } = new();

    private async Task LoadTallySettingsAsync()
    {
        try
        {
            var settings = await _store.GetSettingsAsync();
            if (settings.TryGetValue(TallyUrlKey, out var saved) && !string.IsNullOrWhiteSpace(saved))
                TallyUrl = saved;
        }
        catch { }
    }

    [RelayCommand]
    private async Task SaveTallyUrlAsync()
    {
        if (_store is null) return;
        // The URL is normalised before saving so the stored value and the checked value are the
        // same.
        TallyUrl = TallyLoader.NormalizeUrl(TallyUrl);
        await _store.SaveSettingsAsync(new Dictionary<string, string> { [TallyUrlKey] = TallyUrl });
        await CheckTallyAsync();
    }

    [RelayCommand]
    private async Task CheckTallyAsync()
    {
        // The loader is disposed after the exports refresh too, since the using covers the whole
        // method.
        using var tally = new TallyLoader(TallyUrl);
        try
        {
            TallyBusy = true;
            var (companies, error) = await tally.GetOpenCompaniesAsync();
            TallyStatus = error
                ?? (companies.Count == 0
                    ? $"Tally answers at {tally.Url}, but no company is open."
                    : $"Tally answers at {tally.Url}. Open: {string.Join(", ", companies)}.");
        }
        finally { TallyBusy = false; }
        if (IsEnrolled) await RefreshTallyExportsAsync();
    }

    private async Task RefreshTallyExportsAsync()
    {
        try
        {
            var rows = await TallyExportRunner.ListAsync(_settings);
            TallyExports.Clear();
            foreach (var r in rows) TallyExports.Add(r);
            if (rows.Count == 0) TallyStatus = "No Tally export is set for this branch. HQ sets them up in Utilities > App Connect > Tally.";
        }
        catch (Exception ex) { TallyStatus = $"Could not read the Tally exports from HQ: {Inner(ex).Message}"; }
    }

    [RelayCommand]
    private Task RunTallyNowAsync() => RunTallyExportsAsync(runAll: true);

    private async Task RunTallyExportsAsync(bool runAll)
    {
        // A zero-wait gate drops a second run request while one is in progress instead of queueing
        // it.
        if (!IsEnrolled || !await _tallyGate.WaitAsync(0)) return;
        TallyBusy = true;
        try
        {
            var result = await TallyExportRunner.RunAsync(_settings, TallyUrl, runAll);
            TallyExports.Clear();
            foreach (var r in result.Rows) TallyExports.Add(r);
            // With nothing run, an automatic call leaves the status alone; only a user-requested
            // run explains why nothing happened.
            if (result.Ran == 0)
            {
                if (runAll) TallyStatus = result.Rows.Count == 0
                    ? "No Tally export is set for this branch. HQ sets them up in Utilities > App Connect > Tally." : "Nothing to run.";
                return;
            }
            TallyStatus = string.Join("\n", result.Messages);
            if (_store is not null) await _store.LogAsync(result.Failed > 0 ? "Warning" : "Info", "Tally: " + string.Join(" / ", result.Messages));
            if (result.Failed > 0) Notify?.Invoke("Tally export needs attention", result.Messages.FirstOrDefault() ?? "See the Tally tab.");
        }
        catch (Exception ex) { TallyStatus = $"Tally export did not run: {Inner(ex).Message}"; }
        finally
        {
            TallyBusy = false;
            _tallyGate.Release();
        }
    }

    public event Action? CloseRequested;
    public event Action? ExitRequested;

    [RelayCommand]
    private void CloseWindow() => CloseRequested?.Invoke();

    [RelayCommand]
    private void AskExit()
    {
        // Exit is refused while locked, so only a signed-in owner can stop the background sync.
        if (IsLocked) return;
        IsConfirmingExit = true;
    }

    [RelayCommand]
    private void CancelExit() => IsConfirmingExit = false;

    [RelayCommand]
    private async Task ConfirmExitAsync()
    {
        // Checking the confirm flag again stops a stale or repeated confirm from exiting without
        // the prompt.
        if (IsLocked || !IsConfirmingExit) return;
        IsConfirmingExit = false;
        try { if (_store is not null) await _store.LogAsync("Info", "Sync Center exited by " + SignedInAs + "."); } catch { }
        ExitRequested?.Invoke();
    }
}
