/*
 * Fetches one day close by id within a company without change tracking and maps it to a DTO,
 * throwing NotFoundException when nothing matches.
 */
using BranoRel.Application.Common.Interfaces;
using BranoRel.Application.Features.Pos.Common;
using BranoRel.Application.Features.Pos.Dtos;
using BranoRel.Domain.Entities.Pos;
using BranoRel.Shared.Exceptions;
using MediatR;
using Microsoft.EntityFrameworkCore;

namespace BranoRel.Application.Features.Pos.Queries;

public record GetDayCloseByIdQuery(Guid CompanyId, Guid DayCloseId)
    : IRequest<CashDayCloseDto>, ICompanyScopedRequest;

public class GetDayCloseByIdQueryHandler : IRequestHandler<GetDayCloseByIdQuery, CashDayCloseDto>
{
    private readonly IApplicationDbContext _db;

    public GetDayCloseByIdQueryHandler(IApplicationDbContext db) => _db = db;

    public async Task<CashDayCloseDto> Handle(GetDayCloseByIdQuery request, CancellationToken cancellationToken)
    {
        // Matching on both id and company means a close owned by another company is reported as
        // not found, the same as an id that does not exist.
        var c = await _db.CashDayCloses.AsNoTracking()
            .FirstOrDefaultAsync(c => c.Id == request.DayCloseId && c.CompanyId == request.CompanyId, cancellationToken)
            ?? throw new NotFoundException(nameof(CashDayClose), request.DayCloseId);
        return PosShiftMappers.ToDto(c);
    }
}
