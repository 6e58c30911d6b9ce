/*
 * Lists one company's barcode label profiles. The handler reads them without change tracking,
 * keeps only rows whose CompanyId matches the request, sorts them by Name and projects each row
 * into a DTO that carries the raw ConfigJson and the IsDefault flag.
 */
using BranoRel.Application.Features.Printing.Dtos;
using BranoRel.Application.Common.Interfaces;
using MediatR;
using Microsoft.EntityFrameworkCore;
using IAppDb = BranoRel.Application.Common.Interfaces.IApplicationDbContext;

namespace BranoRel.Application.Features.Printing.Queries;

public record GetBarcodeLabelProfilesQuery(Guid CompanyId) : IRequest<IReadOnlyList<BarcodeLabelProfileDto>>, ICompanyScopedRequest;

public class GetBarcodeLabelProfilesQueryHandler : IRequestHandler<GetBarcodeLabelProfilesQuery, IReadOnlyList<BarcodeLabelProfileDto>>
{
    private readonly IAppDb _db;
    public GetBarcodeLabelProfilesQueryHandler(IAppDb db) => _db = db;

    /// <summary>
    /// Returns an empty list when the company has no profiles; rows with equal names have no
    /// further sort key.
    /// </summary>
    public async Task<IReadOnlyList<BarcodeLabelProfileDto>> Handle(GetBarcodeLabelProfilesQuery request, CancellationToken ct)
        => await _db.BarcodeLabelProfiles.AsNoTracking().Where(p => p.CompanyId == request.CompanyId).OrderBy(p => p.Name)
            .Select(p => new BarcodeLabelProfileDto(p.Id, p.CompanyId, p.Name, p.ConfigJson, p.IsDefault)).ToListAsync(ct);
}
