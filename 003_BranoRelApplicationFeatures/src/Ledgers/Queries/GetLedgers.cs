/*
 * Returns one page of a company's ledgers, sorted by name and optionally filtered by a search term
 * on name or alias. It counts matches before paging, so the page metadata covers the whole
 * filtered set. Each ledger is then mapped with its account group name.
 */
using BranoRel.Application.Common.Interfaces;
using BranoRel.Application.Common.Mappings;
using BranoRel.Application.Features.Ledgers.Dtos;
using BranoRel.Shared.Pagination;
using MediatR;
using Microsoft.EntityFrameworkCore;

namespace BranoRel.Application.Features.Ledgers.Queries;

public class GetLedgersQueryHandler : IRequestHandler<GetLedgersQuery, PagedList<LedgerDto>>
{
    private readonly IApplicationDbContext _db;
    private readonly ILedgerMapper _mapper;

    public GetLedgersQueryHandler(IApplicationDbContext db, ILedgerMapper mapper)
    {
        _db = db;
        _mapper = mapper;
    }

    public async Task<PagedList<LedgerDto>> Handle(GetLedgersQuery request, CancellationToken cancellationToken)
    {
        var query = _db.Ledgers
            .AsNoTracking()
            .Include(l => l.AccountGroup)
            .Where(l => l.CompanyId == request.CompanyId);

        // A blank or whitespace-only term applies no filter. Otherwise a ledger matches when its
        // name or its non-null alias contains the term.
        if (!string.IsNullOrWhiteSpace(request.Pagination.SearchTerm))
            query = query.Where(l =>
                l.Name.Contains(request.Pagination.SearchTerm) ||
                (l.Alias != null && l.Alias.Contains(request.Pagination.SearchTerm)));

        // Counting after filtering but before Skip/Take makes totalCount the number of all
        // matches, not just this page.
        var totalCount = await query.CountAsync(cancellationToken);

        query = request.Pagination.SortDescending
            ? query.OrderByDescending(l => l.Name)
            : query.OrderBy(l => l.Name);

        var items = await query
            .Skip((request.Pagination.PageNumber - 1) * request.Pagination.PageSize)
            .Take(request.Pagination.PageSize)
            .ToListAsync(cancellationToken);

        var dtos = items.Select(l => _mapper.ToDto(l, l.AccountGroup?.Name)).ToList();
        return PagedList<LedgerDto>.Create(dtos, request.Pagination.PageNumber, request.Pagination.PageSize, totalCount);
    }
}
