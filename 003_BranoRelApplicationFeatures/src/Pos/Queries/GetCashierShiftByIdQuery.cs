/*
 * Loads one cashier shift by id within a company, read without tracking, and maps it to a DTO.
 */
using MediatR;
using Microsoft.EntityFrameworkCore;
using BranoRel.Application.Common.Interfaces;
using BranoRel.Application.Features.Pos.Common;
using BranoRel.Application.Features.Pos.Dtos;
using BranoRel.Shared.Exceptions;

namespace BranoRel.Application.Features.Pos.Queries;

public record GetCashierShiftByIdQuery(Guid CompanyId, Guid ShiftId) : IRequest<CashierShiftDto>, ICompanyScopedRequest;

public class GetCashierShiftByIdQueryHandler : IRequestHandler<GetCashierShiftByIdQuery, CashierShiftDto>
{
    private readonly IApplicationDbContext _db;
    public GetCashierShiftByIdQueryHandler(IApplicationDbContext db) => _db = db;

    public async Task<CashierShiftDto> Handle(GetCashierShiftByIdQuery request, CancellationToken cancellationToken)
    {
        // Because the company is part of the filter, a shift that exists under another company
        // throws the same NotFoundException as a missing id rather than being returned.
        var shift = await _db.CashierShifts.AsNoTracking()
                        .FirstOrDefaultAsync(s => s.Id == request.ShiftId && s.CompanyId == request.CompanyId, cancellationToken)
                    ?? throw new NotFoundException("CashierShift", request.ShiftId);
        return PosShiftMappers.ToDto(shift);
    }
}
