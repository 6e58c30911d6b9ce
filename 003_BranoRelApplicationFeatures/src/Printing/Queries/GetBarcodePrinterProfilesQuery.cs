/*
 * Lists one company's barcode printer profiles in the same way as the label query. It reads them
 * untracked, filters by the requested CompanyId, orders them by Name and maps each row to a DTO
 * with its ConfigJson text and IsDefault flag.
 */
using BranoRel.Application.Features.Printing.Dtos;
using BranoRel.Application.Common.Interfaces;
using MediatR;
using Microsoft.EntityFrameworkCore;
using IAppDb = BranoRel.Application.Common.Interfaces.IApplicationDbContext;

namespace BranoRel.Application.Features.Printing.Queries;

public record GetBarcodePrinterProfilesQuery(Guid CompanyId) : IRequest<IReadOnlyList<BarcodePrinterProfileDto>>, ICompanyScopedRequest;

public class GetBarcodePrinterProfilesQueryHandler : IRequestHandler<GetBarcodePrinterProfilesQuery, IReadOnlyList<BarcodePrinterProfileDto>>
{
    private readonly IAppDb _db;
    public GetBarcodePrinterProfilesQueryHandler(IAppDb db) => _db = db;

    /// <summary>
    /// The projection runs inside the query, so only the five mapped columns are read; a company
    /// with no profiles gives an empty list.
    /// </summary>
    public async Task<IReadOnlyList<BarcodePrinterProfileDto>> Handle(GetBarcodePrinterProfilesQuery request, CancellationToken ct)
        => await _db.BarcodePrinterProfiles.AsNoTracking().Where(p => p.CompanyId == request.CompanyId).OrderBy(p => p.Name)
            .Select(p => new BarcodePrinterProfileDto(p.Id, p.CompanyId, p.Name, p.ConfigJson, p.IsDefault)).ToListAsync(ct);
}
