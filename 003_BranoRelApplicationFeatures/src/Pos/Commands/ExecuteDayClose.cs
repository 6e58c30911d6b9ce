/*
 * Records the close of one business day for a company. The handler checks that the company exists
 * and refuses a date that is already closed or that still has an open shift. It then loads that
 * date's shifts, sums their counts and amounts into a new CashDayClose, and saves it. The handover
 * and carried-forward amounts come from the request rather than from the shift totals.
 */
using BranoRel.Application.Common.Interfaces;
using BranoRel.Application.Features.Pos.Common;
using BranoRel.Application.Features.Pos.Dtos;
using BranoRel.Domain.Entities.Pos;
using BranoRel.Domain.Entities.Accounting;
using BranoRel.Shared.Exceptions;
using FluentValidation;
using MediatR;
using Microsoft.EntityFrameworkCore;

namespace BranoRel.Application.Features.Pos.Commands;

public record ExecuteDayCloseCommand(
    Guid CompanyId,
    DateOnly Date,
    string ClosedBy,
    decimal CashHandoverOrBankDeposit,
    decimal ClosingCashCarriedForward,
    string? Remarks = null) : IRequest<CashDayCloseDto>, ICompanyScopedRequest;

public class ExecuteDayCloseCommandValidator : AbstractValidator<ExecuteDayCloseCommand>
{
    public ExecuteDayCloseCommandValidator()
    {
        RuleFor(x => x.CompanyId).NotEmpty();
        RuleFor(x => x.ClosedBy).NotEmpty().MaximumLength(150);
        // Both amounts may be zero but not negative. The handler passes them straight to
        // CashDayClose without comparing them to the counted cash.
        RuleFor(x => x.CashHandoverOrBankDeposit).GreaterThanOrEqualTo(0m);
        RuleFor(x => x.ClosingCashCarriedForward).GreaterThanOrEqualTo(0m);
    }
}

/// <summary>
/// Closes one company's business day: rolls up that day's shifts into a single
/// <see cref="CashDayClose"/> together with the cash handed over and carried forward.
/// </summary>
public class ExecuteDayCloseCommandHandler : IRequestHandler<ExecuteDayCloseCommand, CashDayCloseDto>
{
    private readonly IApplicationDbContext _db;
    public ExecuteDayCloseCommandHandler(IApplicationDbContext db) => _db = db;

    public async Task<CashDayCloseDto> Handle(ExecuteDayCloseCommand request, CancellationToken cancellationToken)
    {
        // AsNoTracking fits here because only existence is tested; no Company entity is kept for
        // change tracking.
        if (!await _db.Companies.AsNoTracking().AnyAsync(c => c.Id == request.CompanyId, cancellationToken))
            throw new NotFoundException(nameof(Company), request.CompanyId);

        // A day is closed once; the summary screen already reports the existing close.
        if (await _db.CashDayCloses.AnyAsync(c => c.CompanyId == request.CompanyId && c.Date == request.Date, cancellationToken))
            throw new ConflictException($"The day {request.Date:dd-MMM-yyyy} is already closed.");

        // The shifts are loaded once into a list, so the open-shift count and every Sum below run
        // in memory over the same set instead of as separate queries.
        var shifts = await _db.CashierShifts
            .Where(s => s.CompanyId == request.CompanyId && s.Date == request.Date)
            .ToListAsync(cancellationToken);

        // Counted cash exists only for closed shifts, so an open shift would leave the day's
        // count short.
        var open = shifts.Count(s => s.Status == ShiftStatus.Open);
        // For example, if 2 of 5 shifts are open, the message reports 2 and nothing is saved.
        if (open > 0)
            throw new ConflictException($"{open} shift(s) of {request.Date:dd-MMM-yyyy} are still open. Close them before the day close.");

        // One close per company and day, numbered in the shifts' style: "DC-2026-05-12-01".
        var number = $"DC-{request.Date:yyyy-MM-dd}-01";

        // A date with no shifts still gets a close: the shift count is 0, and because Sum over an
        // empty sequence returns 0, every total is 0. For example, two shifts with CashSales of
        // 1200 and 800 give totalCashSales 2000.
        var close = new CashDayClose(
            request.CompanyId,
            request.Date,
            number,
            request.ClosedBy,
            totalShiftsCount: shifts.Count,
            totalBillsCount: shifts.Sum(s => s.BillCount),
            totalOpeningFloat: shifts.Sum(s => s.OpeningFloat),
            totalCashSales: shifts.Sum(s => s.CashSales),
            totalCardSales: shifts.Sum(s => s.CardSales),
            totalUpiSales: shifts.Sum(s => s.UpiSales),
            totalOtherSales: shifts.Sum(s => s.OtherSales),
            totalCashRefunds: shifts.Sum(s => s.CashRefunds),
            totalActualCash: shifts.Sum(s => s.ActualCash),
            cashHandoverOrBankDeposit: request.CashHandoverOrBankDeposit,
            closingCashCarriedForward: request.ClosingCashCarriedForward,
            totalCashPaidIn: shifts.Sum(s => s.CashPaidIn),
            totalCashPaidOut: shifts.Sum(s => s.CashPaidOut),
            remarks: request.Remarks);

        _db.CashDayCloses.Add(close);
        await _db.SaveChangesAsync(cancellationToken);

        return close.ToDto();
    }
}
