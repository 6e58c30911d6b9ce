/*
 * Stores actual expense figures for a company's month and saves them. If no monthly target exists
 * yet for that company, year and month, it first creates one with monthly granularity and zero
 * budgets.
 */
using BranoRel.Application.Common.Interfaces;
using FluentValidation;
using MediatR;
using Microsoft.EntityFrameworkCore;

namespace BranoRel.Application.Features.AddOns.Targets.Commands;

public record UpdateMonthlyActualExpensesCommand(
    Guid CompanyId,
    int Year,
    int Month,
    decimal? ActualLabourCost,
    decimal? ActualElectricityCost,
    decimal? ActualOtherExpenses,
    decimal? ActualGroupExpenses
) : IRequest<bool>, ICompanyScopedRequest;

public class UpdateMonthlyActualExpensesCommandHandler(IApplicationDbContext db)
    : IRequestHandler<UpdateMonthlyActualExpensesCommand, bool>
{
    public async Task<bool> Handle(UpdateMonthlyActualExpensesCommand request, CancellationToken cancellationToken)
    {
        var existing = await db.MonthlyTargets
            .FirstOrDefaultAsync(x => x.CompanyId == request.CompanyId && x.Year == request.Year && x.Month == request.Month, cancellationToken);

        if (existing is null)
        {
            // A placeholder with zero expected costs and no custom overheads or ledger lets
            // actuals be stored before any budget exists. SaveMonthlyTargetCommandHandler later
            // finds this same row by company, year and month and updates it.
            existing = new BranoRel.Domain.Entities.AddOns.MonthlyTarget(
                request.CompanyId, 
                request.Year, 
                request.Month, 
                BranoRel.Domain.Entities.AddOns.TargetGranularity.Monthly, 
                0, 0, 0, 0, null, null
            );
            db.MonthlyTargets.Add(existing);
        }

        existing.UpdateActualExpenses(request.ActualLabourCost, request.ActualElectricityCost, request.ActualOtherExpenses, request.ActualGroupExpenses);

        await db.SaveChangesAsync(cancellationToken);
        // Returns true once the save completes; a failure surfaces as an exception rather than
        // false.
        return true;
    }
}
