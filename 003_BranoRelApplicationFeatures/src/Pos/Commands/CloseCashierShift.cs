/*
 * Closes one cashier shift for a company. The validator rejects empty ids and negative counted
 * cash. The handler loads the shift scoped to the company and returns it unchanged if it is
 * already closed. Otherwise it runs ShiftTotalsReconciler, records the counted cash and
 * denominations through CloseShift, and saves once, so both steps are persisted in the same
 * SaveChangesAsync call.
 */
using BranoRel.Application.Common.Interfaces;
using BranoRel.Application.Features.Pos.Common;
using BranoRel.Application.Features.Pos.Dtos;
using BranoRel.Shared.Exceptions;
using FluentValidation;
using MediatR;
using Microsoft.EntityFrameworkCore;

namespace BranoRel.Application.Features.Pos.Commands;

/// <summary>
/// Every denomination count defaults to 0, so a caller may send only ActualCash. ActualCash goes to
/// CloseShift as its own value beside the counts; the handler does not compute it from them.
/// </summary>
public record CloseCashierShiftCommand(
    Guid CompanyId,
    Guid ShiftId,
    decimal ActualCash,
    int Notes2000 = 0,
    int Notes500 = 0,
    int Notes200 = 0,
    int Notes100 = 0,
    int Notes50 = 0,
    int Notes20 = 0,
    int Notes10 = 0,
    int Notes5 = 0,
    int Coins2 = 0,
    int Coins1 = 0,
    string? SupervisorName = null,
    string? ClosingRemarks = null) : IRequest<CashierShiftDto>, ICompanyScopedRequest;

public class CloseCashierShiftCommandValidator : AbstractValidator<CloseCashierShiftCommand>
{
    public CloseCashierShiftCommandValidator()
    {
        RuleFor(x => x.CompanyId).NotEmpty();
        RuleFor(x => x.ShiftId).NotEmpty();
        // Zero is accepted, so a shift can be closed with an empty drawer.
        RuleFor(x => x.ActualCash).GreaterThanOrEqualTo(0m);
    }
}

public class CloseCashierShiftCommandHandler : IRequestHandler<CloseCashierShiftCommand, CashierShiftDto>
{
    private readonly IApplicationDbContext _db;
    public CloseCashierShiftCommandHandler(IApplicationDbContext db) => _db = db;

    public async Task<CashierShiftDto> Handle(CloseCashierShiftCommand request, CancellationToken cancellationToken)
    {
        // Matching on CompanyId as well as Id means a real shift id from another company throws
        // NotFoundException, just like an unknown id.
        var shift = await _db.CashierShifts
            .FirstOrDefaultAsync(s => s.Id == request.ShiftId && s.CompanyId == request.CompanyId, cancellationToken)
            ?? throw new NotFoundException(nameof(Domain.Entities.Pos.CashierShift), request.ShiftId);

        // A repeated close request returns the stored state without reconciling or saving again,
        // so a retry gets the same result instead of an error.
        if (shift.Status == Domain.Entities.Pos.ShiftStatus.Closed)
            return PosShiftMappers.ToDto(shift);

        // This runs before CloseShift, so the close is applied to the shift as the reconciler
        // leaves it.
        await ShiftTotalsReconciler.ReconcileAsync(_db, request.CompanyId, shift, cancellationToken);

        shift.CloseShift(
            request.ActualCash,
            notes2000: request.Notes2000,
            notes500: request.Notes500,
            notes200: request.Notes200,
            notes100: request.Notes100,
            notes50: request.Notes50,
            notes20: request.Notes20,
            notes10: request.Notes10,
            notes5: request.Notes5,
            coins2: request.Coins2,
            coins1: request.Coins1,
            supervisorName: request.SupervisorName,
            closingRemarks: request.ClosingRemarks);

        await _db.SaveChangesAsync(cancellationToken);

        return PosShiftMappers.ToDto(shift);
    }
}
