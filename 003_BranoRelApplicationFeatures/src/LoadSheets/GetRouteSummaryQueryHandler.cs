/*
 * Builds one summary row per sales route of a company for an inclusive date range, plus an
 * optional row for parties with no recognised route. The handler first loads routes, customer
 * ledgers, voucher types, open sales orders, posted sales and credit-note lines per ledger,
 * balances and load sheets into memory. A local Build function then filters each of these lists by
 * the party's normalised route and totals them. Route rows are ordered by SortOrder and then by
 * name, ignoring case.
 */
using BranoRel.Application.Common.Interfaces;
using BranoRel.Application.Features.LoadSheets;
using BranoRel.Application.Features.Routes;
using BranoRel.Domain.Entities.Accounting;
using BranoRel.Domain.Enums;
using MediatR;
using Microsoft.EntityFrameworkCore;
using LedgerLookup = System.Collections.Generic.IReadOnlyDictionary<System.Guid, System.Nullable<System.Guid>>;

namespace BranoRel.Application.Features.LoadSheets;

// <summary>Per route: customer parties, active customers, orders and their value,
// sales bills and value, outstanding balance, load sheets and the salesman. Parties
// without a known route group under a "(No route)" row, added only when it has
// customers, orders or invoices.</summary>
public class GetRouteSummaryQueryHandler : IRequestHandler<GetRouteSummaryQuery, IReadOnlyList<RouteSummaryRowDto>>
{
    private readonly IApplicationDbContext _db;

    public GetRouteSummaryQueryHandler(IApplicationDbContext db) => _db = db;

    public async Task<IReadOnlyList<RouteSummaryRowDto>> Handle(GetRouteSummaryQuery request, CancellationToken ct)
    {
        // Equal dates are allowed, and both bounds are inclusive in every date filter below.
        if (request.From > request.To)
        {
            throw new BranoRel.Shared.Exceptions.ConflictException("The From date must be on or before the To date.");
        }

        var routes = await _db.SalesRoutes.AsNoTracking()
            .Where(r => r.CompanyId == request.CompanyId).ToListAsync(ct);

        var groupIds = await DebtorLedgers.GroupIdsAsync(_db, request.CompanyId, ct);

        // A ledger counts as a customer if it sits in a debtor group or has any RouteId, even one
        // outside the debtor groups.
        var customers = await _db.Ledgers.AsNoTracking()
            .Where(l => l.CompanyId == request.CompanyId
                && (groupIds.Contains(l.AccountGroupId) || l.RouteId != null))
            .Select(l => new { l.Id, l.RouteId, l.IsActive })
            .ToListAsync(ct);
        var routeIds = routes.Select(r => r.Id).ToHashSet();
        // A party maps to its route only if that route is among this company's loaded routes. A
        // missing or unknown RouteId maps to null, which places the party in the "(No route)" row.
        LedgerLookup routeOfParty = customers.ToDictionary(c => c.Id,
            c => c.RouteId is { } id && routeIds.Contains(id) ? id : (Guid?)null);

        var voucherTypes = await _db.VoucherTypes.AsNoTracking()
            .Where(t => t.CompanyId == request.CompanyId)
            .Select(t => new { t.Id, t.Category })
            .ToListAsync(ct);
        // Credit notes are grouped with sales invoices, so their customer lines reduce the sales
        // value computed below.
        var orderTypes = voucherTypes.Where(t => t.Category == VoucherCategory.SalesOrder).Select(t => t.Id).ToList();
        var invoiceTypes = voucherTypes
            .Where(t => t.Category is VoucherCategory.Sales or VoucherCategory.CreditNote)
            .Select(t => t.Id).ToList();

        // Orders in the period, neither converted nor cancelled
        var orderRows = await _db.Vouchers.AsNoTracking()
            .Where(v => v.CompanyId == request.CompanyId
                && orderTypes.Contains(v.VoucherTypeId) && v.PartyLedgerId != null
                && v.VoucherDate >= request.From && v.VoucherDate <= request.To
                && v.ConvertedToInvoiceVoucherId == null
                && v.Status != VoucherStatus.Cancelled)
            .Select(v => new
            {
                PartyLedgerId = v.PartyLedgerId,
                Value = _db.VoucherItemLines.Where(i => i.VoucherId == v.Id).Sum(i => i.Amount)
            })
            .ToListAsync(ct);

        // Posted sales vouchers in the period, restricted to the customers above
        var customerIds = customers.Select(c => c.Id).ToList();
        // This query is left unexecuted and is composed into the next query as a subquery, so the
        // invoice ids are never loaded into memory.
        var invoiceIds = _db.Vouchers
                        .Where(v => v.CompanyId == request.CompanyId
                                 && invoiceTypes.Contains(v.VoucherTypeId)
                                 && v.VoucherDate >= request.From && v.VoucherDate <= request.To
                                 && v.Status == VoucherStatus.Posted)
                        .Select(v => v.Id);

        // Bills counts distinct vouchers with a debit line for the customer. Value is debits minus
        // credits. For example, an invoice debiting 500 and a credit note crediting 120 give Bills
        // 1 and Value 380.
        var salesRows = await _db.VoucherLines.AsNoTracking()
            .Where(l => invoiceIds.Contains(l.VoucherId) && customerIds.Contains(l.LedgerId))
            .GroupBy(l => l.LedgerId)
            .Select(g => new
            {
                LedgerId = g.Key,
                Bills = g.Where(x => (int)x.Side == (int)BalanceType.Debit).Select(x => x.VoucherId).Distinct().Count(),
                Value = g.Where(x => (int)x.Side == (int)BalanceType.Debit).Sum(x => x.Amount)
                      - g.Where(x => (int)x.Side == (int)BalanceType.Credit).Sum(x => x.Amount)
            })
            .ToListAsync(ct);

        var balances = await LoadSheetBuilder.BalancesAsync(_db, request.CompanyId, customerIds, ct);

        // Load sheets in the period, counted per route
        var sheets = await _db.LoadSheets.AsNoTracking()
            .Where(s => s.CompanyId == request.CompanyId
                && s.SheetDate >= request.From && s.SheetDate <= request.To
                && s.Status != LoadSheetStatus.Cancelled)
            .Select(s => s.RouteId).ToListAsync(ct);
        // The same normalisation applies to load-sheet route ids, so sheets on a null or unknown
        // route fall into the unrouted row.
        Guid? Norm(Guid? id) => id != null && routeIds.Contains(id.Value) ? id : null;
        // An order party that is not in the customer list also resolves to null and is counted as
        // unrouted.
        Guid? RouteOf(Guid partyId) => routeOfParty.TryGetValue(partyId, out var p) ? p : null;

        var salesmanIds = routes.Where(r => r.SalesmanId.HasValue)
            .Select(r => r.SalesmanId!.Value).Distinct().ToList();
        // When no route has a salesman, the Salesmen query is skipped.
        var salesmen = salesmanIds.Count == 0
            ? new Dictionary<Guid, string>()
            : await _db.Salesmen.AsNoTracking().Where(s => salesmanIds.Contains(s.Id))
                .ToDictionaryAsync(s => s.Id, s => s.Name, ct);

        RouteSummaryRowDto Build(Guid? routeId, string name, string? salesman)
        {
            // Each Build call scans every list in full, so the work grows with the number of
            // routes times the number of rows.
            var rc = customers.Where(c => Norm(c.RouteId) == routeId).ToList();
            var ro = orderRows.Where(o => RouteOf(o.PartyLedgerId!.Value) == routeId).ToList();
            var sr = salesRows.Where(s => RouteOf(s.LedgerId) == routeId).ToList();
            // Only positive balances add to outstanding. For example, customer balances of 200 and
            // -50 give 200.
            var outstanding = rc.Sum(c => balances.TryGetValue(c.Id, out var b) && b > 0 ? b : 0m);
            // Money totals are rounded to 2 decimals with midpoint values rounded away from zero,
            // so 10.005 becomes 10.01.
            return new RouteSummaryRowDto(routeId, name, salesman, rc.Count,
                rc.Count(c => c.IsActive == true), ro.Count, Math.Round(ro.Sum(o => o.Value), 2, MidpointRounding.AwayFromZero),
                sr.Sum(s => s.Bills), Math.Round(sr.Sum(s => s.Value), 2, MidpointRounding.AwayFromZero),
                Math.Round(outstanding, 2, MidpointRounding.AwayFromZero),
                sheets.Count(s => Norm(s) == routeId));
        }

        // A route whose salesman id has no matching salesman gets a null salesman name.
        var result = routes.OrderBy(r => r.SortOrder).ThenBy(r => r.Name, StringComparer.OrdinalIgnoreCase)
            .Select(r => Build(r.Id, r.Name,
                r.SalesmanId.HasValue && salesmen.TryGetValue(r.SalesmanId.Value, out var n) ? n : null))
            .ToList();

        // The unrouted row is built like the others but added last. Outstanding balance or load
        // sheets alone do not cause it to be added.
        var unrouted = Build(null, "(No route)", null);
        if (unrouted.Customers > 0 || unrouted.Orders > 0 || unrouted.Invoices > 0)
        {
            result.Add(unrouted);
        }

        return result;
    }
}
