/*
 * Sets the electricity ledger reference on a company's MonthlyTarget rows and saves the changes in
 * one SaveChangesAsync call. With ApplyToAllMonthsInYear, it loads the rows of the April-to-March
 * financial year that contains the requested month and updates each one. It adds a zero-valued row
 * only for the requested month if that month is absent. Otherwise it changes just that one month,
 * creating it if missing.
 */
using BranoRel.Application.Common.Interfaces;
using BranoRel.Domain.Entities.AddOns;
using MediatR;
using Microsoft.EntityFrameworkCore;

namespace BranoRel.Application.Features.AddOns.Targets.Commands;

public class LinkElectricityLedgerCommandHandler : IRequestHandler<LinkElectricityLedgerCommand, bool>
{
    private readonly IApplicationDbContext _db;

    public LinkElectricityLedgerCommandHandler(IApplicationDbContext db)
    {
        _db = db;
    }

    public async Task<bool> Handle(LinkElectricityLedgerCommand request, CancellationToken cancellationToken)
    {
        if (request.ApplyToAllMonthsInYear)
        {
            // 1. Determine the Full Financial Year range (April to March)
            int fyStartYear = request.Month >= 4 ? request.Year : request.Year - 1;
            
            // Example: Month 2, Year 2025 gives fyStartYear 2024, so rows from April 2024 through
            // March 2025 are loaded.
            var fyTargets = await _db.MonthlyTargets
                .Where(t => t.CompanyId == request.CompanyId && 
                            ((t.Year == fyStartYear && t.Month >= 4) || 
                             (t.Year == fyStartYear + 1 && t.Month <= 3)))
                .ToListAsync(cancellationToken);

            // 2. Link ALL existing records in the FY
            foreach (var t in fyTargets)
            {
                t.SetElectricityLedger(request.ElectricityLedgerId);
            }

            // 3. Ensure the CURRENT month has a record
            var currentTarget = fyTargets.FirstOrDefault(t => t.Year == request.Year && t.Month == request.Month);
            if (currentTarget == null)
            {
                // A new row gets the ledger through its constructor, so it needs no
                // SetElectricityLedger call; other months missing from the year are not created.
                currentTarget = new MonthlyTarget(
                    request.CompanyId, request.Year, request.Month,
                    TargetGranularity.RawSalesQty,
                    0, 0, 0M, 0M, null,
                    request.ElectricityLedgerId);
                _db.MonthlyTargets.Add(currentTarget);
            }
        }
        else
        {
            // Single month logic
            var target = await _db.MonthlyTargets
                .FirstOrDefaultAsync(t => t.CompanyId == request.CompanyId
                                       && t.Year == request.Year
                                       && t.Month == request.Month,
                                       cancellationToken);

            if (target == null)
            {
                target = new MonthlyTarget(
                    request.CompanyId, request.Year, request.Month,
                    TargetGranularity.RawSalesQty,
                    0, 0, 0M, 0M, null,
                    request.ElectricityLedgerId);
                _db.MonthlyTargets.Add(target);
            }
            else
            {
                target.SetElectricityLedger(request.ElectricityLedgerId);
            }
        }

        // Both paths share this single save; true is returned once it completes.
        await _db.SaveChangesAsync(cancellationToken);
        return true;
    }
}
