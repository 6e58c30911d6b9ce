/*
 * Decides whether this branch's ERP database lacks changes HQ has already received from the
 * branch, and holds data entry until that is settled. EnsureVerifiedAsync runs the local restore
 * detector, sends any report still parked in the sync-center settings, and asks HQ for its latest
 * event id from this branch. When that event is absent from the local outbox, it places a hold on
 * the active branch identity, and while a hold stands it runs VerifyAsync. OverrideHoldAsync lets
 * a privileged user lift the hold with a reason. Reports that cannot reach HQ are kept under one
 * settings key until a later pass sends them.
 */
using BranoRel.Application.Features.BranchSync.RestoreCheck;
using BranoRel.Application.Features.BranchSync.Services;
using BranoRel.Domain.Entities.MultiBranch;
using BranoRel.Domain.Enums;
using BranoRel.Infrastructure.Identity;
using BranoRel.Persistence.Context;
using BranoRel.Persistence.Seed;
using Microsoft.EntityFrameworkCore;

namespace ElraTro.Desktop.SyncCenter.Services;

/// <summary>
/// Finds out whether this branch's database is missing changes HQ already has - the signature of a
/// restore from an old backup - and, if so, puts the data-entry screens on hold until it has
/// caught up.
/// </summary>
public sealed partial class RestoreVerificationService
{
    private const int PayloadBatch = 200;
    /// <summary>
    /// Settings key for the serialized report HQ has not yet received; saving null under it clears
    /// the entry.
    /// </summary>
    private const string PendingReportKey = "Restore.PendingReport";

    /// <summary>
    /// _store holds the sync center's own log and settings, while _erp opens short-lived ERP
    /// database contexts; each step below opens and disposes its own context.
    /// </summary>
    private readonly SyncCenterDatabase _store;
    private readonly ErpDatabase _erp;

    public RestoreVerificationService(SyncCenterDatabase store, ErpDatabase erp)
    {
        _store = store;
        _erp = erp;
    }

    public RestoreVerificationResult? LastResult { get; private set; }

    /// <summary>
    /// The first flag is false when the company has no active branch identity, so callers can tell
    /// "not enrolled" apart from "enrolled and not held".
    /// </summary>
    public async Task<BranchHoldState> GetHoldStateAsync(Guid localCompanyId, CancellationToken ct = default)
    {
        await using var db = _erp.Open();
        var identity = await db.BranchSyncIdentities.AsNoTracking()
            .FirstOrDefaultAsync(x => x.CompanyId == localCompanyId && x.IsActive, ct);
        return identity is null
            ? new BranchHoldState(false, false, null, null, null)
            : new BranchHoldState(true, identity.IntegrityHold, identity.IntegrityHoldReason, identity.IntegrityHoldSinceUtc, identity.IntegrityVerifiedAtUtc);
    }

    /// <summary>
    /// Places the hold when HQ's latest event from this branch is not in this database, and while
    /// the hold is on runs the full check. True when that check did not match.
    /// </summary>
    public async Task<bool> EnsureVerifiedAsync(HqClient hq, SyncCenterSettings settings, CancellationToken ct)
    {
        // The detector runs in its own context, which is disposed before the identity is read
        // again below.
        await using (var db = _erp.Open())
        {
            await BranchRestoreDetector.DetectAsync(db, ct);
        }

        // Pending reports go out before the watermark call. Failures there are swallowed, but the
        // watermark call is not wrapped, so an unreachable HQ throws out of this method.
        await SendPendingReportAsync(hq, settings, ct);

        var watermark = await hq.GetRestoreWatermarkAsync(settings.BranchId, ct);

        await using (var open = _erp.Open())
        {
            var identity = await open.BranchSyncIdentities.FirstOrDefaultAsync(
                i => i.CompanyId == settings.LocalCompanyId && i.IsActive, ct);
            if (identity is null)
            {
                return false;
            }

            // Compares only when no hold is on and HQ's latest id differs from the one last noted.
            // Example: noted E1, HQ reports E2. If E2 is in the local outbox, the noted id moves
            // to E2; otherwise the hold is placed. An unchanged id skips the outbox query.
            if (!identity.IntegrityHold && watermark.LatestEventId is { } latest && identity.VerifiedHqEventId != latest)
            {
                var known = await open.SyncOutboxEvents.AsNoTracking().AnyAsync(e => e.Id == latest, ct);
                if (known)
                {
                    identity.NoteHqWatermark(latest);
                }
                else
                {
                    // The time is shown in local time; when HQ gives no receive time, the
                    // parentheses hold an empty date.
                    identity.PlaceHold($"HQ holds changes from this branch that are not in this database (HQ last received one on {watermark.LatestReceivedAtUtc?.ToLocalTime():dd-MMM-yyyy HH:mm}). " +
                                       "This happens when the database was restored from an older backup.", DateTimeOffset.UtcNow);
                    await _store.LogAsync("Warning", "Restore check: HQ has changes from this branch that this database does not have - data entry paused until they are downloaded.", ct);
                }
                // Persists either the moved watermark or the new hold.
                await open.SaveChangesAsync(ct);
            }

            // The hold may come from this pass or an earlier one; either way the full check runs
            // below.
            if (!identity.IntegrityHold)
            {
                return false;
            }
        }

        // The progress messages go to a sink nobody reads; the method returns true when the check
        // did not match.
        var result = await VerifyAsync(hq, settings, trigger: "Automatic check after the hold was placed", new Progress<string>(), ct);
        return !result.Matched;
    }

    /// <summary>
    /// Unblocks data entry without the check. Owner or Administrator only, needs a reason, and it
    /// is written into the integrity log and reported to HQ - it never silently disappears.
    /// </summary>
    public async Task<string> OverrideHoldAsync(SyncCenterSettings settings, string email, string password, string reason, HqClient? hq, CancellationToken ct = default)
    {
        // Length counts after trimming, so "  too short " with nine visible characters is refused.
        if (string.IsNullOrWhiteSpace(reason) || reason.Trim().Length < 10)
        {
            throw new InvalidOperationException("Give the reason (at least 10 characters) - it is recorded and reported to HQ.");
        }

        await using var open = _erp.Open();

        // Upper-invariant matches the stored NormalizedEmail; a null e-mail becomes empty and
        // finds no user.
        var normalized = (email ?? string.Empty).Trim().ToUpperInvariant();
        var user = await open.Users.AsNoTracking().FirstOrDefaultAsync(u => u.NormalizedEmail == normalized && u.IsActive, ct);
        // An unknown user and a wrong password get the same message.
        if (user is null || !new BcryptPasswordHasher().Verify(password ?? string.Empty, user.PasswordHash))
        {
            throw new InvalidOperationException("The e-mail or password is not correct.");
        }

        var roles = await (from ur in open.UserRoles
                           join r in open.Roles on ur.RoleId equals r.Id
                           where ur.UserId == user.Id
                           select r.Name).ToListAsync(ct);

        // Any one of the three role names is enough; names must match exactly.
        if (!roles.Any(n => n is "Owner" or "Administrator" or "Branch Administrator"))
        {
            throw new InvalidOperationException("Only the Owner or an Administrator can allow work to continue without the check.");
        }

        var identity = await open.BranchSyncIdentities.FirstOrDefaultAsync(i => i.CompanyId == settings.LocalCompanyId && i.IsActive, ct)
            ?? throw new InvalidOperationException("This company is not enrolled as a branch.");

        // Credentials and role are checked first, so a wrong password still throws even when
        // nothing is on hold.
        if (!identity.IntegrityHold)
        {
            return "Data entry is not on hold.";
        }

        var note = $"Data entry allowed WITHOUT verification by {user.FullName} ({user.Email}): {reason.Trim()}";

        // Read before ReleaseHold runs, so the report carries the hold's reason as it stood.
        var findings = identity.IntegrityHoldReason;
        // Defaults to the last verified HQ event. When HQ answers, it is replaced by HQ's current
        // latest id; a failed call keeps the stored one.
        var watermark = identity.VerifiedHqEventId;
        if (hq is not null)
        {
            try
            {
                watermark = (await hq.GetRestoreWatermarkAsync(settings.BranchId, ct)).LatestEventId;
            }
            catch { /* no link - the check will finish later and move the watermark then */ }
        }

        // A missing local stamp is recorded as "unknown".
        var localStamp = (await BranchRestoreDetector.ReadStampAsync(open, ct)).Item1;
        identity.ReleaseHold(localStamp ?? "unknown", watermark, DateTimeOffset.UtcNow);
        await open.SaveChangesAsync(ct);
        await _store.LogAsync("Warning", "Restore check: " + note, ct);

        // No check ran, so start and end times are equal and every count is zero.
        var report = new RestoreCheckReportRequest(
            Environment.MachineName, findings, DateTimeOffset.UtcNow, DateTimeOffset.UtcNow,
            Outcome: "Overridden", 0, 0, 0, 0, 0, 0, 0, 0, 0, note);

        if (hq is not null)
        {
            await ReportAsync(hq, settings, report, ct);
        }
        else
        {
            // Without an HQ client, the report is parked directly and replaces any report already
            // pending.
            await _store.SaveSettingsAsync(new Dictionary<string, string?> { [PendingReportKey] = SyncJson.Serialize(report) }, ct);
        }

        return "Data entry is open again WITHOUT verification. The check with HQ still runs by itself as soon as HQ can be reached.";
    }

    // -- helpers ---------------------------------------------------------------------------------

    private async Task<(Dictionary<Guid, LocalVoucherState>, HashSet<Guid>, Dictionary<Guid, DateTimeOffset>)> ReadLocalAsync(Guid companyId, Guid branchId, IEnumerable<Guid> hqIds, CancellationToken ct)
    {
        await using var db = _erp.Open();

        var all = hqIds.ToHashSet();

        // Loads id and deletion flag for every voucher of this branch, soft-deleted ones included.
        var query = await db.Vouchers
            .IgnoreQueryFilters()
            .AsNoTracking()
            .Where(v => v.CompanyId == companyId && v.BranchId == branchId)
            .Select(v => new { v.Id, v.IsDeleted })
            .ToListAsync(ct);

        // HQ ids not found among the branch's vouchers are looked up company-wide in chunks of
        // 1000, so each Contains list stays bounded. Example: 2500 ids make three queries of 1000,
        // 1000 and 500.
        var ids = all.Where(id => !query.Exists(q => q.Id == id)).ToList();
        foreach (var chunk in ids.Chunk(1000))
        {
            var list = chunk.ToList();
            query.AddRange(await db.Vouchers.IgnoreQueryFilters().AsNoTracking()
                .Where(v => v.CompanyId == companyId && list.Contains(v.Id))
                .Select(v => new { v.Id, v.IsDeleted })
                .ToListAsync(ct));
        }

        var live = query.Where(q => !q.IsDeleted).Select(q => q.Id).ToList();
        // Payloads are built only for live vouchers.
        var payloads = await SyncVoucherPayloadBuilder.BuildManyAsync(db, companyId, live, ct);

        var states = new Dictionary<Guid, LocalVoucherState>();
        foreach (var row in query)
        {
            // A live voucher for which no payload came back is recorded as deleted, with no date,
            // zero total and no fingerprint.
            if (!row.IsDeleted && payloads.TryGetValue(row.Id, out var payload))
            {
                states[row.Id] = new LocalVoucherState(
                    row.Id, IsDeleted: false, payload.VoucherDate,
                    $"{payload.VoucherTypeName} {payload.VoucherNumber}".Trim(),
                    VoucherFingerprint.DebitTotal(payload), VoucherFingerprint.Compute(payload));
            }
            else
            {
                // The label uses the first eight characters of the voucher id.
                states[row.Id] = new LocalVoucherState(row.Id, IsDeleted: true, null, $"Voucher {row.Id.ToString()[..8]}", 0m, null);
            }
        }

        var events = await db.SyncOutboxEvents.AsNoTracking()
            .Where(e => e.CompanyId == companyId)
            .Select(e => new { e.Id, e.EntityId, e.Status, e.CreatedAtUtc })
            .ToListAsync(ct);

        // Returns the voucher states, every local outbox event id, and, per entity, the newest
        // creation time among events that did not fail.
        return (states,
            events.Select(e => e.Id).ToHashSet(),
            events.Where(e => e.Status != SyncEventStatus.Failed)
                  .GroupBy(e => e.EntityId)
                  .ToDictionary(g => g.Key, g => g.Max(e => e.CreatedAtUtc)));
    }

    /// <summary>
    /// Reads the idempotency key of a voucher by id, soft-deleted vouchers included.
    /// </summary>
    private static async Task<Guid> KeyOfAsync(ApplicationDbContext db, Guid voucherId, CancellationToken ct)
    {
        return await db.Vouchers.IgnoreQueryFilters().AsNoTracking()
            .Where(v => v.Id == voucherId)
            .Select(v => v.IdempotencyKey)
            .FirstOrDefaultAsync(ct);
    }

    private async Task ReportAsync(HqClient hq, SyncCenterSettings settings, RestoreCheckReportRequest request, CancellationToken ct)
    {
        try
        {
            // On failure the report is parked instead of lost; cancellation is not caught and
            // propagates.
            await hq.ReportRestoreCheckAsync(settings.BranchId, request, ct);
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            // Keep it - the next sync that gets a connection sends it.
            await _store.SaveSettingsAsync(new Dictionary<string, string?> { [PendingReportKey] = SyncJson.Serialize(request) }, CancellationToken.None);
            // CancellationToken.None lets parking and logging finish even after the caller
            // cancels; the innermost exception gives the most specific message.
            await _store.LogAsync("Warning", "Restore check result could not be sent to HQ yet (it is sent with the next sync): " + Root(ex).Message, CancellationToken.None);
        }
    }

    private async Task SendPendingReportAsync(HqClient hq, SyncCenterSettings settings, CancellationToken ct)
    {
        var json = (await _store.GetSettingsAsync(ct)).GetValueOrDefault(PendingReportKey);
        if (string.IsNullOrEmpty(json))
        {
            return;
        }

        RestoreCheckReportRequest? request = null;
        try
        {
            request = SyncJson.Deserialize<RestoreCheckReportRequest>(json);
        }
        catch
        {
            // unreadable - drop it rather than retrying forever
        }

        // Empty or unreadable JSON clears the key so later passes stop retrying it.
        if (request is null)
        {
            await _store.SaveSettingsAsync(new Dictionary<string, string?> { [PendingReportKey] = null }, ct);
            return;
        }

        // The key is cleared only after HQ accepts the report. Access-denied and cancellation
        // propagate to the caller, while other errors leave the report for the next pass.
        try
        {
            await hq.ReportRestoreCheckAsync(settings.BranchId, request, ct);
            await _store.SaveSettingsAsync(new Dictionary<string, string?> { [PendingReportKey] = null }, ct);
        }
        catch (Exception ex) when (ex is not OperationCanceledException and not HqAccessDeniedException)
        {
            // HQ is still unreachable; keep it for the next pass
        }
    }

    private static async Task<string> WriteReportAsync(string? branchCode, string text)
    {
        // Only letters and digits of the branch code are kept; "BR-01" becomes "BR01", and a null
        // code becomes "branch".
        var fileName = $"restore-check-{new string((branchCode ?? "branch").Where(char.IsLetterOrDigit).ToArray())}-{DateTime.Now:yyyyMMdd_HHmmss}.txt";
        try
        {
            var folder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "BranoRel", "Recovery");
            Directory.CreateDirectory(folder);
            var path = Path.Combine(folder, fileName);
            await File.WriteAllTextAsync(path, text);
            return path;
        }
        catch
        {
            // If the shared data folder cannot be created or written, the report goes to the
            // user's temp folder instead; this second write is not guarded.
            var path = Path.Combine(Path.GetTempPath(), fileName);
            await File.WriteAllTextAsync(path, text);
            return path;
        }
    }

    private static Exception Root(Exception ex)
    {
        // Walks to the innermost exception.
        while (ex.InnerException is not null)
        {
            ex = ex.InnerException;
        }

        return ex;
    }
}
