using BranoRel.Application.Common.Interfaces;
using BranoRel.Application.Features.RecycleBin.Dtos;
using MediatR;
using BranoRel.Domain.Entities.Accounting;
using BranoRel.Domain.Entities.Compliance;
using BranoRel.Shared.Exceptions;
using Microsoft.EntityFrameworkCore;

namespace BranoRel.Application.Features.RecycleBin.Queries;

/// <summary>
/// Dependency-impact preview for one specific inventory-effecting voucher in
/// the recycle bin. Returns the live rows a restore would otherwise collide
/// with: live <see cref="Domain.Entities.Voucher"/>s that already consume
/// stock at one or more of this voucher's deleted lines' (Item, Godown)
/// pairs. Read-only — never mutates state.
/// </summary>
/// <param name="CompanyId">
/// Explicit company scope. Always caller-supplied; never derived from the
/// ambient context.
/// </param>
/// <param name="VoucherId">
/// Voucher whose restore impact is being previewed. Must be a soft-deleted
/// row in <paramref name="CompanyId"/>'s company — active vouchers are
/// never returned by this query.
/// </param>
public record GetVoucherRestoreImpactQuery(
    Guid CompanyId,
    Guid VoucherId) : IRequest<VoucherRestoreImpactDto>, ICompanyScopedRequest;

/// <summary>
/// Read-only impact analysis for one specific deleted voucher. It is computed fresh when the
/// user opens the restore confirmation dialog rather than stored at deletion time, so the
/// warnings always reflect the database's actual state NOW (e.g. if the ledger this voucher
/// posts to has been restored in the meantime, this correctly stops warning).
/// Nothing here performs or prevents the restore itself; the result only reports the warnings
/// and whether any of them is a blocking issue.
/// </summary>
public class GetVoucherRestoreImpactQueryHandler : IRequestHandler<GetVoucherRestoreImpactQuery, VoucherRestoreImpactDto>
{
    private readonly IApplicationDbContext _db;

    public GetVoucherRestoreImpactQueryHandler(IApplicationDbContext db)
    {
        _db = db;
    }

    /// <summary>
    /// This delegates to ComputeAsync so the MediatR path and direct callers run the same analysis.
    /// </summary>
    public async Task<VoucherRestoreImpactDto> Handle(GetVoucherRestoreImpactQuery request, CancellationToken cancellationToken)
        => await ComputeAsync(_db, request.CompanyId, request.VoucherId, cancellationToken);

    /// <summary>
    /// Static helper so other handlers can reuse the exact same impact analysis without
    /// having to new up this MediatR handler class directly.
    /// </summary>
    public static async Task<VoucherRestoreImpactDto> ComputeAsync(IApplicationDbContext db, Guid companyId, Guid voucherId, CancellationToken cancellationToken)
    {
        // IgnoreQueryFilters is needed because the target is soft-deleted and would otherwise be
        // filtered out. The company check stays explicit, so an id from another company gives
        // NotFound, not a leak.
        var voucher = await db.Vouchers.IgnoreQueryFilters().AsNoTracking()
            .FirstOrDefaultAsync(v => v.Id == voucherId && v.CompanyId == companyId, cancellationToken)
            ?? throw new NotFoundException(nameof(Voucher), voucherId);

        // Running the analysis on a live voucher would give meaningless warnings, so it is
        // rejected as a conflict.
        if (!voucher.IsDeleted)
            throw new BranoRel.Shared.Exceptions.ConflictException($"Voucher {voucher.VoucherNumber} is not in the Recycle Bin.");

        var warnings = new List<RestoreImpactWarningDto>();

        // a) Voucher-number uniqueness - a blocking condition the restore itself would
        //    otherwise only discover as a raw database error.
        var numberTaken = await db.Vouchers.AsNoTracking()
            .AnyAsync(v => v.CompanyId == companyId && v.VoucherTypeId == voucher.VoucherTypeId && v.VoucherNumber == voucher.VoucherNumber && v.Id != voucher.Id, cancellationToken);
        // This check keeps the global query filters, so only live vouchers count. Another deleted
        // voucher with the same number in the same type does not block.
        if (numberTaken)
        {
            warnings.Add(new RestoreImpactWarningDto(
                "Danger",
                $"Voucher number \"{voucher.VoucherNumber}\" is already in use by another voucher in this series. You must renumber or resolve that conflict before this voucher can be restored."));
        }

        // b) Ledger dependency - every distinct deleted ledger this voucher's own lines point at.
        var usedLedgerNames = await db.VoucherLines.AsNoTracking()
            .Where(l => l.VoucherId == voucher.Id)
            .Join(db.Ledgers.IgnoreQueryFilters().AsNoTracking(), l => l.LedgerId, led => led.Id, (l, led) => new { l, led })
            .Where(x => x.led.IsDeleted)
            .Select(x => x.led.Name)
            .Distinct()
            .ToListAsync(cancellationToken);

        // c) Stock item dependency - same rule, via this voucher's own item lines.
        var usedStockItemNames = await db.VoucherItemLines.AsNoTracking()
            .Where(i => i.VoucherId == voucher.Id)
            .Join(db.StockItems.IgnoreQueryFilters().AsNoTracking(), i => i.StockItemId, s => s.Id, (i, s) => new { i, s })
            .Where(x => x.s.IsDeleted)
            .Select(x => x.s.Name)
            .Distinct()
            .ToListAsync(cancellationToken);

        // d) VoucherType dependency - surfaced if the voucher's own type has also been deleted.
        var voucherTypeGone = await db.VoucherTypes.IgnoreQueryFilters().AsNoTracking()
            .AnyAsync(t => t.Id == voucher.VoucherTypeId && t.IsDeleted, cancellationToken);

        // Only the first five names are listed, to keep the message short. Blocking still depends
        // on the full count, so 8 deleted ledgers give 5 names and still block.
        if (usedLedgerNames.Count > 0)
            warnings.Add(new RestoreImpactWarningDto("Danger", "It posts to ledger(s) now in the Recycle Bin: " + string.Join(", ", usedLedgerNames.Take(5)) + ". Restore them first (Masters section of the Recycle Bin)."));
        if (usedStockItemNames.Count > 0)
            warnings.Add(new RestoreImpactWarningDto("Danger", "It carries item(s) now in the Recycle Bin: " + string.Join(", ", usedStockItemNames.Take(5)) + ". Restore them first."));
        // A deleted type blocks because the number-uniqueness rule above depends on a type that
        // still exists.
        if (voucherTypeGone)
            warnings.Add(new RestoreImpactWarningDto("Danger", "Its voucher type has been deleted. Restore or re-create the voucher type first."));

        // e) IRN - a voucher already reported to the e-Invoice portal gets a single warning.
        if (!string.IsNullOrWhiteSpace(voucher.Irn))
        {
            // This check reads only the voucher's own Irn field. Whitespace counts as no IRN, and
            // it queries no portal or other table.
            warnings.Add(new RestoreImpactWarningDto(
                "Danger",
                "This voucher already has a government e-Invoice IRN generated against it. It was reported to the GST e-Invoice portal before being deleted - restoring a document that has since been re-entered, re-invoiced, or reconciled differently for GST filing can create a mismatch that may attract a government notice. Verify with your GST consultant before restoring, and check this voucher's number/date/amount are not already reflected elsewhere in your filed returns."));
        }

        // e2) e-Way Bill - the latest record for this voucher. A Cancelled EWB record is
        //    deliberately NOT treated as an ongoing compliance risk; any other status is.
        var ewbRecord = await db.EWayBillRecords.AsNoTracking()
            .Where(e => e.VoucherId == voucher.Id)
            .OrderByDescending(e => e.GeneratedAtUtc)
            .FirstOrDefaultAsync(cancellationToken);

        // Only the most recent record by GeneratedAtUtc is judged. An older active record behind a
        // newer Cancelled one raises no warning.
        if (ewbRecord is not null && ewbRecord.Status != EWayBillRecordStatus.Cancelled)
        {
            // The EWB number is left out of the message when it is null, so records that never got
            // a number still describe their status.
            warnings.Add(new RestoreImpactWarningDto(
                "Danger",
                $"An e-Way Bill record exists for this voucher (Status: {ewbRecord.Status}{(ewbRecord.EwbNumber is null ? "" : $", E-Way Bill No. {ewbRecord.EwbNumber}")}). Restoring this voucher after goods movement/compliance may no longer match the transport document already filed with the government - review this e-Way Bill before restoring."));
        }

        // f) Always re-confirmed, regardless of anything above: restoring this voucher brings its
        //    amount back into ledger balances and outstanding bills with immediate effect.
        warnings.Add(new RestoreImpactWarningDto(
            "Warning",
            "Restoring this voucher will bring its amount back into ledger balances, outstanding bills, and every financial report (Trial Balance, P&L, Balance Sheet, Bills Payable/Receivable) with immediate effect. If any manual adjustment or replacement entry was made after this voucher was deleted, review it for double-counting."));

        // HasBlockingIssue is true for a taken number or a deleted ledger, stock item or voucher
        // type. The IRN and e-Way Bill warnings are "Danger" but never block, so a voucher with
        // only those can still be restored.
        return new VoucherRestoreImpactDto(
            voucher.Id,
            voucher.VoucherNumber,
            HasBlockingCollision: numberTaken || usedLedgerNames.Count > 0 || usedStockItemNames.Count > 0 || voucherTypeGone,
            warnings);
    }
}
