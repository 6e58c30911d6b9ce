using BranoRel.Application.Common.Interfaces;
using BranoRel.Application.Features.PriceLists.Dtos;
using MediatR;
using Microsoft.EntityFrameworkCore;

namespace BranoRel.Application.Features.PriceLists.Queries;

// Read side of the customer price list assignment.
// Given a party + a date, returns the slab + price list name + rate map.
//
// Backfill semantics: an assignment may be registered after the fact with any
// date range, including one that lies in the past. The lookup only checks that
// the voucher date falls inside the assignment's range, so an order dated
// inside a past range still finds the slab and loads its rates.
public class GetCustomerActivePricingQueryHandler : IRequestHandler<GetCustomerActivePricingQuery, CustomerActivePricingSlabDto>
{
    private readonly IApplicationDbContext _context;

    public GetCustomerActivePricingQueryHandler(IApplicationDbContext context)
    {
        _context = context;
    }

    public async Task<CustomerActivePricingSlabDto> Handle(GetCustomerActivePricingQuery request, CancellationToken cancellationToken)
    {
        // A null voucher date means today in UTC, and only the calendar day is kept, so the range
        // checks below compare whole days and an end date includes its last day.
        var targetDate = (request.VoucherDate ?? DateTime.UtcNow).Date;

        // A missing start or end date leaves that side of the range open. When ranges overlap, the
        // latest start wins, and the newest row breaks ties.
        var assignment = await _context.CustomerPriceListAssignments
            .AsNoTracking()
            .Include(a => a.PriceList)
            .AsSingleQuery()
            .Where(a =>
                a.CompanyId == request.CompanyId &&
                a.LedgerId == request.LedgerId &&
                a.IsActive &&
                (!a.StartDate.HasValue || a.StartDate.Value.Date <= targetDate) &&
                (!a.EndDate.HasValue || a.EndDate.Value.Date >= targetDate))
            .OrderByDescending(a => a.StartDate)
            .ThenByDescending(a => a.CreatedAtUtc)
            .FirstOrDefaultAsync(cancellationToken);

        // History is returned for every branch — including the no-slab case.
        // An operator might invoice a customer with no contracted slab right
        // now, but who has a history of paying 500 for pallets. We want the
        // form to offer that as a suggestion. Clean separation: PriceListId
        // is null/HasActiveSlab=false; LastBilledRates is populated. Either signal
        // is useful to the UI.
        var rates = await GetCustomerLastBilledRatesQueryHandler.LoadAsync(
            _context, request.CompanyId, request.LedgerId, request.VoucherDate, cancellationToken);
        // The loaded rates are copied into a new dictionary, so every returned DTO gets its own
        // map.
        var lastBilledRates = new Dictionary<Guid, decimal>(rates);

        // A customer with no active assignment on the date gets HasActiveSlab false and no rates, but
        // still receives its billing history.
        if (assignment is null)
        {
            return new CustomerActivePricingSlabDto(
                HasActiveSlab: false,
                SlabName: null,
                PriceListId: null,
                PriceListName: null,
                StartDate: null,
                EndDate: null,
                ItemRates: new Dictionary<Guid, decimal>(),
                LastBilledRates: lastBilledRates);
        }

        var priceListId = assignment.PriceListId;
        // A null or empty-Guid PriceListId counts as unbound, and the rates come from the
        // company's newest active price list instead.
        if (!priceListId.HasValue || priceListId.Value == Guid.Empty)
        {
            // Slab exists but has no PriceList bound yet — fall back to the
            // company's most recently created active price list.
            var globalPriceList = await _context.PriceLists
                .AsNoTracking()
                .Where(p => p.CompanyId == request.CompanyId && p.IsActive)
                .OrderByDescending(p => p.CreatedAtUtc)
                .FirstOrDefaultAsync(cancellationToken);

            priceListId = globalPriceList?.Id;
        }

        // No price list was found even after the fallback, so the slab is still reported as
        // present but with an empty rate map. The UI can then rely on LastBilledRates alone.
        if (!priceListId.HasValue)
        {
            return new CustomerActivePricingSlabDto(
                HasActiveSlab: true,
                SlabName: assignment.SlabName,
                PriceListId: null,
                PriceListName: null,
                StartDate: assignment.StartDate,
                EndDate: assignment.EndDate,
                ItemRates: new Dictionary<Guid, decimal>(),
                LastBilledRates: lastBilledRates);
        }

        // Rates = the slab's own rates. When multiple rows collide for a
        // (PriceList, SlabName, StockItem) triple — which could happen in
        // legacy data — take MAX.
        var ratesByStock = await _context.PriceListItems
            .AsNoTracking()
            .Where(i => i.PriceListId == priceListId.Value
                     && i.Rate > 0m
                     && i.SlabName.ToLower() == assignment.SlabName.ToLower())
            .GroupBy(i => i.StockItemId)
            .Select(g => new { StockItemId = g.Key, Rate = g.Max(x => x.Rate) })
            .ToDictionaryAsync(i => i.StockItemId, i => i.Rate, cancellationToken);

        // The included PriceList is null when the fallback list was used, so its name is looked up
        // by id. It stays null only if that list has no row.
        var priceListName = assignment.PriceList?.Name
                          ?? await _context.PriceLists
                               .Where(p => p.Id == priceListId.Value)
                               .Select(p => p.Name)
                               .FirstOrDefaultAsync(cancellationToken);

        return new CustomerActivePricingSlabDto(
            HasActiveSlab: true,
            SlabName: assignment.SlabName,
            PriceListId: priceListId,
            PriceListName: priceListName,
            StartDate: assignment.StartDate,
            EndDate: assignment.EndDate,
            ItemRates: ratesByStock,
            LastBilledRates: lastBilledRates);
    }
}
