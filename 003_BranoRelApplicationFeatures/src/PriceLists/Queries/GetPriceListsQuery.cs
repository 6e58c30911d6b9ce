/*
 * Returns every price list of one company, with active lists first and then the newest by creation
 * time. The database query reads the plain fields, the raw slab JSON and a count of distinct stock
 * items. The slabs are then parsed in memory. If a row's slab JSON can't be read, that row gets an
 * empty slab list and the request still succeeds.
 */
using BranoRel.Application.Common.Interfaces;
using BranoRel.Application.Features.PriceLists.Dtos;
using MediatR;
using Microsoft.EntityFrameworkCore;

namespace BranoRel.Application.Features.PriceLists.Queries;

public record GetPriceListsQuery(Guid CompanyId) : IRequest<List<PriceListDto>>, ICompanyScopedRequest;

public class GetPriceListsQueryHandler : IRequestHandler<GetPriceListsQuery, List<PriceListDto>>
{
    private readonly IApplicationDbContext _context;

    public GetPriceListsQueryHandler(IApplicationDbContext context)
    {
        _context = context;
    }

    public async Task<List<PriceListDto>> Handle(GetPriceListsQuery request, CancellationToken cancellationToken)
    {
        // AsNoTracking fits this read-only listing. Sorting IsActive in descending order puts true
        // before false.
        var query = _context.PriceLists.AsNoTracking()
            .Where(p => p.CompanyId == request.CompanyId)
            .OrderByDescending(p => p.IsActive)
            .ThenByDescending(p => p.CreatedAtUtc);

        // Slabs are serialized to a JSON string column, so they must be materialized
        // before the JSON-to-DTO conversion.
        var rows = await query
            .Select(p => new
            {
                p.Id,
                p.CompanyId,
                p.Name,
                p.StartDate,
                p.EndDate,
                p.IsActive,
                p.SlabsJson,
                ItemCount = p.Items.Select(i => i.StockItemId).Distinct().Count()
            })
            .ToListAsync(cancellationToken);

        return rows.Select(p =>
        {
            List<string> slabs;
            // A bad value in one row is caught so the other rows are still returned. A JSON null
            // literal deserializes to null, which is why the code falls back to an empty list.
            try
            {
                slabs = System.Text.Json.JsonSerializer.Deserialize<List<string>>(p.SlabsJson) ?? new List<string>();
            }
            catch
            {
                slabs = new List<string>();
            }
            return new PriceListDto(p.Id, p.CompanyId, p.Name, p.StartDate, p.EndDate, p.IsActive, slabs, p.ItemCount);
        }).ToList();
    }
}
