using BranoRel.Application.Common.Interfaces;
using BranoRel.Application.Features.TallyImport.Dtos;
using BranoRel.Domain.Enums;
using MediatR;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;

namespace BranoRel.Application.Features.TallyImport.Commands;

/// <summary>
/// Identifies every set of duplicate vouchers (same company, voucher type, date AND number) and — unless
/// this is a dry run — cancels every copy except the one that was created EARLIEST (matched by audit
/// <c>CreatedAtUtc</c>), which is kept as the record. Catches every non-cancelled duplicate alike.
/// Idempotent: cancelling a voucher only changes its <c>Status</c>, which removes it from this definition
/// of "duplicate" on the very next run.
/// </summary>
public class CleanupDuplicateTallyVouchersCommandHandler : IRequestHandler<CleanupDuplicateTallyVouchersCommand, DuplicateVoucherCleanupResultDto>
{
    // Caps the per-group detail rows returned so a pathological import can't produce a multi-MB payload;
    // the totals are always exact regardless of this cap.
    private const int MaxGroupsReturned = 100;
    private const int CancelBatchSize = 200;
    private readonly IApplicationDbContext _db;
    private readonly ILogger<CleanupDuplicateTallyVouchersCommandHandler> _logger;

    public CleanupDuplicateTallyVouchersCommandHandler(IApplicationDbContext db, ILogger<CleanupDuplicateTallyVouchersCommandHandler> logger)
    {
        _db = db;
        _logger = logger;
    }

    public async Task<DuplicateVoucherCleanupResultDto> Handle(CleanupDuplicateTallyVouchersCommand request, CancellationToken ct)
    {
        // Names are loaded once so each sample group can show a readable type without a query per
        // group.
        var voucherTypeNames = await _db.VoucherTypes.AsNoTracking()
            .Where(vt => vt.CompanyId == request.CompanyId)
            .ToDictionaryAsync(vt => vt.Id, vt => vt.Name, ct);

        // Pull the minimal identity/grouping columns for the whole company's non-cancelled voucher book.
        // This is a read-only select; the actual cancel round-trips happen below, saved in bounded batches.
        var candidates = await _db.Vouchers.AsNoTracking()
            .Where(v => v.CompanyId == request.CompanyId && v.Status != VoucherStatus.Cancelled)
            .Select(v => new { v.Id, v.VoucherTypeId, v.VoucherDate, v.VoucherNumber, v.CreatedAtUtc })
            .ToListAsync(ct);

        // Blank or whitespace numbers cannot identify a duplicate, so those vouchers are only
        // counted as skipped.
        var withNumbers = candidates.Where(v => !string.IsNullOrWhiteSpace(v.VoucherNumber)).ToList();
        var skipped = candidates.Count - withNumbers.Count;

        var duplicateGroups = withNumbers
            .GroupBy(v => (v.VoucherTypeId, v.VoucherDate, Number: v.VoucherNumber.Trim().ToUpperInvariant()))
            .Where(g => g.Count() > 1)
            .OrderBy(g => g.Key.VoucherDate)
            .ToList();

        var groups = new List<DuplicateVoucherGroupDto>();
        var allCancelIds = new List<Guid>();

        foreach (var g in duplicateGroups)
        {
            // The earliest CreatedAtUtc survives. OrderBy is stable, so on a tie the first copy in
            // query order is kept.
            var ordered = g.OrderBy(v => v.CreatedAtUtc).ToList();
            var keep = ordered[0];
            var toCancel = ordered.Skip(1).Select(v => v.Id).ToList();
            allCancelIds.AddRange(toCancel);

            // Only the sample rows are capped; allCancelIds still collects every group's extra
            // copies.
            if (groups.Count < MaxGroupsReturned)
                groups.Add(new DuplicateVoucherGroupDto(
                    voucherTypeNames.TryGetValue(g.Key.VoucherTypeId, out var tn) ? tn : "(unknown type)",
                    g.Key.VoucherDate,
                    g.First().VoucherNumber,
                    keep.Id,
                    toCancel));
        }

        var cancelled = 0;

        if (!request.DryRun && allCancelIds.Count > 0)
        {
            _logger.LogWarning(
                "Cancelling {Count} duplicate Tally-imported voucher(s) across {Groups} group(s) for company {CompanyId} (kept the earliest-created copy in each group).",
                allCancelIds.Count, duplicateGroups.Count, request.CompanyId);

            for (var i = 0; i < allCancelIds.Count; i++)
            {
                var voucher = await _db.Vouchers.FirstOrDefaultAsync(v => v.Id == allCancelIds[i], ct);
                // The entity is re-read and re-checked because the candidate list is an untracked
                // snapshot. A voucher deleted or cancelled since then is passed over and not
                // counted.
                if (voucher != null && voucher.Status != VoucherStatus.Cancelled)
                {
                    try
                    {
                        voucher.Cancel("Duplicate Tally import - automatically identified and cancelled by the duplicate-voucher cleanup tool (same voucher type, date and number as an earlier import).");
                        cancelled++;
                    }
                    catch (InvalidOperationException)
                    {
                    }
                }

                // Saves every 200 cancellations and once more at the last id, so 450 ids save
                // after 200, 400 and 450. Clearing the tracker after each save keeps memory
                // bounded across large cleanups.
                if ((i + 1) % CancelBatchSize == 0 || i == allCancelIds.Count - 1)
                {
                    await _db.SaveChangesAsync(ct);
                    _db.ChangeTracker.Clear();
                }
            }

            _logger.LogInformation("Duplicate voucher cleanup complete for company {CompanyId}: {Cancelled} voucher(s) cancelled.", request.CompanyId, cancelled);
        }

        return new DuplicateVoucherCleanupResultDto(
            request.DryRun,
            candidates.Count,
            duplicateGroups.Count,
            request.DryRun ? allCancelIds.Count : cancelled,
            groups,
            skipped);
    }
}
