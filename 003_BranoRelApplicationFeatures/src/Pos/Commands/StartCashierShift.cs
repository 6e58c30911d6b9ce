/*
 * Opens a cashier shift on a counter. The validator requires a company, a cashier name and a float
 * that is not negative. The handler counts the company's shifts already stored for that day,
 * numbers the new shift one after them, saves it and returns it mapped to a DTO.
 */
using BranoRel.Application.Common.Interfaces;
using BranoRel.Application.Features.Pos.Common;
using BranoRel.Application.Features.Pos.Dtos;
using BranoRel.Domain.Entities.Pos;
using FluentValidation;
using MediatR;
using Microsoft.EntityFrameworkCore;

namespace BranoRel.Application.Features.Pos.Commands;

/// <summary>
/// Opens a cashier shift on a counter with its opening float.
/// </summary>
public record StartCashierShiftCommand(
    Guid CompanyId,
    DateOnly Date,
    string ShiftName,
    string CounterNumber,
    string CashierName,
    decimal OpeningFloat,
    string? CashierId = null) : IRequest<CashierShiftDto>, ICompanyScopedRequest;

public class StartCashierShiftCommandValidator : AbstractValidator<StartCashierShiftCommand>
{
    public StartCashierShiftCommandValidator()
    {
        RuleFor(x => x.CompanyId).NotEmpty();
        RuleFor(x => x.CashierName).NotEmpty();
        // Zero passes, so a shift can open with no float; only a negative amount is rejected.
        RuleFor(x => x.OpeningFloat).GreaterThanOrEqualTo(0m);
    }
}

public class StartCashierShiftCommandHandler : IRequestHandler<StartCashierShiftCommand, CashierShiftDto>
{
    private readonly IApplicationDbContext _db;
    public StartCashierShiftCommandHandler(IApplicationDbContext db) => _db = db;

    public async Task<CashierShiftDto> Handle(StartCashierShiftCommand request, CancellationToken cancellationToken)
    {
        // Shifts are numbered per company and day: the third shift of 12 May 2026 is
        // "SH-2026-05-12-03".
        var sameDay = await _db.CashierShifts
            .CountAsync(s => s.CompanyId == request.CompanyId && s.Date == request.Date, cancellationToken);
        // The count covers only shifts already saved, so the new shift gets count plus one. The 00
        // format pads to two digits; a hundredth shift on one day would print all three digits, as
        // in "-100".
        var number = $"SH-{request.Date:yyyy-MM-dd}-{sameDay + 1:00}";

        var shift = new CashierShift(
            request.CompanyId, request.Date, number, request.ShiftName, request.CounterNumber,
            request.CashierName, request.OpeningFloat, request.CashierId);
        _db.CashierShifts.Add(shift);
        // The save happens here, before returning, so the next shift started that day counts this
        // one when it is numbered.
        await _db.SaveChangesAsync(cancellationToken);

        return PosShiftMappers.ToDto(shift);
    }
}
