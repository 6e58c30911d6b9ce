/*
 * Answers the assignments query by reading the requested company's assignments without change
 * tracking. It sorts them by ledger name and projects each into a flat DTO that pairs the ledger's
 * name, GSTIN and phone with the price-list name, slab, dates and active flag.
 */
using BranoRel.Application.Common.Interfaces;
using BranoRel.Application.Features.PriceLists.Dtos;
using MediatR;
using Microsoft.EntityFrameworkCore;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using System.Linq;

namespace BranoRel.Application.Features.PriceLists.Queries;

public class GetCustomerPriceListAssignmentsQueryHandler : IRequestHandler<GetCustomerPriceListAssignmentsQuery, List<CustomerPriceListAssignmentDto>>
{
    private readonly IApplicationDbContext _context;

    public GetCustomerPriceListAssignmentsQueryHandler(IApplicationDbContext context)
    {
        _context = context;
    }

    public async Task<List<CustomerPriceListAssignmentDto>> Handle(GetCustomerPriceListAssignmentsQuery request, CancellationToken cancellationToken)
    {
        return await _context.CustomerPriceListAssignments
            .AsNoTracking()
            .Include(a => a.Ledger)
            .Include(a => a.PriceList)
            .Where(a => a.CompanyId == request.CompanyId)
            .OrderBy(a => a.Ledger.Name)
            .Select(a => new CustomerPriceListAssignmentDto(
                a.Id, 
                a.CompanyId, 
                a.LedgerId, 
                a.Ledger.Name,
                a.Ledger.Gstin,
                a.Ledger.PhoneNumber,
                a.PriceListId, 
                a.PriceList != null ? a.PriceList.Name : null, 
                a.SlabName, 
                a.StartDate, 
                a.EndDate, 
                a.IsActive))
            .ToListAsync(cancellationToken);
    }
}
