/*
 * Builds the day-close summary for one company and date. It checks that the company exists, looks
 * up any existing close record for that date, loads the date's shifts in opening order, and
 * reconciles the open ones. It then sums the shift figures into a DayCloseSummaryDto with a DTO
 * for each shift.
 */
using BranoRel.Application.Common.Interfaces;
using BranoRel.Application.Features.Pos.Common;
using BranoRel.Application.Features.Pos.Dtos;
using BranoRel.Domain.Entities.Accounting;
using BranoRel.Domain.Entities.Pos;
using BranoRel.Shared.Exceptions;
using MediatR;
using Microsoft.EntityFrameworkCore;

namespace BranoRel.Application.Features.Pos.Queries;

public class GetDayCloseSummaryQueryHandler
    : IRequestHandler<GetDayCloseSummaryQuery, DayCloseSummaryDto>
{
    private readonly IApplicationDbContext _db;

    public GetDayCloseSummaryQueryHandler(IApplicationDbContext db) => _db = db;

    public async Task<DayCloseSummaryDto> Handle(
        GetDayCloseSummaryQuery request,
        CancellationToken cancellationToken)
    {
        // A missing company throws NotFoundException before any close or shift data is read. The
        // loaded row serves only as an existence check.
        var companyExists = await _db.Companies.AsNoTracking()
            .FirstOrDefaultAsync(c => c.Id == request.CompanyId, cancellationToken);
        if (companyExists is null) throw new NotFoundException(nameof(Company), request.CompanyId);

        // Null here means the day has not been closed yet. This drives IsAlreadyClosed and
        // ExistingClose in the result.
        var existingClose = await _db.CashDayCloses.AsNoTracking()
            .FirstOrDefaultAsync(c => c.CompanyId == request.CompanyId && c.Date == request.Date,
                cancellationToken);

        // Ordering by OpenedAtUtc fixes the order of the returned Shifts list. A date with no
        // shifts yields zero counts and all-zero totals.
        var shifts = await _db.CashierShifts.AsNoTracking()
            .Where(s => s.CompanyId == request.CompanyId && s.Date == request.Date)
            .OrderBy(s => s.OpenedAtUtc)
            .ToListAsync(cancellationToken);

        // Bring open shifts' totals up to date so the day-close compare
        // sees the real bill count + sales breakdown.
        foreach (var sh in shifts.Where(s => s.Status == ShiftStatus.Open))
            await ShiftTotalsReconciler.ReconcileAsync(_db, request.CompanyId, sh, cancellationToken);

        var totalShifts = shifts.Count;
        // The open and closed counts are tallied separately rather than derived from totalShifts.
        var openShifts = shifts.Count(s => s.Status == ShiftStatus.Open);
        var closedShifts = shifts.Count(s => s.Status == ShiftStatus.Closed);

        var totalBills = shifts.Sum(s => s.BillCount);
        var totalOpeningFloat = shifts.Sum(s => s.OpeningFloat);
        var totalCashSales = shifts.Sum(s => s.CashSales);
        var totalCardSales = shifts.Sum(s => s.CardSales);
        var totalUpiSales = shifts.Sum(s => s.UpiSales);
        var totalOtherSales = shifts.Sum(s => s.OtherSales);
        var totalSales = shifts.Sum(s => s.TotalSales);
        var totalCashRefunds = shifts.Sum(s => s.CashRefunds);
        var totalExpectedCash = shifts.Sum(s => s.ExpectedCash);
        // Actual cash and difference include closed shifts only, while expected cash covers every
        // shift. For example, an open shift expecting 500 and a closed shift expecting 800 with
        // 790 counted give expected 1300 but actual 790.
        var totalActualCash = shifts.Where(s => s.Status == ShiftStatus.Closed).Sum(s => s.ActualCash);
        var totalDifference = shifts.Where(s => s.Status == ShiftStatus.Closed).Sum(s => s.Difference);

        var shiftDtos = shifts
            .Select(s => s.ToDto())
            .ToList();

        return new DayCloseSummaryDto(
            request.Date,
            totalShifts,
            openShifts,
            closedShifts,
            totalBills,
            totalOpeningFloat,
            totalCashSales,
            totalCardSales,
            totalUpiSales,
            totalOtherSales,
            totalSales,
            totalCashRefunds,
            totalExpectedCash,
            totalActualCash,
            totalDifference,
            IsAlreadyClosed: existingClose is not null,
            ExistingClose: existingClose?.ToDto(),
            Shifts: shiftDtos
        );
    }
}
