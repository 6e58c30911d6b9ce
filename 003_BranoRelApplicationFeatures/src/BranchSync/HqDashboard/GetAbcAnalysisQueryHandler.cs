/*
 * Ranks items, customers or suppliers by a measure over posted vouchers in a date window and tags
 * each row A, B or C by where it falls in the cumulative share. Handle normalises the request and
 * loads the branch scope from DecisionScope. It then asks ItemsAsync or PartiesAsync for one Entry
 * per key. It ranks the positive entries, walks them once to build rows with running totals, and
 * rolls the rows up into per-class summaries.
 */
using BranoRel.Application.Common.Interfaces;
using BranoRel.Application.Features.Reports.Common;
using BranoRel.Domain.Enums;
using MediatR;
using Microsoft.EntityFrameworkCore;

namespace BranoRel.Application.Features.BranchSync.HqDashboard;

/// <summary>
/// ABC (Pareto) analysis — rank a dimension by value, split the cumulative
/// share into <c>A</c> (top), <c>B</c> (middle), <c>C</c> (tail).
/// Dimensions: items, customers, suppliers. Measures: value, quantity,
/// margin (items only; needs a cost seed). Uses the period's net magnitude
/// so returns / credit notes take back share.
/// </summary>
public sealed class GetAbcAnalysisQueryHandler : IRequestHandler<GetAbcAnalysisQuery, AbcAnalysisDto>
{
    private readonly IApplicationDbContext _db;
    private readonly ICurrentUserService? _user;

    public GetAbcAnalysisQueryHandler(IApplicationDbContext db, ICurrentUserService? user = null)
    {
        _db = db;
        _user = user;
    }

    public async Task<AbcAnalysisDto> Handle(GetAbcAnalysisQuery request, CancellationToken ct)
    {
        // A reversed range is swapped rather than rejected, so a request for 31 Mar to 1 Mar still
        // covers March.
        DateOnly fromDate = request.FromDate <= request.ToDate ? request.FromDate : request.ToDate;
        DateOnly toDate = request.FromDate <= request.ToDate ? request.ToDate : request.FromDate;
        // The A cut-off is kept within 1 to 99, and B is never below A: APercent 150 with BPercent
        // 50 gives A = 99 and B = 99, which leaves no B rows.
        decimal aPct = Math.Clamp(request.APercent, 1m, 99m);
        decimal bPct = Math.Clamp(request.BPercent, aPct, 100m);
        // Any dimension other than customers or suppliers, including null, falls back to items. A
        // measure is only honoured for items; parties are always ranked on value.
        string dim = (request.Dimension?.Trim().ToLowerInvariant()) switch
        {
            "customers" => "customers",
            "suppliers" => "suppliers",
            _ => "items",
        };
        string measure = dim == "items"
            ? (request.Measure?.Trim().ToLowerInvariant()) switch
              {
                  "margin" => "margin",
                  "quantity" => "quantity",
                  _ => "value",
              }
            : "value";

        (Guid? hqId, HashSet<Guid> allowed) =
            await DecisionScope.LoadAsync(_db, _user, request.CompanyId, request.BranchId, ct);

        List<Entry> entries = dim == "items"
            ? await ItemsAsync(request.CompanyId, fromDate, toDate, measure,
                request.BranchId, hqId, allowed, ct)
            : await PartiesAsync(request.CompanyId, fromDate, toDate, dim == "suppliers",
                request.BranchId, hqId, allowed, ct);

        // Entries whose net is zero or negative, for example sales fully reversed by credit notes,
        // are left out of the ranking and the total. Ties are ordered by name, ignoring case, so
        // the order is repeatable.
        List<Entry> ranked = entries
            .Where(e => e.Value > 0m)
            .OrderByDescending(e => e.Value)
            .ThenBy(e => e.Name, StringComparer.OrdinalIgnoreCase)
            .ToList();
        decimal total = ranked.Sum(e => e.Value);

        List<AbcRowDto> rows = new(ranked.Count);
        decimal run = 0m;
        for (int i = 0; i < ranked.Count; i++)
        {
            Entry e = ranked[i];
            // The class is decided from the cumulative share before this row is added. The row
            // that crosses a cut-off therefore stays in the lower class, and the first row is
            // always A. With values 50, 30 and 20 and A = 80, the shares before each row are 0, 50
            // and 80, giving A, A and B, with cum 50, 80 and 100.
            decimal share = total == 0m ? 0m : run / total * 100m;
            run += e.Value;
            decimal cum = total == 0m ? 0m : run / total * 100m;
            string cls = share < aPct ? "A" : share < bPct ? "B" : "C";
            rows.Add(new AbcRowDto(
                i + 1, e.Id, e.Name, e.Group,
                DecisionScope.R(e.Value), DecisionScope.R(e.Quantity),
                total == 0m ? 0m : Math.Round(e.Value / total * 100m, 2, MidpointRounding.AwayFromZero),
                Math.Round(cum, 2, MidpointRounding.AwayFromZero), cls));
        }

        // The class totals are summed from the row values as the rows hold them. Count percent is
        // the share of ranked rows, and value percent is the share of the unrounded total. A class
        // with no rows reports zeros.
        List<AbcClassDto> classes = new[] { "A", "B", "C" }.Select(c =>
        {
            List<AbcRowDto> slice = rows.Where(r => r.Class == c).ToList();
            decimal v = slice.Sum(r => r.Value);
            return new AbcClassDto(
                c, slice.Count,
                rows.Count == 0 ? 0m : Math.Round((decimal)slice.Count * 100m / rows.Count, 2, MidpointRounding.AwayFromZero),
                DecisionScope.R(v),
                total == 0m ? 0m : Math.Round(v / total * 100m, 2, MidpointRounding.AwayFromZero));
        }).ToList();

        return new AbcAnalysisDto(dim, measure, fromDate, toDate, request.BranchId, aPct, bPct,
            DecisionScope.R(total), classes, rows);
    }

    // ── items: value = ±Amount, quantity = ±Quantity, margin adds a
    //            cost seed (purchase rate per item, else opening rate).
    private async Task<List<Entry>> ItemsAsync(
        Guid companyId, DateOnly fromDate, DateOnly toDate, string measure,
        Guid? branchId, Guid? hqId, HashSet<Guid> allowed, CancellationToken ct)
    {
        // Every posted sales, POS and credit-note item line in the window is loaded first. The
        // branch filter is then applied in memory to the materialised list.
        var lines = await _db.Vouchers
            .Where(v => v.CompanyId == companyId
                     && v.VoucherDate >= fromDate && v.VoucherDate <= toDate
                     && SalesCategories.Contains(v.VoucherType.Category)
                     && v.Status == VoucherStatus.Posted)
            .SelectMany(v => v.ItemLines.Select(l => new
            {
                VoucherId = v.Id,
                l.StockItemId,
                l.Amount,
                l.Quantity,
                v.BranchId,
                Category = v.VoucherType.Category,
            }))
            .ToListAsync(ct);
        lines = lines.Where(l => DecisionScope.Counts(l.BranchId, branchId, hqId, allowed)).ToList();

        // Per-item cost for margin: cost-at-date per (voucher, item), with a
        // period-agnostic fallback (purchase rate, else opening rate).
        Dictionary<(Guid V, Guid I), decimal> costAt = new();
        Dictionary<Guid, decimal> fallback = new();
        if (measure == "margin")
        {
            // Only vouchers that survive the branch filter are sent for dated cost lookup.
            List<Guid> voucherIds = lines.Select(l => l.VoucherId).Distinct().ToList();
            var seeds = await HqCostSeeds.LoadAsync(_db, companyId, true, ct);
            costAt = await HqCostSeeds.CostAtAsync(_db, companyId, seeds, voucherIds, ct);
            // The fallback cost is the purchase rate when it is positive and the opening stock
            // rate otherwise.
            fallback = seeds
                .ToDictionary(s => s.Id, s => s.PurchaseRate > 0m ? s.PurchaseRate : s.OpeningStockRate);
        }

        var items = await _db.StockItems
            .AsNoTracking()
            .Where(s => s.CompanyId == companyId)
            .Select(s => new { s.Id, s.Name, s.ItemGroupId })
            .ToListAsync(ct);
        Dictionary<Guid, string> groups = await _db.StockItemGroups
            .AsNoTracking()
            .Where(g => g.CompanyId == companyId)
            .ToDictionaryAsync(g => g.Id, g => g.Name, ct);
        var byId = items.ToDictionary(i => i.Id);

        return lines
            .GroupBy(l => l.StockItemId)
            .Select(g =>
            {
                decimal value = 0m, qty = 0m, marginNum = 0m;
                foreach (var l in g)
                {
                    // Credit-note lines are negated so that returns reduce value, quantity and
                    // cost.
                    decimal s = l.Category == VoucherCategory.CreditNote ? -1m : 1m;
                    value += s * l.Amount;
                    qty += s * l.Quantity;
                    if (measure == "margin")
                    {
                        // A dated cost is only used when it is positive; otherwise the fallback
                        // applies. An item with neither gets 0, so its margin equals its net
                        // value.
                        decimal cost = costAt.TryGetValue((l.VoucherId, l.StockItemId), out decimal c) && c > 0m
                            ? c
                            : fallback.GetValueOrDefault(l.StockItemId);
                        // This sums the signed cost of goods, not margin. For example, 10 units
                        // sold for 1000 at cost 60 give 600 here, and the margin key becomes 1000
                        // - 600 = 400.
                        marginNum += s * l.Quantity * cost;
                    }
                }
                // Lines can point at items missing from the company list; these are still ranked
                // under a placeholder name with no group.
                var it = byId.GetValueOrDefault(g.Key);
                decimal keyValue = measure switch
                {
                    "margin" => value - marginNum,
                    "quantity" => qty,
                    _ => value,
                };
                return new Entry(g.Key, it?.Name ?? "(deleted item)",
                    it?.ItemGroupId is { } gid ? groups.GetValueOrDefault(gid) : null,
                    keyValue, qty);
            })
            .ToList();
    }

    // ── parties: value = normalised TxnNet, quantity = voucher count.
    private async Task<List<Entry>> PartiesAsync(
        Guid companyId, DateOnly fromDate, DateOnly toDate, bool suppliers,
        Guid? branchId, Guid? hqId, HashSet<Guid> allowed, CancellationToken ct)
    {
        var vouchers = await _db.Vouchers.AsNoTracking()
            .Where(v => v.CompanyId == companyId && v.VoucherDate >= fromDate && v.VoucherDate <= toDate
                     && OperationalCategories.Contains(v.VoucherType.Category)
                     && v.Status == VoucherStatus.Posted)
            .Select(v => new { v.Id, v.BranchId }).ToListAsync(ct);
        // Vouchers are filtered by branch scope in memory, and only the ids that pass are used to
        // fetch ledger lines.
        List<Guid> ids = vouchers
            .Where(v => DecisionScope.Counts(v.BranchId, branchId, hqId, allowed))
            .Select(v => v.Id)
            .ToList();
        // With nothing in scope, the method returns an empty list before loading lines, ledgers or
        // groups.
        if (ids.Count == 0)
        {
            return [];
        }

        OwnerLedgerClass[] partyClasses = suppliers ? [OwnerLedgerClass.Sales] : [OwnerLedgerClass.Purchase, OwnerLedgerClass.DirectExpense, OwnerLedgerClass.IndirectExpense];
        // Only lines with a positive amount are kept. The direction comes from Side, which the
        // delegate below turns into a signed value with debit positive.
        var entryLines = await _db.VoucherLines.AsNoTracking()
            .Where(l => l.Amount > 0m && ids.Contains(l.VoucherId))
            .Select(l => new { l.VoucherId, l.LedgerId, l.Side, l.Amount }).ToListAsync(ct);

        var ledgers = await _db.Ledgers.AsNoTracking()
            .Where(l => l.CompanyId == companyId)
            .Select(l => new { l.Id, l.AccountGroupId, l.Name }).ToListAsync(ct);
        var groups = await _db.AccountGroups.AsNoTracking()
            .Where(g => g.CompanyId == companyId)
            .ToListAsync(ct);
        // Each ledger is mapped to an owner class from its account group and name. A ledger with
        // no class gets the enum default in the lookups below.
        Dictionary<Guid, OwnerLedgerClass> cls = OwnerLedgerClassifier.Classify(
            groups, ledgers.Select(l => (l.Id, l.AccountGroupId, l.Name)));
        var names = ledgers.ToDictionary(l => l.Id, l => l.Name);
        var groupNames = groups.ToDictionary(g => g.Id, g => g.Name);
        var ledgerGroup = ledgers.ToDictionary(l => l.Id, l => l.AccountGroupId);
        // main is Purchase when ranking suppliers and Sales when ranking customers. It feeds the
        // first predicate, and partyClasses feeds the second.
        OwnerLedgerClass main = suppliers ? OwnerLedgerClass.Purchase : OwnerLedgerClass.Sales;

        // Each resulting key is a ledger id. Item1 becomes the ranking value and Item2 the
        // quantity, and ledgers missing from the lookup get a placeholder name.
        return Entries.TransactionNetsFromLedgerLines(
                entryLines,
                l => l.VoucherId,
                l => l.Side == BalanceType.Debit ? l.Amount : -l.Amount,
                l => (Guid?)l.LedgerId,
                l => cls.GetValueOrDefault(l.LedgerId) == main,
                l => partyClasses.Contains(cls.GetValueOrDefault(l.LedgerId)),
                suppliers)
            .Select(kv => new Entry(
                kv.Key,
                names.GetValueOrDefault(kv.Key) ?? "(deleted ledger)",
                ledgerGroup.TryGetValue(kv.Key, out Guid gid) ? groupNames.GetValueOrDefault(gid) : null,
                kv.Value.Item1, kv.Value.Item2))
            .ToList();
    }

    /// <summary>
    /// Value holds whichever measure drives the ranking. Quantity is the signed unit total for
    /// items and Item2 of the transaction net for parties.
    /// </summary>
    private sealed record Entry(Guid Id, string Name, string? Group, decimal Value, decimal Quantity);

    // Items are ranked on sales bills, with credit notes taking share back.
    private static readonly VoucherCategory[] SalesCategories =
        { VoucherCategory.Sales, VoucherCategory.PosInvoice, VoucherCategory.CreditNote };

    // Parties are ranked on trading vouchers: sales and purchases with their returns.
    private static readonly VoucherCategory[] OperationalCategories =
    {
        VoucherCategory.Sales, VoucherCategory.PosInvoice, VoucherCategory.CreditNote,
        VoucherCategory.Purchase, VoucherCategory.DebitNote
    };
}
