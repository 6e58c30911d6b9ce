/*
 * Builds one item's stock picture across a company's active branches. The handler loads the item
 * and the active branches in name order. It then loads the dispatched inter-branch transfers and
 * the posted voucher lines for this item. Each branch's lines are replayed in date order through
 * StockValuationCalculator to get a running quantity, and in-transit amounts are keyed by
 * destination branch. Each branch row gets a sync-freshness label, and the rows are summed into
 * company totals.
 */
namespace BranoRel.Application.Features.Inventory.Queries;

using System;
using System.Threading;
using System.Threading.Tasks;
using System.Collections.Generic;
using System.Linq;
using MediatR;
using Microsoft.EntityFrameworkCore;

using BranoRel.Application.Common.Interfaces;
using BranoRel.Domain.Entities.Inventory;
using BranoRel.Domain.Entities.Accounting;
using BranoRel.Domain.Entities.MultiBranch;
using BranoRel.Domain.Enums;
using BranoRel.Shared.Exceptions;
using BranoRel.Application.Features.Reports.Common;
using BranoRel.Application.Features.InterBranchTransfers.Commands;



public class GetCrossBranchStockQueryHandler
    : IRequestHandler<GetCrossBranchStockQuery, CrossBranchItemStockDto>
{
    /// <summary>
    /// The handler reads from this database context and never saves through it.
    /// </summary>
    private readonly IApplicationDbContext _db;

    public GetCrossBranchStockQueryHandler(IApplicationDbContext db)
    {
        _db = db;
    }

    public async Task<CrossBranchItemStockDto> Handle(
        GetCrossBranchStockQuery request,
        CancellationToken cancellationToken)
    {
        // 1. Fetch stock item with Unit of Measure
        var item = await _db.StockItems
            .Include(s => s.Unit)
            .FirstOrDefaultAsync(s => s.CompanyId == request.CompanyId && s.Id == request.StockItemId, cancellationToken);

        // The lookup is scoped by company, so an item id that belongs to another company also ends
        // in a NotFoundException.
        if (item == null)
        {
            throw new NotFoundException(nameof(StockItem), request.StockItemId);
        }

        // 2. Fetch all active branches in the company
        var branches = await _db.Branches
            .Where(b => b.CompanyId == request.CompanyId && b.IsActive)
            .OrderBy(b => b.BranchName)
            .ToListAsync(cancellationToken);

        // 3. Compute stock in transit (Dispatched but not Received)
        // Mapping: DestinationBranchId -> SumQty
        var transitDispatches = await _db.InterBranchTransfers
            .AsNoTracking()
            .Where(t => t.CompanyId == request.CompanyId && t.Status == InterBranchTransferStatus.Dispatched)
            .Select(t => new { t.DestinationBranchId, t.ItemsJson })
            .ToListAsync(cancellationToken);

        // Only transfers still in Dispatched status count. For each one, this item's lines are
        // summed by RequestedQuantity and added to the destination branch's total, so transfers of
        // 5 and 3 to one branch give 8.
        var inTransitByBranchId = new Dictionary<Guid, decimal>();
        foreach (var d in transitDispatches)
        {
            var lines = InterBranchTransferMapping.Lines(d.ItemsJson);
            var qty = lines
                .Where(l => l.StockItemId == request.StockItemId)
                .Sum(l => l.RequestedQuantity);

            // A transfer with no line for this item adds no key, so that branch reads as zero in
            // transit later.
            if (qty != 0m)
            {
                inTransitByBranchId[d.DestinationBranchId] = inTransitByBranchId.GetValueOrDefault(d.DestinationBranchId) + qty;
            }
        }

        // 4. Fetch all posted vouchers and item lines for this company to group movements by branch
        var movements = await _db.Vouchers
            .AsNoTracking()
            .Where(v => v.CompanyId == request.CompanyId && v.Status == VoucherStatus.Posted)
            .SelectMany(v => v.ItemLines
                .Where(il => il.StockItemId == request.StockItemId)
                .Select(il => new
                {
                    BranchId = v.BranchId,
                    v.VoucherDate,
                    v.CreatedAtUtc,
                    Category = v.VoucherType.Category,
                    il.Quantity,
                    il.Rate,
                    il.Amount,
                    il.IsInward
                }))
            .ToListAsync(cancellationToken);

        // 5. Resolve defaults
        var headquartersBranch = branches.FirstOrDefault(b => b.IsHeadquarters);
        // If several branches are headquarters, the first by name is used. If none is, this is
        // null.
        var hqBranchId = headquartersBranch?.Id;

        // 6. Compute chronological stock balances per branch using StockValuationCalculator
        // Group movements by resolved branch ID (null maps to HQ branch)
        var movementsByBranch = movements
            .GroupBy(m => m.BranchId ?? hqBranchId ?? Guid.Empty);

        // Movements with no branch go to HQ. If there is no HQ either, they group under
        // Guid.Empty, which matches no branch row and so never reaches the output.
        var currentStockByBranch = new Dictionary<Guid, decimal>();

        // Only the HQ group starts from the item's opening quantity; every other branch starts at
        // zero.
        foreach (var group in movementsByBranch)
        {
            // For HQ branch (or null fallback), initialize with opening stock qty
            // For sub-branches, start with 0m.
            decimal currentQty = (hqBranchId.HasValue && group.Key == hqBranchId.Value)
                ? item.OpeningStockQty
                : 0m;
            // A running amount is needed because ApplyMovement updates quantity and amount
            // together by ref, but only the quantity is kept here.
            decimal currentAmount = 0m;

            // The running balance depends on order: movements are sorted by voucher date, and
            // creation time breaks ties within a day.
            var sortedMovements = group
                .OrderBy(m => m.VoucherDate)
                .ThenBy(m => m.CreatedAtUtc)
                .ToList();

            foreach (var movement in sortedMovements)
            {
                StockValuationCalculator.ApplyMovement(
                    ref currentQty,
                    ref currentAmount,
                    movement.Category,
                    movement.IsInward,
                    movement.Quantity,
                    movement.Amount,
                    movement.Rate,
                    item.PurchaseRate);
            }

            currentStockByBranch[group.Key] = currentQty;
        }

        // Ensure HQ branch is present even if it had no vouchers
        if (hqBranchId.HasValue)
        {
            var hqId = hqBranchId.Value;
            // An HQ with no voucher lines still holds the opening quantity, rather than reading as
            // zero when rows are built.
            if (!currentStockByBranch.ContainsKey(hqId))
            {
                currentStockByBranch[hqId] = item.OpeningStockQty;
            }
        }

        // 7. Build synthesized branch stock rows
        var now = DateTimeOffset.UtcNow;
        var syntheticsByBranchId = new List<BranchStockSummaryDto>();

        foreach (var branch in branches)
        {
            // Rows are built only for active branches, and a branch with no movements reads as
            // zero.
            var rawAvailable = currentStockByBranch.GetValueOrDefault(branch.Id);
            var inTransit = inTransitByBranchId.GetValueOrDefault(branch.Id);

            // A negative running balance stays in StockQuantity but shows as zero available, so a
            // raw -3 gives an AvailableQuantity of 0.
            var displayAvailable = Math.Max(0m, rawAvailable);

            // Derive freshness keys
            var isFresh = false;
            var freshnessLabel = "Realtime";

            // HQ counts as fresh whatever its sync time; every other branch is judged by the time
            // since LastSyncAtUtc.
            if (branch.IsHeadquarters)
            {
                isFresh = true;
                freshnessLabel = "HQ Realtime";
            }
            else if (!branch.LastSyncAtUtc.HasValue)
            {
                isFresh = false;
                freshnessLabel = "Never Synced";
            }
            else
            {
                // A sync time in the future gives a negative difference, which falls under the
                // 15-minute case and reads as fresh.
                var diff = now - branch.LastSyncAtUtc.Value;
                if (diff.TotalMinutes < 15)
                {
                    isFresh = true;
                    freshnessLabel = "Fresh (< 15m)";
                }
                else if (diff.TotalHours < 2)
                {
                    isFresh = true;
                    // Between 15 minutes and 2 hours the branch still counts as fresh; 47.6
                    // minutes rounds to "Sync 48m ago".
                    freshnessLabel = $"Sync {Math.Round(diff.TotalMinutes, MidpointRounding.AwayFromZero)}m ago";
                }
                else
                {
                    isFresh = false;
                    // From 2 hours on the row is stale; 3.5 hours rounds away from zero to "Stale
                    // (4h ago)".
                    freshnessLabel = $"Stale ({Math.Round(diff.TotalHours, MidpointRounding.AwayFromZero)}h ago)";
                }
            }

            syntheticsByBranchId.Add(new BranchStockSummaryDto(
                BranchId: branch.Id,
                BranchCode: branch.BranchCode,
                BranchName: branch.BranchName,
                StockQuantity: rawAvailable,
                InTransitQuantity: inTransit,
                AvailableQuantity: displayAvailable,
                LastSyncAtUtc: branch.LastSyncAtUtc,
                Freshness: freshnessLabel,
                IsStale: !isFresh));
        }

        // 8. Compile company-wide totals
        var totalInHQ = syntheticsByBranchId.Sum(s => s.StockQuantity);
        // TotalNetworkStock sums the raw quantities, while TotalAvailable sums the clamped ones.
        // For example, raw values of 10 and -3 give 7 and 10.
        var totalInTransit = syntheticsByBranchId.Sum(s => s.InTransitQuantity);
        var companyTotal = syntheticsByBranchId.Sum(s => s.AvailableQuantity);

        // UnitSymbol is null when the item has no unit. The branch rows keep the name order from
        // the branch query.
        return new CrossBranchItemStockDto(
            StockItemId: item.Id,
            ItemName: item.Name,
            ItemCode: item.PartNumber,
            UnitSymbol: item.Unit?.Symbol,
            TotalNetworkStock: totalInHQ,
            TotalInTransit: totalInTransit,
            TotalAvailable: companyTotal,
            BranchStocks: syntheticsByBranchId);
    }
}
