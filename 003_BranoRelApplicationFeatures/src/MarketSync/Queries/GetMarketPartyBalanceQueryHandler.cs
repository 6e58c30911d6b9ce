/*
 * Resolves one debtor ledger of a company and builds its balance summary. That summary holds the
 * running balance, pending bills with their overdue total, open sales orders, the last posted
 * invoice and receipt, and the route name. Handle looks the ledger up by the first identifier
 * supplied, in the order id, GSTIN, phone, and returns null when nothing matches.
 * LastDocumentAsync runs twice, once for sales-type vouchers on the debit side and once for
 * receipts on the credit side.
 */
using BranoRel.Application.Common.Interfaces;
using BranoRel.Application.Features.LoadSheets;
using BranoRel.Application.Features.MarketSync.Dtos;
using BranoRel.Application.Features.Ledgers.Queries;
using BranoRel.Application.Features.Routes;
using BranoRel.Domain.Entities.Accounting;
using BranoRel.Domain.Enums;
using MediatR;
using Microsoft.EntityFrameworkCore;

namespace BranoRel.Application.Features.MarketSync.Queries;


/// <summary>Full balance picture for one debtor inside a route-management market — resolved by Ledger id, GSTIN, or phone.</summary>
public class GetMarketPartyBalanceQueryHandler : IRequestHandler<GetMarketPartyBalanceQuery, MarketPartyBalanceDto>
{
    private readonly IApplicationDbContext _db;
    private readonly ISender              _sender;

    public GetMarketPartyBalanceQueryHandler(IApplicationDbContext db, ISender sender)
    {
        _db     = db;
        _sender = sender;
    }

    public async Task<MarketPartyBalanceDto> Handle(GetMarketPartyBalanceQuery request, CancellationToken ct)
    {
        // Ledgers in these account groups, together with any ledger assigned to a route, form the
        // search scope for all three lookup modes.
        var debtorGroups = await DebtorLedgers.GroupIdsAsync(_db, request.CompanyId, ct);

        IQueryable<Ledger> q = _db.Ledgers.AsNoTracking()
            .Where(l => l.CompanyId == request.CompanyId && (debtorGroups.Contains(l.AccountGroupId) || l.RouteId != null));

        Guid? ledgerId = null;
        // A non-empty id takes precedence even when GSTIN or phone is also given, and it must fall
        // inside the scope above or the result is null.
        if (request.CustomerLedgerId is { } id && id != Guid.Empty)
        {
            ledgerId = await q.Where(l => l.Id == id).Select(l => (Guid?)l.Id).FirstOrDefaultAsync(ct);
        }
        else if (!string.IsNullOrWhiteSpace(request.Gstin))
        {
            // When several ledgers share the normalized GSTIN, ordering by IsActive descending
            // puts an active one first.
            var gstin = request.Gstin.Trim().ToUpperInvariant();
            ledgerId = await q.Where(l => l.Gstin == gstin)
                .OrderByDescending(l => l.IsActive)
                .Select(l => (Guid?)l.Id)
                .FirstOrDefaultAsync(ct);
        }
        else if (!string.IsNullOrWhiteSpace(request.Phone))
        {
            // Only digits are kept, then the last ten. For example, "+91 98765-43210" gives
            // "919876543210", which becomes "9876543210".
            var digits = new string(request.Phone.Where(char.IsDigit).ToArray());
            var last10 = digits.Length > 10 ? digits[^10..] : digits;
            // With fewer than seven digits no lookup runs, so ledgerId stays null.
            if (last10.Length >= 7)
            {
                // The database prefilter matches the last seven digits ("6543210" in the example)
                // against the stored number with spaces and hyphens removed. Numbers written with
                // other separators are not found here.
                var candidates = await q.Where(l => l.PhoneNumber != null && l.PhoneNumber.Replace(" ", "").Replace("-", "").Contains(last10.Substring(last10.Length - 7)))
                    .Select(l => new { l.Id, l.PhoneNumber, l.IsActive })
                    .ToListAsync(ct);
                // The in-memory check then requires the stored number's digits to end with the
                // full ten-digit tail, and active ledgers are preferred.
                ledgerId = candidates
                    .Where(l => new string((l.PhoneNumber ?? "").Where(char.IsDigit).ToArray()).EndsWith(last10, StringComparison.Ordinal))
                    .OrderByDescending(l => l.IsActive)
                    .Select(l => (Guid?)l.Id)
                    .FirstOrDefault();
            }
        }

        // Callers get null despite the non-nullable return type when no ledger resolves.
        if (ledgerId is null)
            return null!;

        // This loads the full row without the scope filter, because the id already came from a
        // scoped query.
        var ledger = await _db.Ledgers.AsNoTracking().FirstAsync(l => l.Id == ledgerId.Value, ct);

        var balances = await LoadSheetBuilder.BalancesAsync(_db, request.CompanyId, new[] { ledger.Id }, ct);
        // A ledger absent from the result counts as zero. A positive value is reported as Debit
        // further down.
        var creditBalance = balances.TryGetValue(ledger.Id, out var b) ? b : 0m;

        // Pending bills, sorted by bill date
        var pending = await _sender.Send(
            new GetLedgerPendingBillsQuery(request.CompanyId, ledger.Id), ct);
        var bills = pending
            .Select(x => new MarketPartyBillDto(x.BillReference, x.BillDate, x.DueDate, x.OriginalAmount, x.PendingAmount,
                x.PendingBalanceType.ToString(), Math.Max(0, x.OverdueDays ?? 0)))
            .OrderBy(x => x.BillDate ?? DateOnly.MinValue)   // oldest bills first
            .ToList();
        // Only debit-side bills with positive overdue days count, while the bill list clamps
        // negative overdue days to zero.
        var overdue = pending.Where(x => (x.OverdueDays ?? 0) > 0 && x.PendingBalanceType == BalanceType.Debit);
        var overdueAmount = overdue.Sum(x => x.PendingAmount);

        // Voucher types by category — Order (9), Sales (5/19), Receipt (3)
        var voucherTypes = await _db.VoucherTypes.AsNoTracking()
            .Where(t => t.CompanyId == request.CompanyId)
            .Select(t => new { t.Id, t.Category })
            .ToListAsync(ct);
        // Any of these lists may be empty. An empty order list yields no pending loads, and
        // LastDocumentAsync returns null for an empty list.
        var orderTypes      = voucherTypes.Where(t => t.Category == VoucherCategory.SalesOrder).Select(t => t.Id).ToList();
        var salesTypes      = voucherTypes.Where(t => t.Category == VoucherCategory.Sales || t.Category == VoucherCategory.DeliveryNote).Select(t => t.Id).ToList();
        var receiptTypes    = voucherTypes.Where(t => t.Category == VoucherCategory.Receipt).Select(t => t.Id).ToList();

        // Open orders not yet converted to an invoice, one total per order
        var pendingLoads = await _db.Vouchers.AsNoTracking()
            .Where(v => v.CompanyId == request.CompanyId && orderTypes.Contains(v.VoucherTypeId)
                        && v.PartyLedgerId == ledger.Id
                        && v.ConvertedToInvoiceVoucherId == null
                        && v.Status != VoucherStatus.Cancelled
                        && v.Status != VoucherStatus.Rejected)
            .Select(v => _db.VoucherItemLines.Where(i => i.VoucherId == v.Id).Sum(i => (decimal?)i.Amount) ?? 0m)
            .ToListAsync(ct);

        // The invoice lookup takes sales and delivery-note types, so a delivery note can be
        // reported as the last invoice.
        var lastInvoice = await LastDocumentAsync(request.CompanyId, ledger.Id, salesTypes, BalanceType.Debit, ct);
        var lastReceipt = await LastDocumentAsync(request.CompanyId, ledger.Id, receiptTypes, BalanceType.Credit, ct); // receipts are credit side

        var routeId = ledger.RouteId;
        string? routeName = null;
        // The route id is reported only when the route row is found, so a dangling RouteId comes
        // back as null for both fields.
        if (routeId is not null)
        {
            routeName = await _db.SalesRoutes.AsNoTracking()
                .Where(r => r.Id == routeId)
                .Select(r => r.Name)
                .FirstOrDefaultAsync(ct);
        }

        // A missing limit becomes zero, which makes available credit null. For example, a limit of
        // 50000 and a debit balance of 12000 give 38000, and a credit balance leaves the full
        // limit available.
        var creditLimit = ledger.CreditLimit ?? 0m;

        // The balance is sent as an absolute value with a side label, and exactly zero is labelled
        // Debit.
        return new MarketPartyBalanceDto(
            ledger.Id, ledger.Name, ledger.PhoneNumber, ledger.Gstin, routeName is not null ? routeId : null, routeName,
            creditLimit, ledger.CreditPeriodDays ?? 0, ledger.OpeningBalance, ledger.OpeningBalanceType.ToString(),
            Math.Round(Math.Abs(creditBalance), 2, MidpointRounding.AwayFromZero), creditBalance >= 0 ? "Debit" : "Credit",
            creditLimit > 0 ? Math.Round(creditLimit - Math.Max(0m, creditBalance), 2, MidpointRounding.AwayFromZero) : null,
            Math.Round(overdueAmount, 2, MidpointRounding.AwayFromZero), pendingLoads.Count, Math.Round(pendingLoads.Sum(), 2, MidpointRounding.AwayFromZero),
            lastInvoice, lastReceipt, bills, DateTime.UtcNow);
    }

    private async Task<MarketPartyDocumentDto> LastDocumentAsync(
        Guid companyId, Guid ledgerId, List<Guid> typeIds, BalanceType side, CancellationToken ct)
    {
        // With no matching voucher types the query is skipped and null is returned.
        if (typeIds.Count == 0)
            return null!;

        // Only posted vouchers on the given side of this party's line count. Ties on voucher
        // date are broken by creation time so the newest entry wins.
        var last = await (from l in _db.VoucherLines.AsNoTracking()
                          join v in _db.Vouchers.AsNoTracking()
                              on l.VoucherId equals v.Id
                          where v.CompanyId == companyId
                                && typeIds.Contains(v.VoucherTypeId)
                                && v.Status == VoucherStatus.Posted
                                && l.LedgerId == ledgerId
                                && l.Side == side
                          orderby v.VoucherDate descending, v.CreatedAtUtc descending
                          select new { v.Id, v.VoucherNumber, v.VoucherDate, l.Amount })
            .FirstOrDefaultAsync(ct);

        // The amount is the party's line amount on that voucher, not the voucher total.
        return last is null ? null! : new MarketPartyDocumentDto(last.Id, last.VoucherNumber, last.VoucherDate, last.Amount);
    }
}
