/*
 * Loads one custom report for a company and returns it as a full DTO that includes its definition
 * JSON.
 */
using BranoRel.Application.Common.Interfaces;
using BranoRel.Domain.Entities.Reports;
using MediatR;
using Microsoft.EntityFrameworkCore;
using BranoRel.Shared.Exceptions;

namespace BranoRel.Application.Features.Designer.Reports;

public record GetCustomReportQuery(Guid CompanyId, Guid ReportId) : IRequest<CustomReportDto>, ICompanyScopedRequest;

public class GetCustomReportQueryHandler : IRequestHandler<GetCustomReportQuery, CustomReportDto>
{
    private readonly IApplicationDbContext _db;
    public GetCustomReportQueryHandler(IApplicationDbContext db) => _db = db;

    public async Task<CustomReportDto> Handle(GetCustomReportQuery request, CancellationToken ct)
    {
        // Matching on both Id and CompanyId makes another company's report look not found instead
        // of returning it; AsNoTracking is used because the entity is only read.
        var report = await _db.CustomReports.AsNoTracking()
            .FirstOrDefaultAsync(x => x.Id == request.ReportId && x.CompanyId == request.CompanyId, ct)
            ?? throw new NotFoundException(nameof(CustomReport), request.ReportId);
        return CustomReportRules.Full(report);
    }
}
