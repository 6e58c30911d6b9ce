/*
 * Builds a ranked list of one company's suppliers by net purchase value over a date range that
 * defaults to the first day of the current month through today. Supplier ledgers come from a
 * configured root account group and its descendants or, when no root resolves, from a name-pattern
 * walk up each ledger's group ancestry. Posted purchase and debit-note lines for those ledgers are
 * loaded in one query, then netted, filtered, ranked and totalled in memory.
 */
namespace BranoRel.Application.Features.Reports.Queries;

using System.Text.RegularExpressions;
using BranoRel.Application.Common.Interfaces;
using BranoRel.Application.Features.Reports.Common;
using BranoRel.Application.Features.Reports.Dtos;
using BranoRel.Domain.Entities.Accounting;
using BranoRel.Domain.Enums;
using MediatR;
using Microsoft.EntityFrameworkCore;

/// <summary>
/// Generates a Top Suppliers List report — suppliers (Sundry Creditors / Supplier /
/// Supplier Advances) ranked by net purchase value within an optional date range.
/// </summary>
public class GetTopSupplierListQueryHandler
    : IRequestHandler<GetTopSupplierListQuery, TopSupplierListDto>
{
    private readonly IApplicationDbContext _db;

    public GetTopSupplierListQueryHandler(IApplicationDbContext db)
    {
        _db = db;
    }

    /// <summary>
    /// Only vouchers whose type has one of these categories reach the totals; the query filters on
    /// them in the database.
    /// </summary>
    private static readonly VoucherCategory[] PurchaseCategories =
        [VoucherCategory.Purchase, VoucherCategory.DebitNote];

    public async Task<TopSupplierListDto> Handle(
        GetTopSupplierListQuery request, CancellationToken cancellationToken)
    {
        var today    = BranoRel.Application.Common.BusinessClock.Today;
        var toDate   = request.ToDate   ?? today;
        // A null FromDate becomes day 1 of toDate's month and year, so a ToDate on the 18th yields
        // the 1st through the 18th of that month.
        var fromDate = request.FromDate ?? new DateOnly(toDate.Year, toDate.Month, 1);

        // ── 1. Build group hierarchy for recursive lookup ──────────────────
        var allGroups = await _db.AccountGroups
            .AsNoTracking()
            .Where(g => g.CompanyId == request.CompanyId)
            .ToListAsync(cancellationToken);

        // Serves both the parent walk and ledgers whose AccountGroup navigation is null;
        // ToDictionary throws if two groups share an Id.
        var groupMap = allGroups.ToDictionary(g => g.Id);

        // Walks up the ancestors of a group, matching supplier group name patterns.
        bool IsSupplierFallback(AccountGroup group)
        {
            var current = group;
            var visited = new HashSet<Guid>();
            // The visited set ends the walk on a cycle of ParentGroupId links; a parent Id missing
            // from the map makes TryGetValue set current to null, which also ends it.
            while (current is not null && visited.Add(current.Id))
            {
                // A null name is tested as empty. "Sundry Creditor" and "Sundry  Creditors" match
                // in any case, and "Supplier Advances" matches the second pattern, but "Suppliers"
                // does not, because no word boundary follows "Supplier" there.
                if (Regex.IsMatch(current.Name ?? "", @"\bSundry\s+Creditors?\b", RegexOptions.IgnoreCase)
                    || Regex.IsMatch(current.Name ?? "", @"\bSupplier\b", RegexOptions.IgnoreCase))
                    return true;

                if (!current.ParentGroupId.HasValue)
                    break;

                groupMap.TryGetValue(current.ParentGroupId.Value, out current);
            }
            return false;
        }

        // ── 2. Find root group: config → name-based fallback ───────────────
        var rootGroupId = await ReportConfigurationResolver
            .ResolveAccountGroupIdAsync(_db, request.CompanyId,
                "TopSuppliers", request.AccountGroupId, cancellationToken);

        // Resolve root group: use configured ID if available, otherwise match by name
        HashSet<Guid>? supplierGroupIds = null;
        // A null rootGroupId leaves supplierGroupIds null, and that null is what switches the
        // ledger loop to the name fallback.
        if (rootGroupId.HasValue)
        {
            supplierGroupIds = GroupHierarchyHelper.AccountGroupAndDescendants(allGroups, rootGroupId.Value);
        }

        // ── 3. Resolve qualifying ledgers ──────────────────────────────────
        var allLedgers = await _db.Ledgers
            .AsNoTracking()
            .Include(l => l.AccountGroup)
            .Where(l => l.CompanyId == request.CompanyId)
            .ToListAsync(cancellationToken);

        var supplierLedgers = new Dictionary<Guid, (string LedgerName, string GroupName)>();

        foreach (var ledger in allLedgers)
        {
            var group = ledger.AccountGroup
                        ?? (groupMap.TryGetValue(ledger.AccountGroupId, out var g) ? g : null);
            // Ledgers whose group can be found neither through the navigation nor the map are
            // skipped in both modes.
            if (group is null) continue;

            // Config-driven: ledger's group must be inside the configured root
            if (supplierGroupIds is not null)
            {
                // Membership is tested on ledger.AccountGroupId, while the reported group name
                // comes from the resolved group object.
                if (supplierGroupIds.Contains(ledger.AccountGroupId))
                    supplierLedgers[ledger.Id] = (ledger.Name, group.Name);
                // With a configured root, the name fallback is never tried, even for ledgers
                // outside that root.
                continue;
            }

            // Fallback: walk up ancestors checking group name patterns
            if (IsSupplierFallback(group))
                supplierLedgers[ledger.Id] = (ledger.Name, group.Name);
        }

        // No supplier ledgers means no voucher query: an empty list with a zero total.
        if (supplierLedgers.Count == 0)
            return new TopSupplierListDto(fromDate, toDate, [], 0m);

        var supplierIds = supplierLedgers.Keys.ToList();

        // ── 4. Compute net purchase value per supplier in one query ────────
        var voucherLines = await _db.VoucherLines
            .AsNoTracking()
            .Join(_db.Vouchers.AsNoTracking(), line => line.VoucherId, voucher => voucher.Id,
                (line, voucher) => new { line, voucher })
            .Where(x =>
                x.voucher.CompanyId == request.CompanyId &&
                x.voucher.Status == VoucherStatus.Posted &&
                x.voucher.VoucherDate >= fromDate &&
                x.voucher.VoucherDate <= toDate &&
                supplierIds.Contains(x.line.LedgerId) &&
                x.voucher.VoucherType != null &&
                PurchaseCategories.Contains(x.voucher.VoucherType.Category))
            .Select(x => new
            {
                x.line.LedgerId,
                x.line.Side,
                x.line.Amount,
                VoucherId = x.voucher.Id,
                Category  = x.voucher.VoucherType!.Category
            })
            .ToListAsync(cancellationToken);

        // Ledgers whose rounded net is zero or negative are dropped, and the rest are sorted from
        // highest to lowest.
        var grouped = voucherLines
            .GroupBy(l => l.LedgerId)
            .Select(g =>
            {
                // Purchase voucher: Debit Purchase ledger = purchase value
                //                   Credit Creditor ledger = adds to payable
                // Debit Note: Credit Purchase ledger = return from supplier
                //             Debit Creditor ledger = reduces payable
                var debits = g
                    .Where(x => x.Category == VoucherCategory.DebitNote && x.Side == BalanceType.Debit)
                    .Sum(x => x.Amount);

                // Credits on purchase vouchers add and debits on debit notes subtract; purchase
                // debits and debit-note credits are ignored. A 1,000 purchase credit and a 150
                // debit-note debit give 850.
                var credits = g
                    .Where(x => x.Category != VoucherCategory.DebitNote && x.Side == BalanceType.Credit)
                    .Sum(x => x.Amount);

                var net = credits - debits;
                // Net is rounded to two places away from zero before filtering and ranking.
                // VoucherCount counts distinct vouchers, so two lines on one voucher count once,
                // and debit notes count too.
                return new
                {
                    LedgerId   = g.Key,
                    Net        = Math.Round(net, 2, MidpointRounding.AwayFromZero),
                    VoucherCount = g
                        .Select(x => x.VoucherId)
                        .Distinct()
                        .Count()
                };
            })
            .Where(x => x.Net > 0)
            .OrderByDescending(x => x.Net)
            .ToList();

        var result = new List<TopSupplierListLineDto>();
        var rank   = 0;
        foreach (var item in grouped)
        {
            // Ranks start at 1 and rise by one per line, so equal values still get different
            // ranks.
            rank++;
            // The indexer cannot miss, because the query kept only lines whose LedgerId is in
            // supplierIds.
            var (ledgerName, groupName) = supplierLedgers[item.LedgerId];
            result.Add(new TopSupplierListLineDto(
                item.LedgerId,
                ledgerName,
                groupName,
                item.Net,
                item.VoucherCount,
                rank));
        }

        // The grand total adds the already-rounded line values, so it equals the sum of the
        // figures shown.
        return new TopSupplierListDto(
            fromDate,
            toDate,
            result,
            result.Sum(l => l.PurchaseValue));
    }
}
