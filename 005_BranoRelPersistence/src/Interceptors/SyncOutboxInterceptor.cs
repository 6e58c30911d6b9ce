using System.Security.Cryptography;
using System.Text;
using BranoRel.Domain.Entities.Accounting;
using BranoRel.Domain.Entities.Compliance;
using BranoRel.Domain.Entities.MultiBranch;
using BranoRel.Domain.Enums;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Diagnostics;

namespace BranoRel.Persistence.Interceptors;

/// <summary>
/// Runs before every save and adds outbox rows to that same save, so voucher changes and their sync
/// events commit together or not at all.
/// </summary>
public class SyncOutboxInterceptor : SaveChangesInterceptor
{
    /// <summary>
    /// Every event carries this fixed payload; the receiving side must re-read the voucher itself
    /// rather than rely on the payload.
    /// </summary>
    private const string EmptyPayload = "{}";

    // The checksum is fixed for this constant.
    private static readonly string EmptyPayloadChecksum = Convert.ToHexString(
        SHA256.HashData(Encoding.UTF8.GetBytes(EmptyPayload))).ToLowerInvariant();

    public override InterceptionResult<int> SavingChanges(DbContextEventData eventData, InterceptionResult<int> result)
    {
        if (eventData.Context is not null)
        {
            Capture(eventData.Context);
        }

        return base.SavingChanges(eventData, result);
    }

    public override ValueTask<InterceptionResult<int>> SavingChangesAsync(
        DbContextEventData eventData,
        InterceptionResult<int> result,
        CancellationToken cancellationToken = default)
    {
        if (eventData.Context is not null)
        {
            Capture(eventData.Context);
        }

        return base.SavingChangesAsync(eventData, result, cancellationToken);
    }

    private static void Capture(DbContext context)
    {
        // 1) Collect the Voucher ids that changed: the voucher itself, its lines, its item lines and its
        //    e-invoice / e-way bill compliance records.
        // For a Voucher: its company + whether this save deletes it (a soft-delete = UPDATE with
        // IsDeleted=true, or a hard Delete).
        var changedVouchers = new Dictionary<Guid, (Guid? CompanyId, bool Deleted, Voucher? Voucher)>();
        foreach (var e in context.ChangeTracker.Entries<Voucher>())
        {
            if (e.State is EntityState.Added or EntityState.Modified or EntityState.Deleted)
            {
                // Indexer overwrite lets a Voucher entry replace a placeholder added earlier,
                // though vouchers are scanned first here; a modified voucher with IsDeleted
                // already true still counts as a delete.
                changedVouchers[e.Entity.Id] = (e.Entity.CompanyId,
                    e.State == EntityState.Deleted || e.Entity.IsDeleted, e.Entity);
            }
        }

        foreach (var e in context.ChangeTracker.Entries<VoucherLine>())
        {
            if (e.State is EntityState.Added or EntityState.Modified or EntityState.Deleted)
            {
                // Company unknown right here; resolved below from the parent voucher.
                changedVouchers.TryAdd(e.Entity.VoucherId, (null, false, null));
            }
        }

        foreach (var e in context.ChangeTracker.Entries<VoucherItemLine>())
        {
            if (e.State is EntityState.Added or EntityState.Modified or EntityState.Deleted)
            {
                // TryAdd keeps the voucher's own entry if present, so a line change never clears
                // its company, delete flag or entity.
                changedVouchers.TryAdd(e.Entity.VoucherId, (null, false, null));
            }
        }

        // Compliance records added or modified in this save are resolved to their voucher by the
        // record's own VoucherId and company. Deleted compliance entries are ignored.
        foreach (var e in context.ChangeTracker.Entries<EInvoiceRecord>())
        {
            if (e.State == EntityState.Added || e.State == EntityState.Modified)
            {
                // Compliance records supply their own CompanyId, so these never need the lookup
                // below.
                changedVouchers.TryAdd(e.Entity.VoucherId, (e.Entity.CompanyId, false, null));
            }
        }

        foreach (var e in context.ChangeTracker.Entries<EWayBillRecord>())
        {
            if (e.State == EntityState.Added || e.State == EntityState.Modified)
            {
                changedVouchers.TryAdd(e.Entity.VoucherId, (e.Entity.CompanyId, false, null));
            }
        }

        if (changedVouchers.Count == 0)
        {
            return;
        }

        // 2) Active sync identities (branch ↔ company). Sync not configured ⇒ nothing to do.
        List<BranchSyncIdentity> active;
        try
        {
            // Loaded untracked so the query does not add entities to the save being intercepted.
            active = context.Set<BranchSyncIdentity>().AsNoTracking().Where(i => i.IsActive).ToList();
        }
        catch (Exception)
        {
            // Any failure reading the table ends capture and lets the save proceed without outbox
            // events.
            return; // Sync table unavailable; skip silently.
        }

        if (active.Count == 0)
        {
            return;
        }

        // If a company has several active identities, only the first returned is used.
        var identityByCompany = active.GroupBy(i => i.CompanyId).ToDictionary(g => g.Key, g => g.First());

        // Vouchers whose company is not known yet (only a line changed): resolve the company from the
        // voucher itself, ignoring query filters.
        var unknown = changedVouchers.Where(c => c.Value.CompanyId is null).Select(c => c.Key).ToList();
        if (unknown.Count > 0)
        {
            // Query filters are ignored so soft-deleted vouchers still resolve to a company; ids
            // with no stored voucher stay unresolved and are dropped below.
            var resolved = context.Set<Voucher>().IgnoreQueryFilters().AsNoTracking()
                .Where(v => unknown.Contains(v.Id))
                .Select(v => new { v.Id, v.CompanyId })
                .ToList();
            foreach (var r in resolved)
            {
                // This replaces the entry with Deleted=false, so a line-only change always yields
                // an Upsert.
                changedVouchers[r.Id] = (r.CompanyId, false, null);
            }
        }

        // Keep only vouchers whose company has an active sync identity; all others are skipped.
        var relevant = changedVouchers.Where(c => c.Value.CompanyId is Guid cid && identityByCompany.ContainsKey(cid))
            .ToList();
        if (relevant.Count == 0)
        {
            return;
        }

        var ids = relevant.Select(c => c.Key).ToList();

        // 3) Vouchers that already have a pending or failed event, stored or added in this save — avoids duplicates.
        var alreadyPending = context.Set<SyncOutboxEvent>().AsNoTracking()
            .Where(e => ids.Contains(e.EntityId) && (e.Status == SyncEventStatus.Pending || e.Status == SyncEventStatus.Failed))
            .Select(e => e.EntityId)
            .ToHashSet();

        // Events already added in this save are not visible to the database query above, so they
        // are merged in here.
        foreach (var e in context.ChangeTracker.Entries<SyncOutboxEvent>().Where(e => e.State == EntityState.Added))
        {
            alreadyPending.Add(e.Entity.EntityId);
        }

        // 4) One SyncOutboxEvent per affected Voucher: empty payload + constant checksum, sequence from
        //    UtcTicks. The events are saved in the same SaveChanges.
        var localSequence = DateTimeOffset.UtcNow.UtcTicks;
        foreach (var (voucherId, (companyId, isDelete, voucher)) in relevant)
        {
            var id = identityByCompany[companyId!.Value];
            // Stamp the sync identity's branch onto vouchers that have none yet, so the export carries
            // a BranchId.
            if (voucher is not null && voucher.BranchId is null && context.Entry(voucher).State != EntityState.Deleted)
            {
                // Branch stamping happens before the duplicate check, so it applies even when no
                // new event is added.
                voucher.SetBranchId(id.BranchId);
            }

            // Already has a pending event: skip.
            if (alreadyPending.Contains(voucherId))
            {
                continue;
            }

            context.Set<SyncOutboxEvent>().Add(SyncOutboxEvent.Create(
                id.CompanyId, id.BranchId, localSequence++,
                "Voucher", voucherId,
                isDelete ? "Delete" : "Upsert",
                EmptyPayload, EmptyPayloadChecksum));
        }
    }
}
