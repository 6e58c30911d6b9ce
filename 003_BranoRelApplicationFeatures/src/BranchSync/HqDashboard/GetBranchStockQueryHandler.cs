/*
 * Builds a paged item-by-branch stock grid for one company as of a date. Handle first fixes the
 * branch columns (HQ first, then by name, trimmed to the user's allowed set), then loads active
 * items, movement lines and physical-count lines dated up to that date. A cell with a count starts
 * from its latest count and adds later movements signed by Direction; every other cell sums all
 * its movement lines; opening stock is then added to the HQ column. ColumnOf maps a voucher's
 * branch to a column index for all of these passes, so a line whose branch has no column is
 * dropped everywhere.
 */
using BranoRel.Application.Common.Interfaces;
using BranoRel.Application.Features.BranchSync.Policy;
using BranoRel.Domain.Entities.MultiBranch;
using BranoRel.Domain.Enums;
using BranoRel.Shared.Exceptions;
using MediatR;
using Microsoft.EntityFrameworkCore;

namespace BranoRel.Application.Features.BranchSync.HqDashboard;

/// <summary>Item-wise stock matrix across branches — item rows × branch columns.
/// Quantity per item per branch is as of a date (today when AsOf is omitted): last stock count
/// at/before that date + signed movement voucher lines dated after the count up to it, each line
/// counted once in its own branch. Cells without a count sum all their movements, and opening stock
/// lands on the HQ column unless HQ holds a count for the item.</summary>
public sealed class GetBranchStockQueryHandler : IRequestHandler<GetBranchStockQuery, BranchStockDto>
{
    private readonly IApplicationDbContext _db;
    /// <summary>
    /// Optional; when null no branch filtering is applied and every company branch becomes a
    /// column.
    /// </summary>
    private readonly ICurrentUserService? _user;

    public GetBranchStockQueryHandler(IApplicationDbContext db, ICurrentUserService? user = null)
    {
        _db = db;
        _user = user;
    }

    // Movement vouchers that change an item's stock, and which way: +1 incoming, −1 outgoing.
    private static readonly VoucherCategory[] Moving =
    {
        VoucherCategory.Purchase, VoucherCategory.DebitNote,
        VoucherCategory.Sales, VoucherCategory.PosInvoice,
        VoucherCategory.CreditNote,
        VoucherCategory.StockJournal,
        VoucherCategory.MaterialIn, VoucherCategory.MaterialOut
    };

    /// <summary>
    /// Sign applied to a line's quantity: Purchase and CreditNote add, Sales, PosInvoice and
    /// DebitNote subtract, and StockJournal, MaterialIn and MaterialOut follow the line's IsInward
    /// flag; any other category contributes zero. Example: a StockJournal line of 4 with IsInward
    /// false gives -4.
    /// </summary>
    public static int Direction(VoucherCategory category, bool isInward) => category switch
    {
        VoucherCategory.Purchase or VoucherCategory.CreditNote => 1,
        VoucherCategory.Sales or VoucherCategory.PosInvoice or VoucherCategory.DebitNote => -1,
        VoucherCategory.StockJournal
            or VoucherCategory.MaterialIn or VoucherCategory.MaterialOut => isInward ? 1 : -1,
        _ => 0
    };

    public async Task<BranchStockDto> Handle(GetBranchStockQuery request, CancellationToken ct)
    {
        // HQ sorts first, so column 0 is HQ whenever it is visible; each branch's position in this
        // list is its index in every Quantities array.
        var branches = await _db.Branches.AsNoTracking()
            .Where(b => b.CompanyId == request.CompanyId)
            .OrderByDescending(b => b.IsHeadquarters).ThenBy(b => b.BranchName)
            .Select(b => new BranchStockBranchDto(b.Id, b.BranchCode, b.BranchName, b.IsHeadquarters)).ToListAsync(ct);

        HashSet<Guid>? allowed = null;
        if (_user != null)
            allowed = await BranchScope.AllowedAsync(_db, _user, request.CompanyId, ct);
        // Filtering runs before hqId and the column map are built, so an HQ the user may not see
        // gets no column and branchless vouchers then map to none.
        if (allowed != null)
            branches = branches.Where(b => allowed.Contains(b.BranchId)).ToList();

        var hqId = branches.FirstOrDefault(b => b.IsHeadquarters)?.BranchId;
        var column = branches.Select((b, i) => (b.BranchId, i)).ToDictionary(x => x.BranchId, x => x.i);
        // Column that receives opening stock: HQ if visible, else the first remaining branch;
        // Guid.Empty is never looked up because the opening-stock step only runs when there are
        // columns.
        var hqBranch = hqId ?? (branches.Count > 0 ? branches[0].BranchId : Guid.Empty);
        var asOf = request.AsOf ?? BranchSalesPulseHelpers.Today();

        // A voucher without a branch belongs to HQ; a branch outside the matrix has no column.
        int? ColumnOf(Guid? voucherBranch)
        {
            if (voucherBranch is { } vb)
                return column.TryGetValue(vb, out var c) ? c : null;
            // With no visible HQ, a branchless line returns null and is skipped by every caller.
            return hqId is { } hq ? column[hq] : null;
        }

        var persisted = await _db.StockItems.AsNoTracking()
            .Where(i => i.CompanyId == request.CompanyId && !i.IsDeleted && i.IsActive)
            .Select(i => new { i.Id, i.Name, PartNumber = i.PartNumber ?? string.Empty,
                               Group = i.ItemGroup != null ? i.ItemGroup.Name : string.Empty,
                               Unit = i.Unit.Symbol, i.SalesRate, i.OpeningStockQty })
            .ToListAsync(ct);
        var itemIds = persisted.Select(i => i.Id).ToHashSet();

        var lines = await _db.Vouchers.AsNoTracking()
            .Where(v => v.CompanyId == request.CompanyId && !v.IsDeleted &&
                        v.VoucherDate <= asOf &&
                        Moving.Contains(v.VoucherType.Category))
            .SelectMany(v => v.ItemLines.Select(l => new { l.StockItemId, v.BranchId, v.VoucherType.Category,
                               l.IsInward, l.Quantity }))
            .ToListAsync(ct);

        var counts = await _db.Vouchers.AsNoTracking()
            .Where(v => v.CompanyId == request.CompanyId && !v.IsDeleted &&
                        v.VoucherDate <= asOf &&
                        v.VoucherType.Category == VoucherCategory.PhysicalStock)
            .SelectMany(v => v.ItemLines.Select(l => new { l.StockItemId, v.BranchId, v.VoucherDate,
                               v.CreatedAtUtc, l.Quantity }))
            .ToListAsync(ct);
        // Keeps the latest count per item and column; two counts on the same date are ordered by
        // creation time, so the one entered later wins.
        var lastCount = counts
            .GroupBy(c => (ItemId: c.StockItemId, Col: ColumnOf(c.BranchId)))
            .Where(g => g.Key.Col.HasValue)
            .ToDictionary(g => (g.Key.ItemId, g.Key.Col!.Value),
                          g => g.OrderByDescending(c => c.VoucherDate).ThenByDescending(c => c.CreatedAtUtc).First());
        // Narrows the next query to items with at least one counted cell, the only ones needing
        // dated movements.
        var countedItems = lastCount.Keys.Select(k => k.Item1).Distinct().ToList();

        var movements = await _db.Vouchers.AsNoTracking()
            .Where(v => v.CompanyId == request.CompanyId && !v.IsDeleted &&
                        v.VoucherDate <= asOf &&
                        Moving.Contains(v.VoucherType.Category))
            .SelectMany(v => v.ItemLines
                .Where(l => countedItems.Contains(l.StockItemId))
                .Select(l => new { l.StockItemId, v.BranchId, v.VoucherDate,
                               v.CreatedAtUtc, v.VoucherType.Category, l.IsInward, l.Quantity }))
            .ToListAsync(ct);

        var qty = new Dictionary<Guid, decimal[]>();
        // Creates an item's row on first write, zero-filled with one slot per column.
        decimal[] Row(Guid itemId) =>
            qty.TryGetValue(itemId, out var row) ? row : qty[itemId] = new decimal[branches.Count];

        // Counted cells: the count plus what moved in that branch after it.
        foreach (var ((itemId, col), count) in lastCount)
        {
            // A movement on the count's own date counts only if it was created after the count.
            // Example: a count of 10 on day 5 at 09:00, a sale of 3 on day 5 at 11:00 and a
            // purchase of 2 on day 4 give 10 - 3 = 7.
            var moved = movements
                .Where(m => m.StockItemId == itemId && ColumnOf(m.BranchId) == col &&
                            (m.VoucherDate > count.VoucherDate ||
                             m.VoucherDate == count.VoucherDate && m.CreatedAtUtc > count.CreatedAtUtc))
                .Sum(m => Direction(m.Category, m.IsInward) * m.Quantity);
            Row(itemId)[col] = count.Quantity + moved;
        }

        // Uncounted cells: every movement line of that branch.
        foreach (var l in lines)
        {
            // Skips items outside the active set, lines with no column, and cells already set from
            // a count, so those movements are not added twice.
            if (!itemIds.Contains(l.StockItemId) || ColumnOf(l.BranchId) is not { } col ||
                lastCount.ContainsKey((l.StockItemId, col)))
                continue;
            Row(l.StockItemId)[col] += Direction(l.Category, l.IsInward) * l.Quantity;
        }

        if (branches.Count > 0)
        {
            var hqColumn = column[hqBranch];
            // Skipped when the HQ cell has a count, which already reflects the opening quantity;
            // counts in other branches do not block it.
            foreach (var item in persisted.Where(i => i.OpeningStockQty != 0 && !lastCount.ContainsKey((i.Id, hqColumn))))
                Row(item.Id)[hqColumn] += item.OpeningStockQty;
        }

        // OnlyShortages keeps a row if any visible branch is zero or negative; Search is trimmed
        // and matched case-insensitively against name or part number.
        var rows = persisted
            .Select(i =>
            {
                // Items with no movement, count or opening stock still appear, with all cells
                // zero.
                var quantities = qty.TryGetValue(i.Id, out var row) ? row : new decimal[branches.Count];
                // The total sums only the visible columns, so it changes with the user's branch
                // access.
                return new BranchStockItemDto(i.Id, i.Name, i.PartNumber, i.Group, i.Unit, i.SalesRate,
                    quantities, quantities.Sum());
            })
            .Where(r => !request.OnlyWithStock || r.Quantities.Any(x => x != 0))
            .Where(r => !request.OnlyShortages || r.Quantities.Any(x => x <= 0))
            .Where(r => string.IsNullOrWhiteSpace(request.Search)
                        || r.Name.Contains(request.Search.Trim(), StringComparison.OrdinalIgnoreCase)
                        || r.PartNumber.Contains(request.Search.Trim(), StringComparison.OrdinalIgnoreCase))
            .OrderBy(r => r.Name)
            .ToList();

        // TotalItems counts every matching row; Items holds only the requested page.
        var page = rows.Skip((request.Page - 1) * request.PageSize).Take(request.PageSize).ToList();
        // The returned date is the resolved one, so a caller that omitted AsOf sees which day was
        // used.
        return new BranchStockDto(asOf, branches, page, rows.Count, request.Page, request.PageSize);
    }
}
