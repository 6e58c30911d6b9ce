/*
 * Builds an account movement report over posted, non-memorandum vouchers in a date range, for
 * either one ledger or an account group together with the groups the hierarchy helper returns
 * under it. It first resolves the set of ledger ids, then loads opening and closing balances
 * through LedgerBalanceCalculator and pulls the matching voucher lines into memory once. Monthly
 * buckets, voucher-type totals, per-ledger rows and the summary are all computed from that single
 * in-memory list. Counter-ledger and stock-item figures come from separate queries restricted to
 * the same vouchers, and both lists are capped at MaxRows.
 */
using BranoRel.Application.Common.Interfaces;
using BranoRel.Application.Features.Reports.Common;
using BranoRel.Application.Features.Reports.Dtos;
using BranoRel.Domain.Entities.Accounting;
using BranoRel.Domain.Entities.Inventory;
using BranoRel.Domain.Enums;
using BranoRel.Shared.Exceptions;
using MediatR;
using Microsoft.EntityFrameworkCore;

namespace BranoRel.Application.Features.Reports.Queries;

public class GetAccountMovementAnalysisQueryHandler : IRequestHandler<GetAccountMovementAnalysisQuery, AccountMovementAnalysisDto>
{
    /// <summary>
    /// Caps only the counter-ledger and stock-item lists; the per-ledger rows and the month buckets
    /// are not limited by it.
    /// </summary>
    public const int MaxRows = 200;
    private readonly IApplicationDbContext _db;

    public GetAccountMovementAnalysisQueryHandler(IApplicationDbContext db) { _db = db; }

    public async Task<AccountMovementAnalysisDto> Handle(GetAccountMovementAnalysisQuery request, CancellationToken cancellationToken)
    {
        // A range that starts and ends on the same day passes; only a reversed range is rejected.
        if (request.ToDate < request.FromDate) throw new ValidationAppException(new Dictionary<string, string[]> { ["toDate"] = new[] { "The To date is before the From date." } });
        // Guid.Empty counts as absent. A usable LedgerId takes precedence, and AccountGroupId is
        // read only when there is no ledger, so groupId and lid are never both set.
        var lid = request.LedgerId is Guid l && l != Guid.Empty ? l : (Guid?)null; var groupId = lid is null && request.AccountGroupId is Guid g && g != Guid.Empty ? g : (Guid?)null;
        if (lid is null && groupId is null) throw new ValidationAppException(new Dictionary<string, string[]> { ["ledgerId"] = new[] { "Choose a ledger or an account group to analyse." } });
        string header, parent; List<Guid> ledgerIds;
        if (lid is Guid id)
        {
            // Filtering by CompanyId means a ledger from another company is reported as not found.
            var me = await _db.Ledgers.AsNoTracking().Include(x => x.AccountGroup).FirstOrDefaultAsync(x => x.Id == id && x.CompanyId == request.CompanyId, cancellationToken) ?? throw new NotFoundException(nameof(Ledger), id);
            header = me.Name; parent = me.AccountGroup?.Name; ledgerIds = [id];
        }
        else
        {
            // All of the company's groups are loaded in one query so the hierarchy walk and the
            // parent-name lookup run in memory.
            var all = await _db.AccountGroups.AsNoTracking().Where(x => x.CompanyId == request.CompanyId).ToListAsync(cancellationToken);
            var group = all.FirstOrDefault(x => x.Id == groupId!.Value) ?? throw new NotFoundException(nameof(AccountGroup), groupId!.Value);
            header = group.Name; parent = all.FirstOrDefault(x => x.Id == group.ParentGroupId)?.Name;
            var tree = GroupHierarchyHelper.AccountGroupAndDescendants(all, group.Id).ToList();
            // This can come back empty when no ledger sits in the group tree. Every later query
            // then short-circuits to an empty list and the report shows zeros.
            ledgerIds = await _db.Ledgers.AsNoTracking().Where(x => x.CompanyId == request.CompanyId && tree.Contains(x.AccountGroupId)).Select(x => x.Id).ToListAsync(cancellationToken);
        }

        // The opening balance is the closing balance of the day before FromDate, so a FromDate on
        // the first of a month uses the last day of the previous month.
        var openingBalances = ledgerIds.Count == 0 ? new List<LedgerBalanceResult>() : await LedgerBalanceCalculator.GetClosingBalancesForLedgersAsync(_db, request.CompanyId, ledgerIds, request.FromDate.AddDays(-1), cancellationToken);
        var closingBalances = ledgerIds.Count == 0 ? new List<LedgerBalanceResult>() : await LedgerBalanceCalculator.GetClosingBalancesForLedgersAsync(_db, request.CompanyId, ledgerIds, request.ToDate, cancellationToken);
        // This is a query that has not run yet. It is reused by the line join, the voucherIds
        // subquery and the item-line join, so all three see the same voucher filter.
        var voucherScope = _db.Vouchers.AsNoTracking().Where(v => v.CompanyId == request.CompanyId && v.Status == VoucherStatus.Posted && v.VoucherDate >= request.FromDate && v.VoucherDate <= request.ToDate && v.VoucherType.Category != VoucherCategory.Memorandum);
        // The lines are loaded once; every total below is summed in memory from this list.
        var lines = ledgerIds.Count == 0 ? [] : await _db.VoucherLines.AsNoTracking().Join(voucherScope, x => x.VoucherId, v => v.Id, (x, v) => new { x.VoucherId, x.LedgerId, x.Side, x.Amount, v.VoucherDate, TypeName = v.VoucherType.Name, v.VoucherType.Category }).Where(x => ledgerIds.Contains(x.LedgerId)).ToListAsync(cancellationToken);

        // Summary
        decimal openingNet = openingBalances.Sum(o => o.Net);
        decimal volumeDebit = lines.Where(x => x.Side == BalanceType.Debit).Sum(x => x.Amount);
        decimal volumeCredit = lines.Where(x => x.Side == BalanceType.Credit).Sum(x => x.Amount);
        decimal closingNet = closingBalances.Sum(c => c.Net);

        // Months breakdown, capped at 36 buckets (3 years).
        var months = new List<AccountMovementMonthDto>();
        // The running net starts from the opening net, so each bucket's balance is cumulative. A
        // positive net is a debit balance and a negative one is a credit balance.
        decimal runningNet = openingNet;
        DateOnly bucketStart = request.FromDate;
        // The first bucket starts at FromDate, even in mid-month. For example, 15 Jan to 10 Mar
        // gives 15–31 Jan, all of February and 1–10 Mar. Months past the 36th bucket are left out
        // of this breakdown, but the summary still covers the whole range.
        while (bucketStart <= request.ToDate && months.Count < 36)
        {
            DateOnly endOfMonth = new DateOnly(bucketStart.Year, bucketStart.Month, DateTime.DaysInMonth(bucketStart.Year, bucketStart.Month));
            DateOnly bucketEnd = endOfMonth < request.ToDate ? endOfMonth : request.ToDate;
            var bucket = lines.Where(x => x.VoucherDate >= bucketStart && x.VoucherDate <= bucketEnd).ToList();
            decimal bDebit = bucket.Where(x => x.Side == BalanceType.Debit).Sum(x => x.Amount);
            decimal bCredit = bucket.Where(x => x.Side == BalanceType.Credit).Sum(x => x.Amount);
            runningNet += bDebit - bCredit;
            int bVouchers = bucket.Select(x => x.VoucherId).Distinct().Count();
            // The label is built from day 1 of the bucket's month and formatted with the current
            // culture.
            months.Add(new AccountMovementMonthDto(bucketStart.Year, bucketStart.Month, new DateTime(bucketStart.Year, bucketStart.Month, 1).ToString("MMM yyyy"), bucketStart, bucketEnd, bVouchers, bDebit, bCredit, Math.Abs(runningNet), GetAccountMovementAnalysisQueryHandler.Side(runningNet)));
            // The day after a month-end bucket is the first of the next month, so no dates fall
            // between buckets.
            bucketStart = bucketEnd.AddDays(1);
        }

        // Voucher type breakdown
        var voucherTypes = lines.GroupBy(x => (x.TypeName, x.Category)).Select(t => new AccountMovementVoucherTypeDto(t.Key.TypeName, t.Key.Category, t.Select(x => x.VoucherId).Distinct().Count(), t.Where(x => x.Side == BalanceType.Debit).Sum(x => x.Amount), t.Where(x => x.Side == BalanceType.Credit).Sum(x => x.Amount))).OrderByDescending(t => t.Debit + t.Credit).ThenBy(t => t.VoucherTypeName, StringComparer.OrdinalIgnoreCase).ToList();

        // Each balance list must hold at most one entry per ledger, or ToDictionary throws.
        var openingBy = openingBalances.ToDictionary(o => o.LedgerId); var closingBy = closingBalances.ToDictionary(c => c.LedgerId);
        // Ledger and group names come from the balance results, and the opening entry wins when
        // both lists have one.
        var linesBy = lines.GroupBy(x => x.LedgerId).ToDictionary(x => x.Key, x => x.ToList()); var names = openingBalances.Concat(closingBalances).GroupBy(x => x.LedgerId).ToDictionary(x => x.Key, x => x.First());
        // The union keeps ledgers that have lines but no balance entry; those get the "(ledger)"
        // placeholder name. Rows that are zero in every amount are dropped afterwards.
        var ledgerRows = names.Keys.Union(linesBy.Keys).Select(id =>
        {
            // A ledger with no balance entry counts as zero on that side.
            decimal op = openingBy.GetValueOrDefault(id)?.Net ?? 0m; decimal cl = closingBy.GetValueOrDefault(id)?.Net ?? 0m; var rows = linesBy.GetValueOrDefault(id) ?? [];
            return new AccountMovementLedgerDto(id, names.GetValueOrDefault(id)?.LedgerName ?? "(ledger)", names.GetValueOrDefault(id)?.GroupName ?? string.Empty, Math.Abs(op), GetAccountMovementAnalysisQueryHandler.Side(op), rows.Where(x => x.Side == BalanceType.Debit).Sum(x => x.Amount), rows.Where(x => x.Side == BalanceType.Credit).Sum(x => x.Amount), Math.Abs(cl), GetAccountMovementAnalysisQueryHandler.Side(cl), rows.Select(x => x.VoucherId).Distinct().Count());
        }).Where(x => x.OpeningBalance != 0 || x.Debit != 0 || x.Credit != 0 || x.ClosingBalance != 0).OrderByDescending(x => x.Debit + x.Credit).ThenBy(x => x.LedgerName, StringComparer.OrdinalIgnoreCase).ToList();

        // This stays a query, so it runs as a subquery inside the counter-line and item-line
        // queries rather than as a separate round trip.
        var voucherIds = _db.VoucherLines.AsNoTracking().Join(voucherScope, x => x.VoucherId, v => v.Id, (x, v) => x).Where(x => ledgerIds.Contains(x.LedgerId)).Select(x => x.VoucherId).Distinct();

        // Counter-ledger analysis: which other ledgers the selected ledgers' vouchers touch
        var counterLines = ledgerIds.Count == 0 ? [] : await _db.VoucherLines.AsNoTracking()
            .Where(x => voucherIds.Contains(x.VoucherId) && !ledgerIds.Contains(x.LedgerId))
            .Select(x => new { x.VoucherId, x.LedgerId, LedgerName = x.Ledger.Name, GroupName = x.Ledger.AccountGroup.Name, x.Side, x.Amount }).ToListAsync(cancellationToken);
        // Lines on any selected ledger are excluded, so transfers between two ledgers of the same
        // group never appear as counter-ledgers. The totals are the counter side's own debits and
        // credits.
        var counterLedgers = counterLines.GroupBy(x => (x.LedgerId, x.LedgerName, x.GroupName)).Select(x => new AccountCounterLedgerDto(x.Key.LedgerId, x.Key.LedgerName, x.Key.GroupName ?? string.Empty, x.Select(y => y.VoucherId).Distinct().Count(), x.Where(y => y.Side == BalanceType.Debit).Sum(y => y.Amount), x.Where(y => y.Side == BalanceType.Credit).Sum(y => y.Amount))).OrderByDescending(x => x.Debit + x.Credit).ThenBy(x => x.LedgerName, StringComparer.OrdinalIgnoreCase).Take(MaxRows).ToList();

        // Stock-item movement (inward vs outward qty/value) in the same vouchers
        var itemLines = ledgerIds.Count == 0 ? [] : await _db.VoucherItemLines.AsNoTracking().Join(voucherScope, x => x.VoucherId, v => v.Id, (x, v) => new { x.VoucherId, x.StockItemId, ItemName = x.StockItem.Name, Unit = x.StockItem.Unit.Symbol, x.Quantity, x.Rate, x.Amount, x.IsInward, v.VoucherType.Category }).Where(x => voucherIds.Contains(x.VoucherId)).ToListAsync(cancellationToken);
        // The split into inward and outward comes from GetStockMovementQueryHandler, based on
        // voucher category and IsInward. The average rate is value divided by quantity, rounded to
        // 2 places away from zero, so 1000 over a quantity of 3 gives 333.33; a zero quantity
        // gives a rate of 0.
        var items = itemLines.GroupBy(x => (x.StockItemId, x.ItemName, x.Unit)).Select(x => { decimal inQty = x.Sum(y => GetStockMovementQueryHandler.GetInwardQuantity(y.Category, y.IsInward, y.Quantity)), inValue = x.Sum(y => GetStockMovementQueryHandler.GetInwardAmount(y.Category, y.IsInward, y.Amount, y.Quantity, y.Rate)), outQty = x.Sum(y => GetStockMovementQueryHandler.GetOutwardQuantity(y.Category, y.IsInward, y.Quantity)), outValue = x.Sum(y => GetStockMovementQueryHandler.GetOutwardAmount(y.Category, y.IsInward, y.Amount, y.Quantity, y.Rate)); return new AccountItemMovementDto(x.Key.StockItemId, x.Key.ItemName, x.Key.Unit, inQty, inQty == 0 ? 0 : Math.Round(inValue / inQty, 2, MidpointRounding.AwayFromZero), Math.Round(inValue, 2, MidpointRounding.AwayFromZero), outQty, outQty == 0 ? 0 : Math.Round(outValue / outQty, 2, MidpointRounding.AwayFromZero), Math.Round(outValue, 2, MidpointRounding.AwayFromZero)); }).Where(x => x.InwardQty != 0 || x.InwardValue != 0 || x.OutwardQty != 0 || x.OutwardValue != 0).OrderByDescending(x => Math.Abs(x.InwardValue) + Math.Abs(x.OutwardValue)).ThenBy(x => x.ItemName, StringComparer.OrdinalIgnoreCase).Take(MaxRows).ToList();

        // This divisor is the number of month buckets, with a floor of 1 to avoid dividing by
        // zero. Debits of 9000 over three buckets average 3000 per bucket.
        decimal threeMonthTotal = Math.Max(1, months.Count);
        var summary = new AccountMovementSummaryDto(Math.Abs(openingNet), GetAccountMovementAnalysisQueryHandler.Side(openingNet), volumeDebit, volumeCredit, Math.Abs(closingNet), GetAccountMovementAnalysisQueryHandler.Side(closingNet), lines.Select(x => x.VoucherId).Distinct().Count(), ledgerRows.Count, lines.Count == 0 ? (DateOnly?)null : lines.Max(x => x.VoucherDate), Math.Round(volumeDebit / threeMonthTotal, 2, MidpointRounding.AwayFromZero), Math.Round(volumeCredit / threeMonthTotal, 2, MidpointRounding.AwayFromZero));
        // Per-ledger rows are returned only for a group analysis; a single-ledger report gets an
        // empty list.
        return new AccountMovementAnalysisDto(request.FromDate, request.ToDate, groupId, lid, header, parent, summary, months, voucherTypes, lid is null ? ledgerRows : [], counterLedgers, items);
    }
    /// <summary>
    /// A zero net is labelled Debit.
    /// </summary>
    private static BalanceType Side(decimal net) => net >= 0 ? BalanceType.Debit : BalanceType.Credit;
}
