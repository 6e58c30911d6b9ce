/*
 * Lists a company's custom reports as summary DTOs sorted by name, without their definition JSON.
 */
using BranoRel.Application.Common.Interfaces;
using BranoRel.Domain.Entities.Reports;
using MediatR;
using Microsoft.EntityFrameworkCore;

namespace BranoRel.Application.Features.Designer.Reports;

public record GetCustomReportsQuery(Guid CompanyId) : IRequest<IReadOnlyList<CustomReportSummaryDto>>, ICompanyScopedRequest;

public class GetCustomReportsQueryHandler : IRequestHandler<GetCustomReportsQuery, IReadOnlyList<CustomReportSummaryDto>>
{
    private readonly IApplicationDbContext _db;
    public GetCustomReportsQueryHandler(IApplicationDbContext db) => _db = db;

    /// <summary>
    /// Filtering and ordering are part of the database query, while the Summary mapping runs in
    /// memory on the loaded entities; a company with no reports gets an empty list.
    /// </summary>
    public async Task<IReadOnlyList<CustomReportSummaryDto>> Handle(GetCustomReportsQuery request, CancellationToken ct) =>
        (await _db.CustomReports.AsNoTracking().Where(r => r.CompanyId == request.CompanyId)
            .OrderBy(r => r.Name).ToListAsync(ct))
        .Select(CustomReportRules.Summary).ToList();
}
