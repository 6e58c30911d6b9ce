/*
 * Runs one branch's sync exchange with HQ and the operator actions around it. RunCycleAsync takes
 * a cycle lock, checks a restored database with Restore, and pulls the number series, users and
 * peer stock into the local ERP. It sends outbox events and posts HQ vouchers only when the branch
 * is not on hold, and it always stages master packages and transfers, reports saved transfers and
 * retries package acknowledgements. Most steps catch their own failures and add a message to a
 * shared problems list. That list is returned in the cycle result, and its first entry goes to HQ
 * in the final status report. Instance fields keep state between cycles to suppress repeated log
 * lines and to throttle the network stock fetch.
 */
using System.Diagnostics;
using System.Net;
using System.Runtime.InteropServices;
using Microsoft.EntityFrameworkCore;
using BranoRel.Application.Features.BranchSync.Inbox;
using BranoRel.Application.Features.BranchSync.Numbering;
using BranoRel.Application.Features.BranchSync.Policy;
using BranoRel.Application.Features.BranchSync.HqDashboard;
using BranoRel.Application.Features.BranchSync.HqVouchers;
using BranoRel.Application.Features.BranchSync.NetworkStock;
using BranoRel.Application.Features.BranchSync.Services;
using BranoRel.Application.Features.BranchSync.Users;
using BranoRel.Application.Features.MasterDistribution.Dtos;
using BranoRel.Application.Features.InterBranchTransfers.Dtos;
using BranoRel.Domain.Entities.Accounting;
using BranoRel.Domain.Entities.MultiBranch;
using BranoRel.Domain.Enums;
using BranoRel.Persistence.Context;

namespace ElraTro.Desktop.SyncCenter.Services;

public sealed partial class SyncEngine
{
    /// <summary>
    /// Caps how many failed or dead-letter rows GetOutboxSummaryAsync returns.
    /// </summary>
    private const int BatchSize = 100;
    private const int MaxRejections = 10;
    private readonly SyncCenterDatabase _store;
    private readonly ErpDatabase _erp;

    /// <summary>
    /// Set only when a cycle sent at least one event, and passed to HQ in each status report. It is
    /// held in memory, so a new engine reports null until its first send.
    /// </summary>
    private DateTimeOffset? _lastSentAtUtc;
    /// <summary>
    /// The last message logged for each kind of failure. A repeat of the same text is not logged
    /// again, and a success resets it so that the next failure is logged.
    /// </summary>
    private string? _lastStatusError;
    private string? _lastUsersWarnings;
    private string? _lastNetworkStockError;
    /// <summary>
    /// MinValue means stock has never been fetched by this instance. That value lets the first
    /// cycle fetch at once and triggers the one-time summary log on the first success.
    /// </summary>
    private DateTimeOffset _networkStockAt = DateTimeOffset.MinValue;

    public static readonly TimeSpan NetworkStockInterval = TimeSpan.FromMinutes(10);
    public SyncEngine(SyncCenterDatabase store, ErpDatabase erp)
    {
        _store = store;
        _erp = erp;
        // The restore check shares this engine's Sync Center store and ERP database.
        Restore = new RestoreVerificationService(store, erp);
    }

    public RestoreVerificationService Restore { get; }

    public async Task<SyncCycleResult> RunCycleAsync(SyncCenterSettings settings, CancellationToken ct = default)
    {
        // Throws instead of returning a result, so an unenrolled branch surfaces as an error to
        // the caller rather than as a problem entry.
        if (!settings.IsEnrolled)
        {
            throw new InvalidOperationException("This branch is not enrolled with HQ yet. Open Settings and enrol it with the code from HQ.");
        }

        // The lock is released when the method returns or throws. A null result means the lock is
        // held elsewhere, and the cycle stops before any HQ call.
        await using var cycleLock = await _store.TryAcquireCycleLockAsync(ct);
        if (cycleLock is null)
        {
            // All counts are zero because nothing was attempted.
            return new SyncCycleResult(0, 0, 0, 0,
                new[] { "Another Sync Center on this network is syncing right now." }, 0);
        }

        // One client serves every call in the cycle and is disposed when the method exits.
        using var hq = new HqClient(
            settings.HqUrl, settings.HqCompanyId, settings.CredentialId, settings.UnprotectSecret());

        var problems = new List<string>();

        // A restored database that doesn't match HQ's branch chain is put on hold: sending it would
        // collide the sequence numbers and permanently fail every one of its saves at HQ.
        var onHold = await Restore.EnsureVerifiedAsync(hq, settings, ct);

        // The branch voucher number series from HQ (before the first Material Out is created).
        await ApplyNumberSeriesAsync(hq, settings, problems, ct);

        // Users and their menu permissions from HQ.
        await ApplyUsersFromHqAsync(hq, settings, problems, ct);

        // Stock at the other branches (read-only).
        await ApplyNetworkStockAsync(hq, settings, problems, ct);

        // This is added after the three pull steps. If any of them reported a problem, that
        // problem rather than this hold message becomes the first entry sent with the status
        // report.
        if (onHold)
            problems.Add("Data entry is paused: this branch database does not match HQ yet (restored from an older backup?). Open the 'Check with HQ' tab.");

        // A held branch sends nothing, so its outbox stays queued until the hold is released.
        var sent = onHold
            ? 0
            : await SendAsync(hq, settings, problems, ct);

        // Packages and transfers are only stored in the Sync Center store, so they are fetched
        // even while held. HQ vouchers are posted straight into the ERP database and are skipped
        // on hold.
        var newPackages = await ReceivePackagesAsync(hq, settings, ct);
        var newTransfers = await ReceiveTransfersAsync(hq, settings, ct);
        var fromHq = onHold ? 0 : await ReceiveHqVouchersAsync(hq, settings, problems, ct);
        var reported = await ReportSavedTransfersAsync(hq, settings, problems, ct);
        // Runs after receiving so it can resend acknowledgements that TryAckAsync could not
        // deliver. An exception here propagates out before the status report.
        await RetryPackageAcksAsync(hq, settings, ct);

        if (sent > 0)
            _lastSentAtUtc = DateTimeOffset.UtcNow;

        // Runs last so the report carries problems from every step and the outbox counts as they
        // stand after sending.
        await ReportStatusAsync(hq, settings, onHold, problems, ct);

        return new SyncCycleResult(sent, newPackages, newTransfers, reported, problems, fromHq);
    }

    /// <summary>
    /// The app version shown on HQ's device cards: the Desktop App assembly's product version
    /// (the same one About shows), falling back to the Sync Center's own assembly version.
    /// </summary>
    public static string AppVersion()
    {
        try
        {
            // Looks for the desktop app assembly in the directory the Sync Center runs from.
            var desktopAppDll = Path.Combine(AppContext.BaseDirectory, "ElraTro.Desktop.App.dll");
            if (File.Exists(desktopAppDll))
            {
                var info = FileVersionInfo.GetVersionInfo(desktopAppDll);
                var version = info.ProductVersion ?? info.FileVersion;
                if (!string.IsNullOrWhiteSpace(version))
                    return version.Split('+')[0];
            }
        }
        catch
        {
            // Fall through to the Sync Center's own assembly version.
        }

        return (System.Reflection.Assembly.GetEntryAssembly()?.GetName().Version ?? new Version(0, 0)).ToString(3);
    }

    /// <summary>
    /// Reports this device's health to HQ's "Branch Devices" dashboard. Failures are swallowed
    /// (logging at most one error per message) - a status report must never fail a sync cycle.
    /// </summary>
    private async Task ReportStatusAsync(
        HqClient hq, SyncCenterSettings settings, bool onHold, List<string> problems, CancellationToken ct)
    {
        try
        {
            // With no local company linked, the outbox counts are reported as zero.
            OutboxSummary? outbox = settings.LocalCompanyId == Guid.Empty
                ? null
                : await GetOutboxSummaryAsync(settings.LocalCompanyId, ct);

            await hq.ReportStatusAsync(settings.BranchId, new BranchDeviceStatusRequest(
                AppVersion(),
                Environment.MachineName,
                RuntimeInformation.OSDescription,
                outbox?.Pending ?? 0,
                outbox?.Failed ?? 0,
                outbox?.DeadLetter ?? 0,
                onHold,
                _lastSentAtUtc,
                problems.FirstOrDefault()), ct);
        }
        catch (OperationCanceledException)
        {
            // Cancellation and access denial propagate out of RunCycleAsync instead of being
            // logged here.
            throw;
        }
        catch (HqAccessDeniedException)
        {
            throw;
        }
        catch (Exception ex)
        {
            // The same error in consecutive cycles is logged once.
            if (ex.Message != _lastStatusError)
                await _store.LogAsync("Info", $"Status not reported to HQ: {ex.Message}", ct);
            _lastStatusError = ex.Message;
            return;
        }

        // A successful report clears the remembered error, so a later failure with the same text
        // is logged again.
        _lastStatusError = null;
    }

    /// <summary>
    /// The branch voucher number series as HQ assigned it - the operator sees it on every voucher
    /// screen instead of the placeholder (BO-XIT.30.3). Null until the first successful apply.
    /// </summary>
    public BranchNumberingResult? NumberSeries { get; private set; }

    /// <summary>
    /// Applies HQ's branch voucher number series and branch settings to the local ERP.
    /// This keeps running on a held branch so its numbering is already aligned when the hold is released.
    /// </summary>
    private async Task ApplyNumberSeriesAsync(
        HqClient hq, SyncCenterSettings settings, List<string> problems, CancellationToken ct)
    {
        // Nothing is applied until the branch is linked to a local company.
        if (settings.LocalCompanyId == Guid.Empty)
            return;

        try
        {
            // The token carries the number prefix and suffix as well as the branch policy JSON
            // applied below.
            var token = await hq.GetTokenAsync(ct);

            await using var db = _erp.Open();
            var result = await BranchNumbering.ApplyAsync(
                db, settings.LocalCompanyId, token.NumberPrefix, token.NumberSuffix, ct);
            // Assigned before the policy is applied, so the series is still shown if the policy
            // step then throws.
            NumberSeries = result;

            // Logs only when ApplyAsync returns true, so an unchanged policy adds no log line each
            // cycle.
            if (await BranchPolicyStore.ApplyAsync(db, settings.LocalCompanyId, token.PolicyJson, ct))
            {
                await _store.LogAsync("Info", "Branch settings from HQ applied: "
                    + BranchPolicyText.Describe(token.PolicyJson), ct);
            }

            if (result.TypesChanged > 0)
            {
                await _store.LogAsync("Info",
                    $"Voucher number series {result.Prefix}…{result.Suffix} from HQ applied to {result.TypesChanged} voucher type(s).", ct);
            }

            // Numbering warnings are added to the problems on every cycle and are not
            // deduplicated.
            problems.AddRange(result.Warnings);
        }
        catch (OperationCanceledException) { throw; }
        catch (HqAccessDeniedException) { throw; }
        catch (HttpRequestException) { /* HQ offline - try again next cycle. */ }
        catch (Exception ex)
        {
            // The inner exception's message is preferred when there is one, because it usually
            // carries the database detail.
            problems.Add($"The branch voucher number series could not be applied: {ex.InnerException?.Message ?? ex.Message}");
        }
    }

    /// <summary>
    /// Copies the branch's users and their menu permissions from HQ's user management
    /// (BO-XIT.30.8). Runs before sending.
    /// </summary>
    private async Task ApplyUsersFromHqAsync(
        HqClient hq, SyncCenterSettings settings, List<string> problems, CancellationToken ct)
    {
        if (settings.LocalCompanyId == Guid.Empty)
            return;

        try
        {
            var payload = await hq.GetBranchUsersAsync(settings.BranchId, ct);

            await using var db = _erp.Open();
            var result = await BranchUsersImporter.ApplyAsync(db, settings.LocalCompanyId, payload, ct);

            if (result.Changed)
            {
                await _store.LogAsync("Info", $"Users and roles from HQ applied: {result.Summary}.", ct);
            }

            // Joined into one string, which is empty when there are no warnings. Storing the empty
            // string after a clean cycle means a warning that comes back later is logged again.
            var warnings = string.Join(" ", result.Warnings);
            if (warnings.Length > 0 && warnings != _lastUsersWarnings)
                await _store.LogAsync("Warning", $"Users from HQ: {warnings}", ct);
            _lastUsersWarnings = warnings;
        }
        catch (OperationCanceledException) { throw; }
        catch (HqAccessDeniedException) { throw; }
        catch (HttpRequestException ex) when (ex.StatusCode == HttpStatusCode.NotFound)
        {
            // HQ has not deployed Users support yet - nothing to copy; try again next cycle.
        }
        catch (HttpRequestException) { /* HQ offline - try again next cycle. */ }
        catch (Exception ex)
        {
            problems.Add($"Users from HQ could not be applied: {ex.InnerException?.Message ?? ex.Message}");
        }
    }

    /// <summary>
    /// Fetches stock at the branch's same-company peers from HQ and keeps the local snapshot current
    /// (BO-XIT.30.7). Best-effort and read-only: a failure is logged once per distinct message.
    /// </summary>
    private async Task ApplyNetworkStockAsync(
        HqClient hq, SyncCenterSettings settings, List<string> problems, CancellationToken ct)
    {
        if (settings.LocalCompanyId == Guid.Empty)
            return;
        // Limits the fetch to once per interval across cycles. With MinValue the difference is
        // huge, so the first cycle always fetches.
        if (DateTimeOffset.UtcNow - _networkStockAt < NetworkStockInterval)
            return;

        try
        {
            var payload = await hq.GetNetworkStockAsync(settings.BranchId, ct);

            await using var db = _erp.Open();
            var itemCount = await NetworkStockStore.ApplyAsync(db, settings.LocalCompanyId, payload, ct);

            // Only the first success of this instance is logged, and later refreshes stay silent.
            if (_networkStockAt == DateTimeOffset.MinValue)
            {
                await _store.LogAsync("Info",
                    $"Stock at other branches received from HQ: {itemCount} item(s) across {payload.Branches.Count} branch(es).", ct);
            }

            _networkStockAt = DateTimeOffset.UtcNow;
            _lastNetworkStockError = null;
        }
        catch (OperationCanceledException) { throw; }
        catch (HqAccessDeniedException) { throw; }
        catch (HttpRequestException ex) when (ex.StatusCode == HttpStatusCode.NotFound)
        {
            // HQ has not deployed the stock endpoint yet - nothing to copy; try again later.
            _networkStockAt = DateTimeOffset.UtcNow;
        }
        catch (HttpRequestException) { /* HQ offline - try again next cycle. */ }
        catch (Exception ex)
        {
            var message = ex.InnerException?.Message ?? ex.Message;
            if (message != _lastNetworkStockError)
                await _store.LogAsync("Warning", $"Stock at other branches could not be kept: {message}", ct);
            _lastNetworkStockError = message;
            // Other failures also wait a full interval before the next attempt.
            _networkStockAt = DateTimeOffset.UtcNow;
        }
    }

    /// <summary>
    /// Returns null for a null id without querying, and null when no voucher matches.
    /// IgnoreQueryFilters lets vouchers hidden by global query filters still resolve.
    /// </summary>
    private static async Task<string?> VoucherNumberAsync(ApplicationDbContext db, Guid? voucherId, CancellationToken ct)
    {
        if (voucherId is null)
            return null;

        return await db.Vouchers
            .IgnoreQueryFilters()
            .Where(v => v.Id == voucherId)
            .Select(v => v.VoucherNumber)
            .FirstOrDefaultAsync(ct);
    }

    /// <summary>
    /// Runs three count queries and one list query over the same filtered set of events.
    /// </summary>
    public async Task<OutboxSummary> GetOutboxSummaryAsync(Guid localCompanyId, CancellationToken ct = default)
    {
        await using var db = _erp.Open();
        // Kept as a composable query; each CountAsync and ToListAsync below sends its own
        // statement.
        var events = db.SyncOutboxEvents
            .AsNoTracking()
            .Where(e => e.CompanyId == localCompanyId);

        var pending = await events.CountAsync(
            e => e.Status == SyncEventStatus.Pending, ct);
        var failed = await events.CountAsync(e => e.Status == SyncEventStatus.Failed, ct);
        var deadLetter = await events.CountAsync(e => e.Status == SyncEventStatus.DeadLetter, ct);

        // Most recent failure first.
        var failures = await events
            .Where(e => e.Status == SyncEventStatus.Failed || e.Status == SyncEventStatus.DeadLetter)
            .OrderByDescending(e => e.LastAttemptAtUtc)
            .Take(BatchSize)
            .Select(e => new
            {
                e.EntityId,
                e.LastErrorMessage,
                e.LastAttemptAtUtc,
                e.CreatedAtUtc
            })
            .ToListAsync(ct);

        // Events that were never attempted fall back to their creation time, so every row has a
        // timestamp.
        return new OutboxSummary(pending, failed, deadLetter,
            failures.Select(p => (p.EntityId, p.LastErrorMessage, p.LastAttemptAtUtc ?? p.CreatedAtUtc)).ToList());
    }

    /// <summary>
    /// Requeues every failed and dead-letter event of the company in one save and returns how many
    /// were changed. Zero rows leaves nothing to save.
    /// </summary>
    public async Task<int> RequeueFailedAsync(Guid localCompanyId, CancellationToken ct = default)
    {
        await using var db = _erp.Open();
        var rows = await db.SyncOutboxEvents
            .Where(e => e.CompanyId == localCompanyId
                && (e.Status == SyncEventStatus.Failed || e.Status == SyncEventStatus.DeadLetter))
            .ToListAsync(ct);

        foreach (var row in rows)
            row.Requeue();

        await db.SaveChangesAsync(ct);
        return rows.Count;
    }

    public async Task<int> QueueExistingVouchersAsync(SyncCenterSettings settings, DateOnly fromDate, CancellationToken ct = default)
    {
        await using var db = _erp.Open();

        // Takes vouchers of the local company dated on or after fromDate, whatever their branch.
        var ids = await db.Vouchers
            .AsNoTracking()
            .Where(v => v.CompanyId == settings.LocalCompanyId && v.VoucherDate >= fromDate)
            .Select(v => v.Id)
            .ToListAsync(ct);

        // Vouchers that already have a pending or failed event are skipped. A voucher whose only
        // events are sent or dead-lettered gets a new event.
        var queued = (await db.SyncOutboxEvents
            .AsNoTracking()
            .Where(e => e.CompanyId == settings.LocalCompanyId
                && (e.Status == SyncEventStatus.Pending || e.Status == SyncEventStatus.Failed))
            .Select(e => e.EntityId)
            .ToListAsync(ct)).ToHashSet();

        // Starts from the current tick count and adds one per event, so for ticks T the events get
        // T, T+1, T+2 in queue order.
        var sequence = DateTimeOffset.UtcNow.UtcTicks;
        var count = 0;
        foreach (var voucherId in ids.Where(i => !queued.Contains(i)))
        {
            db.SyncOutboxEvents.Add(SyncOutboxEvent.Create(
                settings.LocalCompanyId, settings.BranchId, sequence++, "Voucher", voucherId, "Upsert", "{}", SyncJson.Sha256("{}")));
            count++;

            // Saves and clears the tracker every 1000 events to bound memory. For example, 2,500
            // vouchers are saved at 1000, at 2000, and the last 500 at the final save.
            if (count % 1000 == 0)
            {
                await db.SaveChangesAsync(ct);
                db.ChangeTracker.Clear();
            }
        }

        await db.SaveChangesAsync(ct);

        // Stamps this branch on vouchers in the same date range that have no branch yet. The
        // values are sent as parameters, and SQL Server gets the date as a DateTime at midnight.
        if (ErpDatabase.IsPostgreSql)
            await db.Database.ExecuteSqlInterpolatedAsync(
                $@"UPDATE ""Vouchers"" SET ""BranchId"" = {settings.BranchId} WHERE ""CompanyId"" = {settings.LocalCompanyId} AND ""BranchId"" IS NULL AND ""VoucherDate"" >= {fromDate}", ct);
        else
        await db.Database.ExecuteSqlInterpolatedAsync(
            $"UPDATE dbo.Vouchers SET BranchId = {settings.BranchId} WHERE CompanyId = {settings.LocalCompanyId} AND BranchId IS NULL AND VoucherDate >= {fromDate.ToDateTime(TimeOnly.MinValue)}", ct);

        await _store.LogAsync("Info", $"Queued {count} existing voucher(s) dated from {fromDate:dd-MM-yyyy} for sending to HQ.", ct);
        return count;
    }

    private async Task<int> ReceivePackagesAsync(HqClient hq, SyncCenterSettings settings, CancellationToken ct)
    {
        // There is no catch here, so any failure ends the cycle and skips the later steps.
        var packages = await hq.GetPendingPackagesAsync(settings.BranchId, ct);
        var created = 0;

        foreach (var p in packages)
        {
            // Upsert returns true only for a package not seen before, so each one is counted and
            // logged once.
            if (await _store.UpsertPackageAsync(p.PackageId, p.PackageNumber, p.Title, p.ChecksumSha256, p.PayloadJson, ct))
            {
                created++;
                await _store.LogAsync("Info", $"Received master package #{p.PackageNumber} '{p.Title}' from HQ.", ct);
            }
        }

        return created;
    }

    private async Task<int> ReceiveTransfersAsync(HqClient hq, SyncCenterSettings settings, CancellationToken ct)
    {
        var docs = await hq.GetTransfersAsync(settings.BranchId, ct);
        var created = 0;

        foreach (var d in docs)
        {
            var counterpart = $"{d.CounterpartBranchName} ({d.CounterpartBranchCode})";
            if (await _store.UpsertTransferAsync(d.Id, d.TransferNumber, d.Direction, counterpart,
                    SyncJson.Serialize(d.Lines), d.Notes, d.DispatchVoucherNumber, ct))
            {
                created++;
                await _store.LogAsync("Info", d.Direction == "Inward"
                    ? $"Stock transfer {d.TransferNumber} is on its way from {counterpart} - import it when the goods arrive."
                    : $"Stock transfer {d.TransferNumber} to {counterpart} was approved by HQ - import it to prepare the dispatch voucher.", ct);
            }
        }

        // Passes every id and direction HQ still lists, so the store can deal with staged
        // transfers that HQ no longer returns.
        await _store.WithdrawMissingAsync(docs.Select(d => (d.Id, d.Direction)).ToList(), ct);
        return created;
    }

    private async Task<int> ReceiveHqVouchersAsync(HqClient hq, SyncCenterSettings settings, List<string> problems, CancellationToken ct)
    {
        List<BranchHqVoucherDto> items;
        try
        {
            // A fetch failure becomes a problem and skips posting, so the cycle carries on with
            // the remaining steps.
            items = await hq.GetHqVouchersAsync(settings.BranchId, ct);
        }
        catch (HqAccessDeniedException) { throw; }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            problems.Add($"Could not get vouchers sent by HQ: {ex.Message}");
            return 0;
        }

        var posted = 0;
        foreach (var item in items)
        {
            // Cancellation is checked before each voucher, so a cancelled cycle never starts
            // another post.
            ct.ThrowIfCancellationRequested();
            string? error = null;
            string? number = null;

            try
            {
                // Compares the hex digest case-insensitively. A mismatch is handled like any other
                // post failure and is reported to HQ as unsuccessful.
                if (!string.Equals(SyncJson.Sha256(item.PayloadJson), item.ChecksumSha256, StringComparison.OrdinalIgnoreCase))
                {
                    throw new SyncApplyException("The voucher was damaged on the way (checksum mismatch). HQ will send it again.");
                }

                var payload = SyncJson.Deserialize<SyncVoucherPayload>(item.PayloadJson)
                    ?? throw new SyncApplyException("The voucher from HQ is empty.");

                // Each voucher gets its own context, disposed before the acknowledgement, so one
                // failed post leaves no tracked changes behind for the next.
                await using (var db = _erp.OpenWithoutOutbox())
                {
                    await new SyncVoucherApplier(db, settings.LocalCompanyId, true).ApplyPayloadAsync(
                        settings.BranchId, settings.BranchCode ?? string.Empty, payload, payload.IsDeleted, item.VoucherId, ct);
                }

                number = payload.VoucherNumber;
                posted++;
                await _store.LogAsync("Info", $"Voucher {item.VoucherNumber} ({item.VoucherTypeName}, {item.Amount:0.00}) from HQ posted.", ct);
            }
            catch (OperationCanceledException) { throw; }
            catch (Exception ex)
            {
                var inner = ex.InnerException?.Message;
                // For database update errors the inner message is used, since it carries the
                // database's reason.
                error = !string.IsNullOrEmpty(inner) && ex is DbUpdateException ? inner : ex.Message;
                var message = $"Voucher {item.VoucherNumber} from HQ could not be posted: {error}";
                problems.Add(message);
                await _store.LogAsync("Warning", message, ct);
            }

            try
            {
                // Always acknowledged, with success when no error was recorded. The item's
                // revision and the posted number are included.
                await hq.AckHqVoucherAsync(settings.BranchId, item.Id, item.Revision, error is null, error, number, ct);
            }
            catch (HqAccessDeniedException) { throw; }
            catch (Exception ex) when (ex is not OperationCanceledException)
            {
                await _store.LogAsync("Warning", $"Voucher {item.VoucherNumber}: could not report to HQ ({ex.Message}) - it is reported on the next sync.", ct);
            }
        }

        // Counts only vouchers that were posted, not ones that were merely acknowledged.
        return posted;
    }

    private async Task RetryPackageAcksAsync(HqClient hq, SyncCenterSettings settings, CancellationToken ct)
    {
        var packages = await _store.GetPackagesAsync(ct);

        // Selects packages that were imported or failed but whose acknowledgement never reached
        // HQ.
        foreach (var p in packages.Where(p => p.Status != StagedPackageStatus.Received && !p.AckSent))
        {
            await hq.AcknowledgePackageAsync(settings.BranchId, p.Id,
                p.Status == StagedPackageStatus.Imported,
                p.Status == StagedPackageStatus.Failed ? p.StatusMessage : null, ct);
            // Marked only after HQ accepts the acknowledgement. If it throws, the package stays
            // selected for the next cycle.
            await _store.MarkPackageAckSentAsync(p.Id, ct);
        }
    }

    public async Task<IReadOnlyList<MasterImportPreviewRow>> PreviewPackageAsync(
        SyncCenterSettings settings, StagedPackage package, CancellationToken ct = default)
    {
        // Uses the same checksum and format checks as an import before anything is previewed.
        var payload = ReadPackage(package);

        await using var db = _erp.Open();
        return await new MasterPackageImporter(db, settings.LocalCompanyId).PreviewAsync(payload, ct);
    }

    // Imports one staged package after verifying it against HQ's published checksum.
    public async Task<BranoRel.Application.Features.BranchSync.Services.MasterImportResult> ImportPackageAsync(
        SyncCenterSettings settings, StagedPackage package, CancellationToken ct = default)
    {
        BranoRel.Application.Features.BranchSync.Services.MasterImportResult result;
        try
        {
            var payload = ReadPackage(package);

            await using var db = _erp.Open();
            result = await new MasterPackageImporter(db, settings.LocalCompanyId).ImportAsync(payload, ct);
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            // Verification messages from ReadPackage are used as they are; other errors use the
            // innermost exception's message.
            var message = ex is InvalidOperationException ? ex.Message : $"Import failed: {Innermost(ex).Message}";
            await _store.SetPackageStatusAsync(package.Id, StagedPackageStatus.Failed, message, false, ct);
            await _store.LogAsync("Error", $"Master package #{package.PackageNumber}: {message}", ct);
            // The package is marked Failed and acknowledged before the rethrow, so HQ learns of
            // the failure even though the caller gets an exception.
            await TryAckAsync(settings, package.Id, success: false, error: message, ct);
            throw new InvalidOperationException(message, ex);
        }

        // Warnings are appended to the summary so they appear in both the stored status and the
        // log.
        var summary = result.Summary + (result.Warnings.Count > 0 ? " " + string.Join(" ", result.Warnings) : string.Empty);
        await _store.SetPackageStatusAsync(package.Id, StagedPackageStatus.Imported, summary, false, ct);
        await _store.LogAsync("Info", $"Master package #{package.PackageNumber} imported into the ERP: {summary}", ct);

        await TryAckAsync(settings, package.Id, success: true, error: null, ct);
        return result;
    }

    /// <summary>
    /// Creates its own client because imports run outside RunCycleAsync. Every exception is
    /// swallowed, and AckSent stays false so RetryPackageAcksAsync picks the package up.
    /// </summary>
    private async Task TryAckAsync(SyncCenterSettings settings, Guid packageId, bool success, string? error, CancellationToken ct)
    {
        try
        {
            using var hq = new HqClient(
                settings.HqUrl, settings.HqCompanyId, settings.CredentialId, settings.UnprotectSecret());
            await hq.AcknowledgePackageAsync(settings.BranchId, packageId, success, error, ct);
            await _store.MarkPackageAckSentAsync(packageId, ct);
        }
        catch
        {
            // HQ can't be reached right now; the retry loop in RunCycleAsync resends later.
        }
    }

    /// <summary>
    /// Checks three things in order: the checksum against HQ's value, then JSON deserialisation,
    /// then a non-null payload with a schema of 1 or more.
    /// </summary>
    private static MasterPackagePayload ReadPackage(StagedPackage package)
    {
        if (!string.Equals(SyncJson.Sha256(package.PayloadJson), package.ChecksumSha256, StringComparison.OrdinalIgnoreCase))
        {
            throw new InvalidOperationException(
                "Verification failed: the package content does not match HQ's checksum (damaged in transit). It will be downloaded again.");
        }

        MasterPackagePayload? payload;
        try
        {
            payload = SyncJson.Deserialize<MasterPackagePayload>(package.PayloadJson);
        }
        catch (Exception ex)
        {
            throw new InvalidOperationException($"Verification failed: the package is not in the master package format ({ex.Message}).");
        }

        if (payload is null || payload.Schema < 1)
        {
            throw new InvalidOperationException(
                "Verification failed: this package was not built by HQ's 'Build from HQ masters' (unknown format).");
        }

        return payload;
    }

    /// <summary>
    /// Converts a staged Material Out/In into an Inbox row so the voucher screens' existing
    /// "Import from Sync Center" dialog (BO-XIT.30.6) can fill a voucher from it. The staged
    /// document is marked Imported with the inbox id.
    /// </summary>
    public async Task ImportTransferToErpAsync(SyncCenterSettings settings, StagedTransfer transfer, CancellationToken ct = default)
    {
        // Received and already-imported transfers may be imported again. Any other status is
        // refused.
        if (transfer.Status is not (StagedTransferStatus.Received or StagedTransferStatus.ImportedToErp))
        {
            throw new InvalidOperationException($"Transfer {transfer.TransferNumber} is already {transfer.Status}.");
        }

        // Missing or null line JSON gives an empty inbox row with a total of zero.
        var lines = SyncJson.Deserialize<List<TransferItemInput>>(transfer.LinesJson) ?? new List<TransferItemInput>();
        var inboxLines = lines.Select(l => new SyncInboxLineDto(
            ItemName: l.ItemName,
            PartNumber: string.IsNullOrWhiteSpace(l.ItemCode) ? null : l.ItemCode,
            Unit: l.Unit,
            Quantity: l.RequestedQuantity,
            Rate: l.Rate,
            Amount: decimal.Round(l.RequestedQuantity * l.Rate, 2, MidpointRounding.AwayFromZero))).ToList();

        var outward = transfer.Direction == "Outward";
        // Only inward narrations name the counterpart's dispatch voucher, and notes are appended
        // in both directions.
        var narration = outward
            ? $"Stock transfer {transfer.TransferNumber} to {transfer.CounterpartName}"
            : $"Stock transfer {transfer.TransferNumber} from {transfer.CounterpartName}"
              + (string.IsNullOrWhiteSpace(transfer.DispatchVoucherNumber) ? string.Empty : $" (their voucher {transfer.DispatchVoucherNumber})");
        if (!string.IsNullOrWhiteSpace(transfer.Notes)) narration += " - " + transfer.Notes;

        await using var db = _erp.Open();

        // If the linked inbox row is still pending, the call returns with no change. A missing or
        // already-used row leads to a new one.
        if (transfer.InboxId is { } existingId)
        {
            var existing = await db.SyncInboxVouchers.FirstOrDefaultAsync(i => i.Id == existingId, ct);
            if (existing is not null && existing.Status == SyncInboxStatus.Pending) return;
        }

        var inbox = SyncInboxVoucher.Create(
            settings.LocalCompanyId,
            transfer.TransferNumber,
            outward ? "TransferOut" : "TransferIn",
            transfer.Id,
            transfer.CounterpartName,
            DateOnly.FromDateTime(DateTime.Now),
            narration,
            SyncJson.Serialize(inboxLines),
            inboxLines.Sum(l => l.Amount));
        db.SyncInboxVouchers.Add(inbox);
        await db.SaveChangesAsync(ct);

        // The status is updated only after the inbox row has been saved, so a failed save leaves
        // the transfer as it was.
        await _store.SetTransferStatusAsync(transfer.Id, transfer.Direction, StagedTransferStatus.ImportedToErp,
            inbox.Id,
            null,
            $"Imported - open {(outward ? "a Material Out (or Stock Journal) voucher" : "a Material In (or Stock Journal) voucher")} in ElraTro and choose 'Import from Sync Center' > {transfer.TransferNumber}.",
            ct);
        await _store.LogAsync("Info", $"Transfer {transfer.TransferNumber} imported into ElraTro (voucher entry > Import from Sync Center).", ct);
    }

    /// <summary>
    /// Walks the InnerException chain to its end; an exception with no inner one is returned as it
    /// is.
    /// </summary>
    private static Exception Innermost(Exception ex)
    {
        while (ex.InnerException is not null) ex = ex.InnerException;
        return ex;
    }
}
