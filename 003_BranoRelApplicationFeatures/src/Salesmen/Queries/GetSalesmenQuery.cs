/*
 * Lists one company's salesmen as DTOs sorted by name, leaving out deactivated ones unless the
 * query asks for them. The filter, the ordering and the projection are built as one query
 * expression, and ToListAsync runs it.
 */
using BranoRel.Application.Common.Interfaces;
using BranoRel.Application.Features.Salesmen.Dtos;
using MediatR;
using Microsoft.EntityFrameworkCore;

namespace BranoRel.Application.Features.Salesmen.Queries;

/// <param name="IncludeInactive">true also returns deactivated salesmen; otherwise only active ones are listed.</param>
public record GetSalesmenQuery(Guid CompanyId, bool IncludeInactive = false)
    : IRequest<IReadOnlyCollection<SalesmanDto>>, ICompanyScopedRequest;

public class GetSalesmenQueryHandler : IRequestHandler<GetSalesmenQuery, IReadOnlyCollection<SalesmanDto>>
{
    private readonly IApplicationDbContext _db;
    public GetSalesmenQueryHandler(IApplicationDbContext db) => _db = db;

    /// <summary>
    /// When IncludeInactive is set, the condition `request.IncludeInactive || s.IsActive` holds for
    /// every row, so only the company filter applies. A company with no matching salesmen gets an
    /// empty list, not null.
    /// </summary>
    public async Task<IReadOnlyCollection<SalesmanDto>> Handle(GetSalesmenQuery request, CancellationToken cancellationToken) =>
        await _db.Salesmen.Where(s => s.CompanyId == request.CompanyId && (request.IncludeInactive || s.IsActive)).OrderBy(s => s.Name)
            .Select(s => new SalesmanDto(s.Id, s.Name, s.Code, s.PhoneNumber, s.Email, s.IsActive)).ToListAsync(cancellationToken);
}
