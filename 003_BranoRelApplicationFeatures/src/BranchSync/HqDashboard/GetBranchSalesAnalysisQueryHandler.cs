/*
 * Builds a per-branch sales matrix for a company: rows keyed by item, item group, stock category,
 * party, day or month, and one column for each selected active branch within the user's branch
 * scope. Item-type views read voucher item lines, with credit notes subtracted; the other views
 * read whole sales and POS vouchers, count distinct bills and sum their debit lines. Both paths
 * produce Fact records, which are then filtered to the chosen columns, with a missing branch
 * counted as headquarters. The facts are grouped into rows, sorted, filtered by search, totalled
 * per branch and cut to Top.
 */
using BranoRel.Application.Common.Interfaces;
using BranoRel.Application.Features.BranchSync.Policy;
using BranoRel.Domain.Entities.Accounting;
using BranoRel.Domain.Entities.Inventory;
using BranoRel.Domain.Enums;
using MediatR;
using Microsoft.EntityFrameworkCore;

namespace BranoRel.Application.Features.BranchSync.HqDashboard;

/// <summary>Per-branch sales analysis of an item, group/category or party.</summary>
public sealed class GetBranchSalesAnalysisQueryHandler
    : IRequestHandler<GetBranchSalesAnalysisQuery, BranchSalesAnalysisDto>
{
    private readonly IApplicationDbContext _db;
    /// <summary>
    /// Optional; when absent no branch scope applies and every active branch of the company is a
    /// possible column.
    /// </summary>
    private readonly ICurrentUserService? _user;

    public GetBranchSalesAnalysisQueryHandler(IApplicationDbContext db,
        ICurrentUserService? user = null) { _db = db; _user = user; }

    /// <summary>
    /// Accepted values of By; anything else falls back to "Item".
    /// </summary>
    public static readonly string[] Views = { "Item", "Group", "Category", "Party", "Day", "Month" };

    public async Task<BranchSalesAnalysisDto> Handle(GetBranchSalesAnalysisQuery request,
        CancellationToken ct)
    {
        // Maps the request value to its canonical spelling so the exact string tests below match;
        // "party" becomes "Party", and "Week" becomes "Item".
        var by = Views.Contains(request.By, StringComparer.OrdinalIgnoreCase)
            ? Views.First(v => v.Equals(request.By, StringComparison.OrdinalIgnoreCase))
            : "Item";

        // Branch columns = the company's active branches, limited to the user's branch scope.
        var allowed = _user is null
            ? null : await BranchScope.AllowedAsync(_db, _user, request.CompanyId, ct);
        // Name order here becomes the column order of cells and totals.
        var branches = await _db.Branches.AsNoTracking()
            .Where(b => b.CompanyId == request.CompanyId && b.IsActive)
            .OrderBy(b => b.BranchName)
            .Select(b => new BranchColumnDto(b.Id, b.BranchCode, b.BranchName, b.IsHeadquarters))
            .ToListAsync(ct);

        // Without dates the analysis covers the month to date.
        var toDate = request.ToDate ?? BranchSalesPulseHelpers.Today();
        // The default start is the first day of the end date's month, so an end date on the 17th
        // yields days 1 to 17.
        var fromDate = request.FromDate ?? new DateOnly(toDate.Year, toDate.Month, 1);
        // Item views count units; the others count bills.
        var quantityLabel = by is "Item" or "Group" or "Category" ? "Qty" : "Bills";

        // Scope is applied in memory after the query, so requested ids outside the scope are
        // dropped when chosen is intersected below.
        if (allowed is not null)
            branches = branches.Where(b => allowed.Contains(b.BranchId)).ToList();

        // An empty HQ scope: show nothing rather than everything.
        if (allowed is { Count: 0 })
            return new BranchSalesAnalysisDto(fromDate, toDate, request.Measure, by, quantityLabel,
                Array.Empty<BranchColumnDto>(), Array.Empty<BranchSplitRowDto>(), Array.Empty<BranchCellDto>(),
                0m, 0m, 0, false);

        // An empty selection means every column.
        var chosen = request.BranchIds is { Count: > 0 }
            ? request.BranchIds.ToList() : null;
        // Column list; requested ids that are unknown or out of scope simply vanish.
        var branchList = (chosen is null
                ? branches : branches.Where(b => chosen.Contains(b.BranchId)))
            .ToList();

        // Taken from the scoped branches, so if headquarters is outside the user's scope, facts
        // without a branch are discarded.
        var hqId = branches.FirstOrDefault(b => b.IsHeadquarters)?.BranchId;
        var branchIds = branchList.Select(b => b.BranchId).ToHashSet();
        // Facts with no branch are attributed to headquarters.
        Guid? Resolve(Guid? branchId) => branchId ?? hqId;

        const VoucherCategory plus = VoucherCategory.PosInvoice;
        const VoucherCategory plus2 = VoucherCategory.Sales;
        const VoucherCategory minus = VoucherCategory.CreditNote;

        // One fact per branch and key: who sold what, where, when.
        List<Fact> facts;
        // Row key to display label plus optional detail, which is the part number for items and is
        // also matched by Search.
        Dictionary<string, (string Name, string? Detail)> names;
        if (by is "Item" or "Group" or "Category")
        {
            // Flattens each in-range voucher with a branch into its item lines; selling 5 units
            // then issuing a credit note for 2 nets 3 units and the matching value.
            var stockMove = await _db.Vouchers.AsNoTracking()
                .Where(v => v.CompanyId == request.CompanyId
                    && v.BranchId != null && v.VoucherDate >= fromDate && v.VoucherDate <= toDate
                    && (v.VoucherType.Category == plus || v.VoucherType.Category == plus2 || v.VoucherType.Category == minus))
                // Returns take their quantity and value back out.
                .SelectMany(v => v.ItemLines.Select(l => new
                {
                    v.BranchId, l.StockItemId,
                    Quantity = v.VoucherType.Category == minus ? -l.Quantity : l.Quantity,
                    Value = v.VoucherType.Category == minus ? -l.Amount : l.Amount,
                }))
                .ToListAsync(ct);

            var itemIds = stockMove.Select(l => l.StockItemId).Distinct().ToList();
            var items = await _db.StockItems.AsNoTracking()
                .Where(i => itemIds.Contains(i.Id))
                .Select(i => new { i.Id, i.Name, i.PartNumber, i.ItemGroupId, i.StockCategoryId })
                .ToDictionaryAsync(i => i.Id, ct);

            if (by == "Item")
            {
                // One fact per item line, keyed by the item id string.
                facts = stockMove.Select(l => new Fact(l.BranchId, l.StockItemId.ToString(),
                    l.Quantity, l.Value)).ToList();
                names = items.Values.ToDictionary(i => i.Id.ToString(), i => (i.Name,
                    i.PartNumber));
            }
            else
            {
                // Items without a group or category are left out here, so no name is loaded for
                // them.
                var groupIds = items.Values
                    .Select(i => by == "Group" ? i.ItemGroupId : i.StockCategoryId)
                    .OfType<Guid>().Distinct().ToList();
                var groupNames = by == "Group"
                    ? await _db.StockItemGroups.AsNoTracking()
                        .Where(g => groupIds.Contains(g.Id))
                        .ToDictionaryAsync(g => g.Id, g => g.Name, ct)
                    : await _db.StockCategories.AsNoTracking()
                        .Where(g => groupIds.Contains(g.Id))
                        .ToDictionaryAsync(g => g.Id, g => g.Name, ct);

                // Lines whose item is not found, has no group, or whose group has no loaded name
                // all fall into the "-" row, which has no name and is shown as "(removed)".
                string GroupKey(Guid itemId)
                {
                    var groupId = items.TryGetValue(itemId, out var item)
                        ? (by == "Group" ? item.ItemGroupId : item.StockCategoryId)
                        : null;
                    return groupId.HasValue && groupNames.ContainsKey(groupId.Value)
                        ? groupId.Value.ToString() : "-";
                }

                facts = stockMove.Select(l => new Fact(l.BranchId, GroupKey(l.StockItemId),
                    l.Quantity, l.Value)).ToList();
                names = groupNames.ToDictionary(g => g.Key.ToString(),
                    g => (g.Value, (string?)null));
            }
        }
        else
        {
            // Day / Month / Party bucket the vouchers of a light projection.
            var vouchers = await _db.Vouchers.AsNoTracking()
                .Where(s => s.CompanyId == request.CompanyId
                    && (s.VoucherType.Category == plus || s.VoucherType.Category == plus2)
                    && s.Status != VoucherStatus.Cancelled && s.VoucherDate >= fromDate && s.VoucherDate <= toDate)
                .Select(s => new
                {
                    s.Id, s.BranchId, s.VoucherDate, PartyLedgerId = (Guid?)s.PartyLedgerId,
                    // The bill total is the debit side of its ledger lines.
                    Value = s.Lines.Where(l => l.Side == BalanceType.Debit).Sum(l => l.Amount), IsReturn = false,
                })
                .ToListAsync(ct);

            // Day and month keys use year-first formats so an ordinary string sort is
            // chronological; vouchers without a party go to "-".
            string Bucket(DateOnly d, Guid? party)
                => by == "Day" ? d.ToString("yyyy-MM-dd")
                    : by == "Month" ? d.ToString("yyyy-MM")
                    : party?.ToString() ?? "-";
            // Groups by the raw branch id, so null-branch vouchers form their own facts and only
            // merge into the headquarters cell at the cell step; Quantity is the number of
            // distinct bills.
            facts = vouchers.GroupBy(x => new { x.BranchId, Key = Bucket(x.VoucherDate, x.PartyLedgerId) })
                .Select(g => new Fact(g.Key.BranchId, g.Key.Key,
                    g.Where(x => !x.IsReturn).Select(x => x.Id).Distinct().Count(),
                    g.Sum(x => x.Value))).ToList();

            if (by == "Party")
            {
                // Names every ledger by id string, so any party key resolves unless its ledger is
                // gone.
                names = await _db.Ledgers.AsNoTracking()
                    .ToDictionaryAsync(l => l.Id.ToString(), l => (l.Name, (string?)null), ct);
            }
            else
            {
                // Turns keys back into labels: a day shows as day-month-year plus weekday, and a
                // month key gets "-01" appended to parse as its first day before showing as month
                // name and year.
                names = facts.Select(f => f.Key).Distinct()
                    .ToDictionary(k => k, k => by == "Day"
                        ? (DateOnly.ParseExact(k, "yyyy-MM-dd").ToString("dd-MM-yyyy ddd"), (string?)null)
                        : (DateOnly.ParseExact(k + "-01", "yyyy-MM-dd").ToString("MMM yyyy"), (string?)null));
            }
        }

        // Keeps only facts whose resolved branch is one of the chosen columns.
        facts = facts.Where(f =>
        {
            var b = Resolve(f.BranchId);
            return b.HasValue && branchIds.Contains(b.Value);
        }).ToList();

        var splitRows = facts.GroupBy(f => f.Key).Select(g =>
        {
            // Keys with no entry in names, including "-", are labelled "(removed)".
            var (name, detail) = names.TryGetValue(g.Key, out var n) ? n : ("(removed)", null);
            // Every column gets a cell even when zero, in branchList order, which the totals step
            // relies on to find each branch's cell.
            var cells = branchList.Select(b => new BranchCellDto(b.BranchId,
                g.Where(f => Resolve(f.BranchId) == b.BranchId).Sum(f => f.Quantity),
                g.Where(f => Resolve(f.BranchId) == b.BranchId).Sum(f => f.Value))).ToList();
            return new BranchSplitRowDto(g.Key, name, detail,
                cells.Sum(c => c.Quantity), cells.Sum(c => c.Value), cells);
        });
        // Time views sort by key (chronological); others by value descending, ties by label.
        var all = (by is "Day" or "Month"
                ? splitRows.OrderBy(r => r.Key)
                : splitRows.OrderByDescending(r => r.TotalValue).ThenBy(r => r.Label))
            .ToList();

        // The search runs after sorting and before totals, so totals reflect only the matching
        // rows.
        if (!string.IsNullOrWhiteSpace(request.Search))
        {
            var s = request.Search.Trim();
            all = all.Where(r => r.Label.Contains(s, StringComparison.OrdinalIgnoreCase)
                || (r.Detail?.Contains(s, StringComparison.OrdinalIgnoreCase) ?? false)).ToList();
        }

        // Per-column totals over every matching row, found by each row's cell for that branch.
        var totals = branchList.Select(b => new BranchCellDto(b.BranchId,
            all.Sum(r => r.Cells.First(c => c.BranchId == b.BranchId).Quantity),
            all.Sum(r => r.Cells.First(c => c.BranchId == b.BranchId).Value))).ToList();
        // Rows beyond Top are cut off; the totals still cover every matching row.
        var shown = all.Take(Math.Max(request.Top, 0)).ToList();
        // Returns the grand totals, the count of all matching rows, and whether Top truncated the
        // list.
        return new BranchSalesAnalysisDto(fromDate, toDate, request.Measure, by, quantityLabel,
            branchList, shown, totals, totals.Sum(t => t.Quantity), totals.Sum(t => t.Value),
            all.Count, shown.Count < all.Count);
    }

    /// <summary>
    /// One quantity and value contribution for a branch (null if none) and a row key.
    /// </summary>
    private sealed record Fact(Guid? BranchId, string Key, decimal Quantity, decimal Value);
}
