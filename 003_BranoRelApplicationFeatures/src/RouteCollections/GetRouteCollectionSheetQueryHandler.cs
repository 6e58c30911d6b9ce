using BranoRel.Application.Common;
using BranoRel.Application.Common.Interfaces;
using BranoRel.Application.Features.LoadSheets;
using BranoRel.Domain.Entities.Accounting;
using BranoRel.Shared.Exceptions;
using MediatR;
using Microsoft.EntityFrameworkCore;

namespace BranoRel.Application.Features.RouteCollections;

/// <summary>
/// Read-only — assembles the collection-sheet printout from real numbers only.
/// Three entry shapes share one assembly path:
///   · a load sheet (ملف تحميل) — the page's customers are the ones loaded on it,
///     in load order, and its invoices are stamped so reprinting reads the same
///     from any day.
///   · a single customer account (no route given) — its whole balance.
///   · a route — every customer on it, with that day's open balances and the
///     cash taken home.
/// Totals are never stored.
/// </summary>
public class GetRouteCollectionSheetQueryHandler : IRequestHandler<GetRouteCollectionSheetQuery, RouteCollectionSheetDto>
{
    private readonly IApplicationDbContext _db;
    public GetRouteCollectionSheetQueryHandler(IApplicationDbContext db) => _db = db;

    public async Task<RouteCollectionSheetDto> Handle(GetRouteCollectionSheetQuery request, CancellationToken ct)
    {
        var date = request.Date ?? BusinessClock.Today;
        var routeId = request.RouteId;                       // the request's route; a sheet fills it in when none is given
        string? routeName = null, sheetNumber = null,
                driverName = null, driverPhone = null, salesman = null;

        // The customers to show. A load sheet request reads its own loaded customers
        // and stamps its invoices, which is what makes a re-print match what was
        // loaded; a single account (customer drilldown) walks its whole account.
        var loadSequence = new Dictionary<Guid, int>();
        var sheetInvoices = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        List<Guid> ledgerIds;
        if (request.LoadSheetId is { } sheetId)
        {
            var sheet = await _db.LoadSheets.AsNoTracking().FirstOrDefaultAsync(s => s.Id == sheetId && s.CompanyId == request.CompanyId, ct)
                ?? throw new NotFoundException("Load sheet", sheetId);
            sheetNumber = sheet.Number;
            // A route given in the request takes precedence over the sheet's own route.
            routeId ??= sheet.RouteId;
            routeName = sheet.RouteName;
            driverName = sheet.DriverName;
            driverPhone = sheet.DriverPhone;
            var voucherIds = await _db.LoadSheetVouchers.AsNoTracking()
                .Where(v => v.LoadSheetId == sheetId).OrderBy(v => v.Sequence).Select(v => v.VoucherId).ToListAsync(ct);
            var loadedBills = (await LoadSheetBuilder.LoadBillsAsync(_db, request.CompanyId, voucherIds, ct))
                .ToDictionary(b => b.VoucherId);
            // The page's customers = the sheet's loaded customers, numbered in load order.
            var n = 0;
            foreach (var voucherId in voucherIds)
            {
                // A voucher the bill loader did not return for this company is skipped rather than
                // failing the reprint.
                if (!loadedBills.TryGetValue(voucherId, out var b)) continue;
                sheetInvoices.Add(b.VoucherNumber);
                // A customer is numbered where their first bill appears in load order, starting at
                // 1. Later bills for the same customer keep that number.
                if (b.PartyLedgerId is { } pid && !loadSequence.ContainsKey(pid)) loadSequence[pid] = ++n;
            }
            ledgerIds = loadSequence.Keys.ToList();
        }
        else if (request.LedgerId is { } partyId && request.RouteId is null)
        {
            // One account → its whole balance.
            if (!await _db.Ledgers.AsNoTracking().AnyAsync(l => l.Id == partyId && l.CompanyId == request.CompanyId, ct))
                throw new NotFoundException("Ledger", partyId);
            ledgerIds = new List<Guid> { partyId };
        }
        else
        {
            ledgerIds = await (from l in _db.Ledgers.AsNoTracking()
                               where l.CompanyId == request.CompanyId && l.RouteId == routeId
                               select l.Id).ToListAsync(ct);
        }

        if (routeId is { } rid)
        {
            var route = await (from r in _db.SalesRoutes.AsNoTracking()
                               where r.Id == rid && r.CompanyId == request.CompanyId
                               select new { r.Name, r.SalesmanId }).FirstOrDefaultAsync(ct);
            if (route is not null)
            {
                routeName ??= route.Name;
                if (route.SalesmanId is { } sid)
                    salesman = await _db.Salesmen.AsNoTracking().Where(s => s.Id == sid).Select(s => s.Name).FirstOrDefaultAsync(ct);
            }
            else if (request.LoadSheetId is null)
                throw new NotFoundException("Route", rid);
        }

        var ledgers = await (from l in _db.Ledgers.AsNoTracking()
                             where l.CompanyId == request.CompanyId && ledgerIds.Contains(l.Id)
                             select new { l.Id, l.Name, l.PhoneNumber, l.Address }).ToListAsync(ct);

        var bills = await RouteCollectionData.OpenBillsAsync(_db, request.CompanyId, date, ledgerIds, ct);

        // Each customer's current balance — the row total.
        var balances = await LoadSheetBuilder.BalancesAsync(_db, request.CompanyId, ledgerIds, ct);

        // Per-customer cash collected on this date; cancelled collections don't count.
        var collectedToday = new Dictionary<Guid, decimal>();
        // Every non-cancelled collection for the company on that date is read. The dictionary is
        // keyed by ledger, and only the listed customers' entries are used.
        var lineJsons = await (from c in _db.RouteCollections.AsNoTracking()
                               where c.CompanyId == request.CompanyId && c.CollectionDate == date && c.Status != RouteCollectionStatus.Cancelled
                               select c.LinesJson).ToListAsync(ct);
        foreach (var json in lineJsons)
            foreach (var l in RouteCollectionData.Lines(json))
                collectedToday[l.LedgerId] = collectedToday.GetValueOrDefault(l.LedgerId) + l.Amount;

        var customers = new List<RouteCollectionCustomerDto>();
        foreach (var c in ledgers)
        {
            var (open, previouslyCollected) = bills.TryGetValue(c.Id, out var ob)
                ? ob : (new List<RouteCollectionRules.OpenBill>(), 0m);
            var billDtos = open
                .OrderBy(b => b.BillDate ?? DateOnly.MaxValue).ThenBy(b => b.BillReference, StringComparer.OrdinalIgnoreCase)
                .Select(b =>
                {
                    var ageRef = b.DueDate ?? b.BillDate;
                    // Age counts only when the due date (or the bill date if there is no due date)
                    // is before the sheet date. A bill due 10 days earlier shows 10. A bill dated
                    // the same day or later, or with no date, shows no age.
                    var pfOld = ageRef is { } a && a < date ? date.DayNumber - a.DayNumber : (int?)null;
                    // A debit row's Original is its own amount; on-account rows
                    // (payment/credit, already negative) have none — show what's left.
                    return new RouteCollectionBillDto(b.BillReference, b.InvoiceNumber, b.BillDate, b.DueDate,
                        pfOld, b.Original > 0 ? b.Original : b.Pending, b.Pending, b.IsOnAccount,
                        sheetInvoices.Contains(b.InvoiceNumber ?? b.BillReference) || sheetInvoices.Contains(b.BillReference));
                })
                .ToList();
            // Rounding goes to 2 places away from zero, so 10.005 becomes 10.01. The grand total
            // adds these rounded figures.
            var total = Math.Round(balances.GetValueOrDefault(c.Id), 2, MidpointRounding.AwayFromZero);
            // No lingering balance and nothing open today: keep the row only when it is
            // part of what was loaded/requested rather than a route-wide settled list.
            if (!request.IncludeSettled && billDtos.Count == 0 && total <= 0m
                && request.LoadSheetId is null && request.LedgerId is null) continue;

            customers.Add(new RouteCollectionCustomerDto(
                c.Id, c.Name, c.PhoneNumber, c.Address,
                loadSequence.TryGetValue(c.Id, out var sequence) ? sequence : 0,
                total, previouslyCollected,
                Math.Round(collectedToday.GetValueOrDefault(c.Id), 2, MidpointRounding.AwayFromZero),
                billDtos));
        }
        // Load-sheet pages keep load order. Every customer there has a nonzero number because the
        // ledgers came from the load sequence. Other pages sort by name and are renumbered from 1.
        if (request.LoadSheetId is not null)
            customers = customers.OrderBy(c => c.Sequence).ToList();
        else
            customers = customers.OrderBy(c => c.Name, StringComparer.OrdinalIgnoreCase)
                .Select((c, i) => c with { Sequence = i + 1 }).ToList();

        // The register a cash customer pays into — optional on the printout.
        var cash = (await RouteCollectionData.CashLedgersAsync(_db, request.CompanyId, ct)).FirstOrDefault(c => !c.IsBank);

        // The sheet total is the sum of row balances after filtering, so dropped settled rows add
        // nothing to it.
        return new RouteCollectionSheetDto(date, routeId, routeName, request.LoadSheetId, sheetNumber,
            salesman, driverName, driverPhone, customers,
            customers.Sum(c => c.TotalPending), cash?.Id, cash?.Name);
    }
}
