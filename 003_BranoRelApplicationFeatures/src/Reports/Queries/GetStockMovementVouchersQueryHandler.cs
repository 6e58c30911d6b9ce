/*
 * Builds a per-voucher report of one stock item's inward or outward movement for a company over a
 * date range, optionally limited to vouchers that touch a chosen ledger or the ledgers of an
 * account group. Handle first loads the stock item, then resolves the ledger filter, queries
 * posted vouchers containing the item, and sums each voucher's matching item lines with the
 * direction helpers on GetStockMovementQueryHandler. It also picks a counterparty ledger name per
 * row and totals the rows.
 */
using BranoRel.Application.Common.Interfaces;
using BranoRel.Application.Features.Reports.Common;
using BranoRel.Application.Features.Reports.Dtos;
using BranoRel.Domain.Enums;
using BranoRel.Shared.Exceptions;
using MediatR;
using Microsoft.EntityFrameworkCore;

namespace BranoRel.Application.Features.Reports.Queries;

public class GetStockMovementVouchersQueryHandler : IRequestHandler<GetStockMovementVouchersQuery, StockMovementVouchersDto>
{
    private readonly IApplicationDbContext _db;

    public GetStockMovementVouchersQueryHandler(IApplicationDbContext db) { _db = db; }

    public async Task<StockMovementVouchersDto> Handle(GetStockMovementVouchersQuery request, CancellationToken cancellationToken)
    {
        // A missing item or one belonging to another company both end in NotFoundException, before
        // any voucher is read.
        var stock = await _db.StockItems.AsNoTracking().Include(s => s.Unit)
            .FirstOrDefaultAsync(s => s.Id == request.StockItemId && s.CompanyId == request.CompanyId, cancellationToken)
            ?? throw new NotFoundException(nameof(Domain.Entities.Inventory.StockItem), request.StockItemId);

        // Resolve target ledger set.
        HashSet<Guid>? targetLedgerIds = null;
        // LedgerId wins over AccountGroupId; when neither is given, targetLedgerIds stays null and
        // no ledger filter is applied.
        if (request.LedgerId.HasValue)
        {
            targetLedgerIds = [request.LedgerId.Value];
        }
        else if (request.AccountGroupId.HasValue)
        {
            // All company groups are loaded into memory so GroupHierarchyHelper can work out the
            // id set from the requested group without further queries.
            var allGroups = await _db.AccountGroups.AsNoTracking().Where(g => g.CompanyId == request.CompanyId).ToListAsync(cancellationToken);
            var groupIdsToMatch = GroupHierarchyHelper.AccountGroupAndDescendants(allGroups, request.AccountGroupId.Value);
            var all = await _db.Ledgers.AsNoTracking().Where(l => l.CompanyId == request.CompanyId && groupIdsToMatch.Contains(l.AccountGroupId)).Select(l => l.Id).ToListAsync(cancellationToken);
            // If no ledger matches, the set is empty rather than null, so the filter below
            // excludes every voucher and the report comes back with no rows.
            targetLedgerIds = all.ToHashSet();
        }

        // Split query keeps the Lines and ItemLines collection includes from multiplying into one
        // wide joined result.
        var query = _db.Vouchers.AsNoTracking().AsSplitQuery()
            .Include(v => v.Lines).ThenInclude(l => l.Ledger).Include(v => v.ItemLines).Include(v => v.VoucherType)
            .Where(v => v.CompanyId == request.CompanyId && v.Status == VoucherStatus.Posted
                && v.VoucherDate >= request.FromDate && v.VoucherDate <= request.ToDate
                && v.ItemLines.Any(il => il.StockItemId == request.StockItemId));
        if (targetLedgerIds != null)
            query = query.Where(v => v.Lines.Any(l => targetLedgerIds.Contains(l.LedgerId)));

        var vouchers = await query
            .OrderBy(v => v.VoucherDate).ThenBy(v => v.VoucherNumber)
            .ToListAsync(cancellationToken);

        var rows = new List<StockMovementVoucherLineDto>();
        foreach (var v in vouchers)
        {
            // The voucher category, together with each line's IsInward flag, decides how much of
            // the line counts toward the requested direction.
            var sign = v.VoucherType.Category;
            var matchingIls = v.ItemLines.Where(il => il.StockItemId == request.StockItemId).ToList();
            decimal totalQty = 0, totalAmount = 0;
            foreach (var il in matchingIls)
            {
                totalQty += request.IsInward ? GetStockMovementQueryHandler.GetInwardQuantity(sign, il.IsInward, il.Quantity) : GetStockMovementQueryHandler.GetOutwardQuantity(sign, il.IsInward, il.Quantity);
                totalAmount += request.IsInward ? GetStockMovementQueryHandler.GetInwardAmount(sign, il.IsInward, il.Amount, il.Quantity, il.Rate) : GetStockMovementQueryHandler.GetOutwardAmount(sign, il.IsInward, il.Amount, il.Quantity, il.Rate);
            }
            // Vouchers contributing nothing in the requested direction are dropped.
            if (totalQty == 0 && totalAmount == 0) continue;

            // Pick "other side" ledger: for sales → debit side customer; for purchases → credit side supplier; default first line.
            var otherLine = sign switch
            {
                Domain.Enums.VoucherCategory.Sales or Domain.Enums.VoucherCategory.DeliveryNote => v.Lines.FirstOrDefault(l => l.Side == BalanceType.Debit), // party is debtor (debit)
                Domain.Enums.VoucherCategory.Purchase => v.Lines.FirstOrDefault(l => l.Side == BalanceType.Credit), // party is creditor
                Domain.Enums.VoucherCategory.CreditNote => v.Lines.FirstOrDefault(l => l.Side == BalanceType.Credit),
                Domain.Enums.VoucherCategory.DebitNote => v.Lines.FirstOrDefault(l => l.Side == BalanceType.Debit),
                _ => v.Lines.FirstOrDefault()
            };

            // Weighted average rate, e.g. 10 units totalling 1250 give 125; with zero quantity it
            // falls back to the first matching line's Rate, or 0.
            var rate = totalQty != 0 ? totalAmount / totalQty : (matchingIls.FirstOrDefault()?.Rate ?? 0);

            rows.Add(new StockMovementVoucherLineDto(
                v.Id, v.VoucherDate, v.VoucherNumber, v.VoucherType.Name, otherLine?.Ledger?.Name, v.Narration,
                totalQty, Math.Round(rate, 2, MidpointRounding.AwayFromZero), Math.Round(totalAmount, 2, MidpointRounding.AwayFromZero)));
        }

        // Totals add the already rounded row amounts, so they match the listed rows; quantities
        // are unrounded.
        return new StockMovementVouchersDto(
            request.FromDate, request.ToDate, request.StockItemId, stock.Name, stock.Unit?.Symbol, request.IsInward, rows,
            rows.Sum(r => r.Quantity), rows.Sum(r => r.Amount));
    }
}
