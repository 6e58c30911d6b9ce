/*
 * Returns the distinct entity names found in one company's audit log, sorted, so each name appears
 * once however many entries share it.
 */
using BranoRel.Application.Common.Interfaces;
using MediatR;
using Microsoft.EntityFrameworkCore;

namespace BranoRel.Application.Features.AuditLogs.Queries;

public record GetAuditLogEntityNamesQuery(Guid CompanyId) : IRequest<IReadOnlyList<string>>, ICompanyScopedRequest;

public class GetAuditLogEntityNamesQueryHandler : IRequestHandler<GetAuditLogEntityNamesQuery, IReadOnlyList<string>>
{
    private readonly IApplicationDbContext _db;
    public GetAuditLogEntityNamesQueryHandler(IApplicationDbContext db) => _db = db;

    public async Task<IReadOnlyList<string>> Handle(GetAuditLogEntityNamesQuery request, CancellationToken cancellationToken)
    {
        // Filtering by company first keeps other companies' names out. Tracking is off because the
        // result is only read, and a company with no entries gets an empty list.
        return await _db.AuditLogs
            .AsNoTracking()
            .Where(a => a.CompanyId == request.CompanyId)
            .Select(a => a.EntityName)
            .Distinct()
            .OrderBy(n => n)
            .ToListAsync(cancellationToken);
    }
}
