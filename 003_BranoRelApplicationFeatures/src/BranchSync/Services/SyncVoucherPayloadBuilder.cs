using BranoRel.Application.Common.Interfaces;
using BranoRel.Domain.Entities.Compliance;
using BranoRel.Domain.Enums;
using Microsoft.EntityFrameworkCore;

namespace BranoRel.Application.Features.BranchSync.Services;

/// <summary>
/// Builds the wire payload that the <b>issuing</b> branch attaches to an outbox
/// row when it syncs a voucher.
///
/// <para>The payload is denormalised (see <see cref="SyncVoucherPayload"/>):
/// ledgers travel by name and group name, stock items by name, part number,
/// unit symbol, HSN code and GST rate, so the receiving branch can resolve
/// them against its own masters.</para>
///
/// <para><b>IRN / e-way-bill bundling.</b> When a voucher already carries a
/// confirmed IRN or a generated e-way bill, that statutory state rides inside
/// the voucher's own payload rather than as a standalone record row.</para>
/// </summary>
public static class SyncVoucherPayloadBuilder
{
    /// <summary>Builds the full payload for one voucher, or null when it is not
    /// found.</summary>
    public static async Task<SyncVoucherPayload?> BuildAsync(
        IApplicationDbContext db,
        Guid companyId,
        Guid voucherId,
        CancellationToken ct)
    {
        // Query filters are ignored so a soft-deleted voucher is still found and its deletion
        // travels to peers through IsDeleted; the company check keeps another company's voucher
        // from being returned.
        var voucher = await db.Vouchers.AsNoTracking().IgnoreQueryFilters()
            .Include(v => v.VoucherType)
            .FirstOrDefaultAsync(v => v.Id == voucherId && v.CompanyId == companyId, ct);
        if (voucher is null) return null;

        // Ledger and group names are sent instead of ids so the receiving branch can resolve them
        // against its own masters.
        var lines = await db.VoucherLines.AsNoTracking().IgnoreQueryFilters()
            .Where(l => l.VoucherId == voucherId)
            .Select(l => new
            {
                LedgerName = l.Ledger.Name,
                GroupName  = l.Ledger.AccountGroup != null ? l.Ledger.AccountGroup.Name : null,
                l.Side, l.Amount, l.Narration,
            })
            .ToListAsync(ct);

        var itemLines = await db.VoucherItemLines.AsNoTracking().IgnoreQueryFilters()
            .Where(l => l.VoucherId == voucherId)
            .Select(l => new
            {
                ItemName      = l.StockItem.Name,
                PartNumber    = l.StockItem.PartNumber,
                UnitSymbol    = l.StockItem.Unit != null ? l.StockItem.Unit.Symbol : null,
                l.StockItem.HsnCode,
                l.StockItem.GstRatePercent,
                l.Quantity, l.Rate, l.Amount, l.IsInward, l.Narration,
            })
            .ToListAsync(ct);

        // A party ledger id that no longer resolves yields a null name, not a failure.
        var partyLedgerName = voucher.PartyLedgerId is { } partyId
            ? await db.Ledgers.AsNoTracking().IgnoreQueryFilters()
                .Where(l => l.Id == partyId)
                .Select(l => l.Name)
                .FirstOrDefaultAsync(ct)
            : null;

        // The single-voucher path reuses the batch statutory query with a one-element id list so
        // both paths produce the same statutory state.
        var statutory = await StatutoryAsync(db, new[] { voucher.Id }, ct);

        // Schema is fixed at 2 in both builders; a change to the payload shape must change both.
        return new SyncVoucherPayload
        {
            Statutory      = Merge(statutory.GetValueOrDefault(voucher.Id),
                                   voucher.Irn, voucher.IrnAckNo, voucher.IrnAckDate, voucher.IrnQrCode),
            Schema          = 2,
            VoucherId       = voucher.Id,
            IdempotencyKey  = voucher.IdempotencyKey,
            VoucherNumber   = voucher.VoucherNumber,
            VoucherDate     = voucher.VoucherDate,
            VoucherTypeName = voucher.VoucherType?.Name ?? string.Empty,
            Category        = voucher.VoucherType?.Category ?? default,
            Status          = voucher.Status,
            IsDeleted       = voucher.IsDeleted,
            ReferenceNumber = voucher.ReferenceNumber,
            Narration       = voucher.Narration,
            PartyLedgerName = partyLedgerName,
            Party = new SyncPartyDetails(voucher.BuyerName, voucher.BuyerAddress,
                voucher.BuyerState, voucher.BuyerGstin, voucher.ShipToSameAsBuyer,
                voucher.ConsigneeName, voucher.ConsigneeAddress, voucher.ConsigneeState,
                voucher.ConsigneeGstin, voucher.BuyerPincode, voucher.BuyerPhoneNumber,
                voucher.ConsigneePincode, voucher.ConsigneePhoneNumber),
            Lines = lines
                .Select(l => new SyncLedgerLine(l.LedgerName, l.GroupName, l.Side, l.Amount, l.Narration))
                .ToList(),
            ItemLines = itemLines
                .Select(l => new SyncItemLine(l.ItemName, l.PartNumber, l.UnitSymbol,
                    l.HsnCode, l.GstRatePercent, l.Quantity, l.Rate, l.Amount,
                    l.IsInward, l.Narration))
                .ToList(),
        };
    }

    /// <summary>
    /// Batch builder for a whole set of vouchers: each chunk of ids is loaded
    /// with one query per table instead of one set of queries per voucher.
    /// Returns a dictionary keyed by voucher id; a voucher that is no longer
    /// found is simply absent from the result.
    /// </summary>
    public static async Task<Dictionary<Guid, SyncVoucherPayload>> BuildManyAsync(
        IApplicationDbContext db,
        Guid companyId,
        IReadOnlyCollection<Guid> voucherIds,
        CancellationToken ct)
    {
        // Capacity is sized to the requested count, which may exceed the number of vouchers
        // actually found.
        var result = new Dictionary<Guid, SyncVoucherPayload>(voucherIds.Count);
        if (voucherIds.Count is 0) return result;

        // Chunk to stay within the provider's practical parameter-count limit
        // for WHERE-IN lists.
        const int chunkSize = 500;
        // Distinct stops a repeated id from being loaded twice; with chunks of 500, 1,200 ids
        // become three round trips of 500, 500 and 200.
        foreach (var chunk in voucherIds.Distinct().Chunk(chunkSize))
        {
            var ids = chunk.ToList();

            var vouchers = await db.Vouchers.AsNoTracking().IgnoreQueryFilters()
                .Include(v => v.VoucherType)
                .Where(v => v.CompanyId == companyId && ids.Contains(v.Id))
                .ToListAsync(ct);
            // When no voucher in the chunk belongs to this company, the line, party and statutory
            // queries are skipped. Ids of other companies are filtered out here, and line queries
            // below match only by voucher id, so stray lines for those ids are loaded but never
            // read.
            if (vouchers.Count is 0) continue;

            var accountingLines = await db.VoucherLines.AsNoTracking().IgnoreQueryFilters()
                .Where(l => ids.Contains(l.VoucherId))
                .Select(l => new
                {
                    l.VoucherId,
                    LedgerName = l.Ledger.Name,
                    GroupName  = l.Ledger.AccountGroup != null ? l.Ledger.AccountGroup.Name : null,
                    l.Side, l.Amount, l.Narration,
                })
                .ToListAsync(ct);
            // A lookup returns an empty sequence for a missing key, so a voucher with no ledger
            // lines gets an empty list rather than an exception.
            var linesByVoucher = accountingLines.ToLookup(l => l.VoucherId);

            var itemLinesRaw = await db.VoucherItemLines.AsNoTracking().IgnoreQueryFilters()
                .Where(l => ids.Contains(l.VoucherId))
                .Select(l => new
                {
                    l.VoucherId,
                    ItemName   = l.StockItem.Name,
                    PartNumber = l.StockItem.PartNumber,
                    UnitSymbol = l.StockItem.Unit != null ? l.StockItem.Unit.Symbol : null,
                    l.StockItem.HsnCode,
                    l.StockItem.GstRatePercent,
                    l.Quantity, l.Rate, l.Amount, l.IsInward, l.Narration,
                })
                .ToListAsync(ct);
            var itemLinesByVoucher = itemLinesRaw.ToLookup(l => l.VoucherId);

            var partyIds = vouchers
                .Where(v => v.PartyLedgerId.HasValue)
                .Select(v => v.PartyLedgerId!.Value)
                .Distinct()
                .ToList();
            // Skipping the query for an empty id list avoids a round trip; GetValueOrDefault below
            // then gives null for a party ledger that could not be found.
            var partyNames = partyIds.Count is 0
                ? new Dictionary<Guid, string>()
                : await db.Ledgers.AsNoTracking().IgnoreQueryFilters()
                    .Where(l => partyIds.Contains(l.Id))
                    .ToDictionaryAsync(l => l.Id, l => l.Name, ct);

            var statutory = await StatutoryAsync(db, ids, ct);

            foreach (var voucher in vouchers)
            {
                // Indexing by voucher id means each voucher is written once, since the chunks hold
                // distinct ids.
                result[voucher.Id] = new SyncVoucherPayload
                {
                    Statutory       = Merge(statutory.GetValueOrDefault(voucher.Id),
                                            voucher.Irn, voucher.IrnAckNo, voucher.IrnAckDate, voucher.IrnQrCode),
                    Schema          = 2,
                    VoucherId       = voucher.Id,
                    IdempotencyKey  = voucher.IdempotencyKey,
                    VoucherNumber   = voucher.VoucherNumber,
                    VoucherDate     = voucher.VoucherDate,
                    VoucherTypeName = voucher.VoucherType?.Name ?? string.Empty,
                    Category        = voucher.VoucherType?.Category ?? default,
                    Status          = voucher.Status,
                    IsDeleted       = voucher.IsDeleted,
                    ReferenceNumber = voucher.ReferenceNumber,
                    Narration       = voucher.Narration,
                    PartyLedgerName = voucher.PartyLedgerId is { } partyId
                        ? partyNames.GetValueOrDefault(partyId)
                        : null,
                    Party = new SyncPartyDetails(voucher.BuyerName, voucher.BuyerAddress,
                        voucher.BuyerState, voucher.BuyerGstin, voucher.ShipToSameAsBuyer,
                        voucher.ConsigneeName, voucher.ConsigneeAddress, voucher.ConsigneeState,
                        voucher.ConsigneeGstin, voucher.BuyerPincode, voucher.BuyerPhoneNumber,
                        voucher.ConsigneePincode, voucher.ConsigneePhoneNumber),
                    Lines = linesByVoucher[voucher.Id]
                        .Select(l => new SyncLedgerLine(l.LedgerName, l.GroupName, l.Side, l.Amount, l.Narration))
                        .ToList(),
                    ItemLines = itemLinesByVoucher[voucher.Id]
                        .Select(l => new SyncItemLine(l.ItemName, l.PartNumber, l.UnitSymbol,
                            l.HsnCode, l.GstRatePercent, l.Quantity, l.Rate, l.Amount,
                            l.IsInward, l.Narration))
                        .ToList(),
                };
            }
        }

        return result;
    }

    /// <summary>
    /// The statutory record state for each voucher in <paramref name="ids"/>:
    /// whether its e-invoice record was cancelled remotely, and the most
    /// recently generated <see cref="EWayBillRecord"/> that carries an
    /// <c>EwbNumber</c>. Vouchers with neither are absent from the result.
    /// </summary>
    private static async Task<Dictionary<Guid, SyncStatutoryDetails>> StatutoryAsync(
        IApplicationDbContext db, IReadOnlyCollection<Guid> ids, CancellationToken ct)
    {
        // A set is used because a voucher may have more than one cancelled e-invoice record; only
        // presence matters.
        var irnCancelled = (await db.EInvoiceRecords.AsNoTracking().IgnoreQueryFilters()
            .Where(r => ids.Contains(r.VoucherId)
                && r.Status == EInvoiceRecordStatus.Cancelled)
            .Select(r => r.VoucherId)
            .ToListAsync(ct))
            .ToHashSet();

        // Rows without an EwbNumber are dropped here, so a voucher whose only e-way-bill records
        // lack a number gets no e-way-bill state.
        var ewbs = await db.EWayBillRecords.AsNoTracking().IgnoreQueryFilters()
            .Where(r => ids.Contains(r.VoucherId) && r.EwbNumber != null)
            .Select(r => new
            {
                r.VoucherId, r.EwbNumber, r.EwbDate, r.ValidUpto, r.Status, r.GeneratedAtUtc,
            })
            .ToListAsync(ct);

        // Several e-way-bill rows can exist for one voucher; only the one with the latest
        // GeneratedAtUtc is sent. For example, rows generated at 10:00 and 14:00 yield the 14:00
        // row.
        var ewbsByVoucher = ewbs
            .GroupBy(r => r.VoucherId)
            .ToDictionary(
                g => g.Key,
                g => g.OrderByDescending(r => r.GeneratedAtUtc).First());

        var result = new Dictionary<Guid, SyncStatutoryDetails>();
        // Iterating the requested ids rather than the query results keeps the output limited to
        // this chunk; a voucher that has only a remote IRN cancellation still gets an entry with
        // null e-way-bill fields.
        foreach (var id in ids.Where(i => irnCancelled.Contains(i) || ewbsByVoucher.ContainsKey(i)))
        {
            var e = ewbsByVoucher.GetValueOrDefault(id);
            result[id] = new SyncStatutoryDetails(
                null,
                null,
                null,
                null,
                irnCancelled.Contains(id),
                e?.EwbNumber,
                e?.EwbDate,
                e?.ValidUpto,
                e is not null && e.Status == EWayBillRecordStatus.Cancelled);
        }

        return result;
    }

    /// <summary>
    /// Folds the voucher's own IRN columns into the already-loaded record
    /// state, returning null when the merged details are empty.
    /// </summary>
    private static SyncStatutoryDetails? Merge(
        SyncStatutoryDetails? records, string? irn, string? ackNo, DateOnly? ackDate, string? qr)
    {
        // The record-derived details always carry null IRN fields, so the voucher's own IRN
        // columns are the only source of Irn, IrnAckNo, IrnAckDate and IrnQrCode; the "with" copy
        // overwrites them and keeps the cancellation and e-way-bill fields.
        var merged = (records ?? new SyncStatutoryDetails(null, null, null, null, false, null, null, null, false))
            with { Irn = irn, IrnAckNo = ackNo, IrnAckDate = ackDate, IrnQrCode = qr };
        // Returning null rather than an empty details object lets a voucher with no IRN, no remote
        // cancellation and no e-way bill send no statutory section at all.
        return merged.IsEmpty ? null : merged;
    }
}
