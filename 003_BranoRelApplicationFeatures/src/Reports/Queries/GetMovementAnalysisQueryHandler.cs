/*
 * Builds a movement analysis for one company and date range, scoped to one stock item, a stock
 * group, a stock category, or every item. Handle resolves the scope's display name, borrows
 * GetStockMovementQueryHandler to load the source and build per-item lines and totals, then reads
 * the posted vouchers in the range. It folds each in-scope item line into accumulators keyed by
 * party, with inward and outward kept apart, and by voucher type and direction. Any quantity the
 * totals hold but no voucher explains becomes a physical stock correction row. BuildMonthly reruns
 * the same line builder per calendar month over the already loaded source.
 */
using BranoRel.Application.Common.Interfaces;
using BranoRel.Application.Features.Reports.Dtos;
using BranoRel.Domain.Entities.Accounting;
using BranoRel.Domain.Entities.Inventory;
using BranoRel.Domain.Enums;
using BranoRel.Shared.Exceptions;
using MediatR;
using Microsoft.EntityFrameworkCore;

namespace BranoRel.Application.Features.Reports.Queries;

/// <summary>
/// Item / Group Wise Movement Analysis — a summary the stock statement cannot give: not only how
/// much came in and went out, but from / to whom, through which vouchers, and the monthly spread
/// across the period. It works across units of measure, so the ratios that add quantities are only
/// given when every line shares one unit: a movement in Kg against one in Each cannot be added.
/// Selecting neither item nor group analyses all of them together.
/// </summary>
public class GetMovementAnalysisQueryHandler
    : IRequestHandler<GetMovementAnalysisQuery, MovementAnalysisDto>
{
    /// <summary>
    /// Caps the monthly buckets: a range longer than 36 months reports only its first 36 months in
    /// the monthly spread.
    /// </summary>
    public const int MaxMonths = 36;
    /// <summary>
    /// Serves as the party name and voucher-type name of the residual rows built in Handle, and as
    /// the internal label of PhysicalStock vouchers.
    /// </summary>
    public const string PhysicalStockLabel = "Physical stock correction";

    private readonly IApplicationDbContext _db;

    public GetMovementAnalysisQueryHandler(IApplicationDbContext db)
    {
        _db = db;
    }

    public async Task<MovementAnalysisDto> Handle(
        GetMovementAnalysisQuery request, CancellationToken cancellationToken)
    {
        // Equal dates pass, giving a one-day period.
        if (request.ToDate < request.FromDate)
            throw new ValidationAppException(new Dictionary<string, string[]>
            {
                ["toDate"] = ["The To date is before the From date."]
            });

        // Guid.Empty counts as no selection, the same as null, so an empty id widens the scope
        // rather than matching nothing.
        Guid? itemId = request.StockItemId is { } i && i != Guid.Empty ? i : null;
        Guid? groupId = request.StockGroupId is { } g && g != Guid.Empty ? g : null;
        // A stock category scopes to every item classified under it; finer than that ignores it.
        Guid? categoryId = itemId is null && groupId is null
                           && request.StockCategoryId is { } c && c != Guid.Empty
            ? c : null;

        var scope = "All stock items";
        // Only the most specific selection is looked up, and it must belong to the request's
        // company; otherwise NotFoundException is thrown.
        if (itemId is { } iid)
        {
            scope = await _db.StockItems.AsNoTracking()
                        .Where(s => s.Id == iid && s.CompanyId == request.CompanyId)
                        .Select(s => s.Name)
                        .FirstOrDefaultAsync(cancellationToken)
                    ?? throw new NotFoundException(nameof(StockItem), iid);
        }
        else if (groupId is { } gid)
        {
            scope = await _db.StockItemGroups.AsNoTracking()
                        .Where(s => s.Id == gid && s.CompanyId == request.CompanyId)
                        .Select(s => s.Name)
                        .FirstOrDefaultAsync(cancellationToken)
                    ?? throw new NotFoundException(nameof(StockItemGroup), gid);
        }
        else if (categoryId is { } cid)
        {
            scope = await _db.StockCategories.AsNoTracking()
                        .Where(s => s.Id == cid && s.CompanyId == request.CompanyId)
                        .Select(s => s.Name)
                        .FirstOrDefaultAsync(cancellationToken)
                    ?? throw new NotFoundException(nameof(StockCategory), cid);
        }

        // The statement owns the opening position and the month windows. Borrowing it keeps this
        // report and the stock statement in agreement about how many units were on hand.
        var source = await GetStockMovementQueryHandler.LoadAsync(
            _db, request.CompanyId, request.ToDate,
            itemId is { } single ? [single] : null, itemId is null ? groupId : null,
            cancellationToken, categoryId);
        var lines = GetStockMovementQueryHandler.BuildLines(source, request.FromDate, request.ToDate);
        var totals = GetStockMovementQueryHandler.Summarise(request.FromDate, request.ToDate, lines);

        // Null symbols become empty strings, so unitless items form one group. A unit is reported
        // only for exactly one non-empty symbol, while sameUnit is also true when there are no
        // lines or all lines lack a unit.
        var units = lines.Select(l => l.UnitSymbol ?? string.Empty).Distinct().ToList();
        var unit = units.Count == 1 && units[0] != string.Empty ? units[0] : null;
        var sameUnit = units.Count <= 1;

        var openingQty = lines.Sum(l => l.OpeningQty);
        var closingQty = lines.Sum(l => l.ClosingQty);
        var days = request.ToDate.DayNumber - request.FromDate.DayNumber + 1;
        // Negative positions are clamped to zero so an overdrawn balance cannot drag the average
        // down: opening 100 and closing -20 give (100 + 0) / 2 = 50.
        var averageQty = (Math.Max(openingQty, 0) + Math.Max(closingQty, 0)) / 2;

        // The two nullable ratios are turnover and days of cover, null when units differ or a
        // divisor would be zero. Opening 100, closing 50, outward 300 over 30 days gives average
        // 75 and turnover 300 / 75 = 4. Daily outward is 300 / 30 = 10, so cover is 50 / 10 = 5
        // days.
        var summary = new MovementAnalysisSummaryDto(
            lines.Count,
            openingQty,
            lines.Sum(l => l.OpeningValue),
            totals.TotalInwardQty,
            totals.TotalInwardValue,
            totals.TotalOutwardQty,
            totals.TotalOutwardValue,
            closingQty,
            lines.Sum(l => l.ClosingValue),
            totals.TotalCostValue,
            totals.TotalProfitValue,
            totals.OverallProfitPercent,
            sameUnit && averageQty > 0 && totals.TotalOutwardQty > 0
                ? Math.Round(totals.TotalOutwardQty / averageQty, 2, MidpointRounding.AwayFromZero)
                : null,
            sameUnit && closingQty > 0 && totals.TotalOutwardQty > 0
                ? Math.Round(closingQty / (totals.TotalOutwardQty / days), 0, MidpointRounding.AwayFromZero)
                : null,
            lines.Max(l => l.LastInwardDate),
            lines.Max(l => l.LastOutwardDate),
            lines.Count(l => l.MovementClass == "Fast"),
            lines.Count(l => l.MovementClass == "Medium"),
            lines.Count(l => l.MovementClass == "Slow"),
            lines.Count(l => l.MovementClass == "Non-moving"));

        // Within the item set the lines represent (one item, one group, or everything).
        var itemIds = lines.Select(l => l.StockItemId).ToList();

        // The includes are what the loop reads: the voucher type's category and name, ledger names
        // on the account lines, and the item lines themselves.
        var query = _db.Vouchers.AsNoTracking()
            .Include(v => v.VoucherType)
            .Include(v => v.Lines).ThenInclude(l => l.Ledger)
            .Include(v => v.ItemLines)
            .Where(v => v.CompanyId == request.CompanyId
                        && v.Status == VoucherStatus.Posted
                        && v.VoucherDate >= request.FromDate
                        && v.VoucherDate <= request.ToDate);

        // No lines means no items in scope, so the query is skipped. Unscoped runs take every
        // voucher with item lines instead of passing a full id list, while scoped runs filter by
        // item ids in the database.
        var erp = itemIds.Count == 0
            ? new List<Voucher>()
            : itemId is null && groupId is null && categoryId is null
                ? await query.Where(v => v.ItemLines.Any()).ToListAsync(cancellationToken)
                : await query.Where(v => v.ItemLines.Any(il => itemIds.Contains(il.StockItemId)))
                    .ToListAsync(cancellationToken);

        // Only the analysed items' lines are counted, so items outside the scope never fold into
        // the quantities.
        var scoped = itemIds.ToHashSet();

        var byParty = new Dictionary<string, PartyAccumulator>();
        var byPartyOut = new Dictionary<string, PartyAccumulator>();
        var byType = new Dictionary<string, TypeAccumulator>();

        foreach (var v in erp)
        {
            // A voucher without a loaded type is treated as a Journal and named after that
            // category.
            var category = v.VoucherType?.Category ?? VoucherCategory.Journal;
            var typeName = v.VoucherType?.Name ?? category.ToString();
            bool partyOriented = category is VoucherCategory.Sales or VoucherCategory.Purchase
                                               or VoucherCategory.CreditNote
                                               or VoucherCategory.DebitNote
                                               or VoucherCategory.PosInvoice;

            Guid? partyLedgerId = null;
            string partyName;
            if (partyOriented)
            {
                // The party line is the one matching PartyLedgerId, else the line with the largest
                // Amount. partyLedgerId keeps the voucher's own PartyLedgerId even when no line
                // matched, so the row is keyed by that id while its name may fall back to a
                // placeholder.
                var party = v.PartyLedgerId is { } pid
                    ? v.Lines.FirstOrDefault(l => l.LedgerId == pid)
                      ?? v.Lines.OrderByDescending(l => l.Amount).FirstOrDefault()
                    : v.Lines.OrderByDescending(l => l.Amount).FirstOrDefault();
                partyLedgerId = v.PartyLedgerId ?? party?.LedgerId;
                partyName = party?.Ledger?.Name
                            ?? (category == VoucherCategory.PosInvoice ? "Counter sales" : "(No party)");
            }
            else
            {
                // Internal vouchers carry no party id, so they are keyed by this label and all
                // vouchers of one category merge into a single row.
                partyName = InternalLabel(category);
            }

            foreach (var il in v.ItemLines.Where(il => scoped.Contains(il.StockItemId)))
            {
                var inwardQty = GetStockMovementQueryHandler.GetInwardQuantity(category, il.IsInward, il.Quantity);
                var inwardValue = GetStockMovementQueryHandler.GetInwardAmount(
                    category, il.IsInward, il.Amount, il.Quantity, il.Rate);
                var outwardQty = GetStockMovementQueryHandler.GetOutwardQuantity(category, il.IsInward, il.Quantity);
                var outwardValue = GetStockMovementQueryHandler.GetOutwardAmount(
                    category, il.IsInward, il.Amount, il.Quantity, il.Rate);
                // Gross is quantity × rate, negated for credit and debit notes. The same figure
                // feeds whichever side the line lands on and yields the party's average gross
                // rate.
                var signed = (category is VoucherCategory.CreditNote or VoucherCategory.DebitNote ? -1m : 1m)
                             * il.Quantity * il.Rate;

                // A line with zero quantity and zero value on a side creates no row on that side.
                if (inwardQty != 0 || inwardValue != 0)
                {
                    Add(byParty, partyLedgerId, partyName, !partyOriented, v.Id, inwardQty, inwardValue, signed);
                    AddType(byType, typeName, category, true, v.Id, inwardQty, inwardValue);
                }

                if (outwardQty != 0 || outwardValue != 0)
                {
                    Add(byPartyOut, partyLedgerId, partyName, !partyOriented, v.Id, outwardQty, outwardValue, signed);
                    AddType(byType, typeName, category, false, v.Id, outwardQty, outwardValue);
                }
            }
        }

        // Closing positions restated directly by a physical stock count never pass through a
        // party or a voucher type — without this they would vanish from the analysis, and their
        // value with them.
        var physIn = (totals.TotalInwardQty - byParty.Values.Sum(p => p.Qty),
                      totals.TotalInwardValue - byParty.Values.Sum(p => p.Value));
        // The residual is what the statement totals hold beyond the voucher-based party rows.
        // Totals of 120 inward against 100 across parties give a 20-unit correction row. Rounding
        // to 4 places ignores decimal noise, and the test is on quantity only, so a value-only
        // difference adds no row.
        if (Math.Round(physIn.Item1, 4, MidpointRounding.AwayFromZero) != 0)
        {
            byParty[PhysicalStockLabel] = new PartyAccumulator(null, PhysicalStockLabel, true)
                { Qty = physIn.Item1, Value = physIn.Item2, Gross = physIn.Item2 };
            // The key follows AddType's name-plus-direction format, so this row sorts with the
            // voucher-type rows.
            byType[PhysicalStockLabel + "|in"] = new TypeAccumulator(PhysicalStockLabel,
                VoucherCategory.PhysicalStock, true) { Qty = physIn.Item1, Value = physIn.Item2 };
        }

        var physOut = (totals.TotalOutwardQty - byPartyOut.Values.Sum(p => p.Qty),
                       totals.TotalOutwardValue - byPartyOut.Values.Sum(p => p.Value));
        if (Math.Round(physOut.Item1, 4, MidpointRounding.AwayFromZero) != 0)
        {
            byPartyOut[PhysicalStockLabel] = new PartyAccumulator(null, PhysicalStockLabel, true)
                { Qty = physOut.Item1, Value = physOut.Item2, Gross = physOut.Item2 };
            byType[PhysicalStockLabel + "|out"] = new TypeAccumulator(PhysicalStockLabel,
                VoucherCategory.PhysicalStock, false) { Qty = physOut.Item1, Value = physOut.Item2 };
        }

        // Shares are taken against the statement totals, which the residual rows reconcile to, so
        // each side's percentages add up to about 100.
        var byPartyDto = Rows(byParty, totals.TotalInwardValue);
        var byPartyOutDto = Rows(byPartyOut, totals.TotalOutwardValue);
        // Inward rows come first, then rows by absolute value, so large negative movements such as
        // returns still rank high. The average rate is 0 when quantity is zero.
        var byTypeDto = byType.Values
            .OrderBy(t => t.IsInward ? 0 : 1).ThenByDescending(t => Math.Abs(t.Value)).ThenBy(t => t.Name,
                StringComparer.OrdinalIgnoreCase)
            .Select(t => new MovementByVoucherTypeDto(
                t.Name, t.Category, t.IsInward, t.Vouchers.Count, t.Qty,
                Math.Round(t.Value, 2, MidpointRounding.AwayFromZero),
                t.Qty != 0 ? Math.Round(t.Value / t.Qty, 2, MidpointRounding.AwayFromZero) : 0))
            .ToList();

        var monthly = BuildMonthly(source, request.FromDate, request.ToDate);

        return new MovementAnalysisDto(
            request.FromDate, request.ToDate, itemId, groupId, scope, unit, sameUnit,
            summary, byPartyDto, byPartyOutDto, byTypeDto, monthly, lines, categoryId);
    }

    /// <summary>The statement's own line builder, run per calendar month: openings roll forward.</summary>
    public static List<MovementByMonthDto> BuildMonthly(
        StockMovementSource source, DateOnly fromDate, DateOnly toDate)
    {
        var buckets = new List<MovementByMonthDto>();
        var month = fromDate;

        // From 15 Jan to 10 Mar the buckets are 15–31 Jan, all of February and 1–10 Mar; the first
        // and last buckets may be partial months.
        while (month <= toDate && buckets.Count < MaxMonths)
        {
            var monthEnd = new DateOnly(month.Year, month.Month, DateTime.DaysInMonth(month.Year, month.Month));
            var to = monthEnd < toDate ? monthEnd : toDate;
            // Each call rebuilds lines for its own window from the shared source, so each bucket's
            // closing reflects every earlier movement.
            var monthLines = GetStockMovementQueryHandler.BuildLines(source, month, to);

            // The label is formatted with the current culture, so the month name follows the
            // thread's culture settings.
            buckets.Add(new MovementByMonthDto(
                month.Year, month.Month,
                new DateTime(month.Year, month.Month, 1).ToString("MMM yyyy"),
                month, to,
                monthLines.Sum(l => l.InwardQty), monthLines.Sum(l => l.InwardValue),
                monthLines.Sum(l => l.OutwardQty), monthLines.Sum(l => l.OutwardValue),
                monthLines.Sum(l => l.ClosingQty), monthLines.Sum(l => l.ClosingValue),
                monthLines.Sum(l => l.ProfitValue)));

            // After the first bucket, each bucket starts on the first of a month; the loop ends
            // once the start passes toDate.
            month = to.AddDays(1);
        }

        return buckets;
    }

    /// <summary>
    /// Categories not listed fall back to the enum name.
    /// </summary>
    private static string InternalLabel(VoucherCategory category) => category switch
    {
        VoucherCategory.ManufacturingJournal => "Manufacturing (production / consumption)",
        VoucherCategory.StockJournal => "Stock journal (transfer)",
        VoucherCategory.MaterialIn => "Material in",
        VoucherCategory.MaterialOut => "Material out",
        VoucherCategory.PhysicalStock => PhysicalStockLabel,
        _ => category.ToString()
    };

    private static void Add(
        Dictionary<string, PartyAccumulator> map, Guid? partyId, string partyName, bool isInternal,
        Guid voucherId, decimal qty, decimal value, decimal gross)
    {
        // Parties key on their id string and unidentified ones on "~" plus the name, so two
        // ledgers sharing a name stay apart. The residual row's key in Handle lacks the prefix and
        // stays separate from PhysicalStock voucher rows.
        var key = partyId?.ToString() ?? "~" + partyName;
        if (!map.TryGetValue(key, out var acc))
            map[key] = acc = new PartyAccumulator(partyId, partyName, isInternal);

        // A hash set counts each voucher once even when several of its item lines land in the same
        // row.
        acc.Vouchers.Add(voucherId);
        acc.Qty += qty;
        acc.Value += value;
        acc.Gross += gross;
    }

    private static void AddType(
        Dictionary<string, TypeAccumulator> map, string name, VoucherCategory category,
        bool isInward, Guid voucherId, decimal qty, decimal value)
    {
        // One voucher type can yield two rows, one per direction.
        var key = name + (isInward ? "|in" : "|out");
        if (!map.TryGetValue(key, out var acc))
            map[key] = acc = new TypeAccumulator(name, category, isInward);

        acc.Vouchers.Add(voucherId);
        acc.Qty += qty;
        acc.Value += value;
    }

    /// <summary>
    /// Party rows come before internal ones, then rows by value descending and then by name
    /// case-insensitively. Each row carries the average gross rate, the average value rate, the
    /// rounded value and its percentage share of the total.
    /// </summary>
    private static List<MovementByPartyDto> Rows(Dictionary<string, PartyAccumulator> map, decimal total) =>
        map.Values
            .OrderBy(p => p.IsInternal ? 1 : 0).ThenByDescending(p => p.Value).ThenBy(p => p.Name,
                StringComparer.OrdinalIgnoreCase)
            .Select(p => new MovementByPartyDto(
                p.PartyId, p.Name, p.IsInternal, p.Vouchers.Count, p.Qty,
                p.Qty != 0 ? Math.Round(p.Gross / p.Qty, 2, MidpointRounding.AwayFromZero) : 0,
                p.Qty != 0 ? Math.Round(p.Value / p.Qty, 2, MidpointRounding.AwayFromZero) : 0,
                Math.Round(p.Value, 2, MidpointRounding.AwayFromZero),
                total != 0 ? Math.Round(p.Value / total * 100m, 2, MidpointRounding.AwayFromZero) : 0))
            .ToList();

    /// <summary>
    /// Value sums the statement's inward or outward amounts, Gross the signed quantity × rate, and
    /// IsInternal marks non-party and residual rows.
    /// </summary>
    private sealed class PartyAccumulator(Guid? partyId, string name, bool isInternal)
    {
        public Guid? PartyId { get; } = partyId;
        public string Name { get; } = name;
        public bool IsInternal { get; } = isInternal;
        public HashSet<Guid> Vouchers { get; } = [];
        public decimal Qty { get; set; }
        public decimal Value { get; set; }
        public decimal Gross { get; set; }
    }

    /// <summary>
    /// Totals for one voucher type in one direction, counting distinct vouchers.
    /// </summary>
    private sealed class TypeAccumulator(string name, VoucherCategory category, bool isInward)
    {
        public string Name { get; } = name;
        public VoucherCategory Category { get; } = category;
        public bool IsInward { get; } = isInward;
        public HashSet<Guid> Vouchers { get; } = [];
        public decimal Qty { get; set; }
        public decimal Value { get; set; }
    }
}
