/*
 * Lists a company's ledgers whose closing balance on a date sits on the side opposite to what
 * their group nature expects. The handler first confirms the company exists and settles the date.
 * It then takes closing balances from LedgerBalanceCalculator, filters them, and projects them
 * into lines sorted by closing amount, largest first.
 */
using BranoRel.Application.Common;
using BranoRel.Application.Common.Interfaces;
using BranoRel.Application.Features.Reports.Common;
using BranoRel.Application.Features.Reports.Dtos;
using BranoRel.Domain.Enums;
using BranoRel.Shared.Exceptions;
using MediatR;
using Microsoft.EntityFrameworkCore;

namespace BranoRel.Application.Features.Reports.Queries;

public record GetNegativeLedgersQuery(Guid CompanyId, DateOnly? AsOfDate)
    : IRequest<NegativeLedgersDto>, ICompanyScopedRequest;

public class GetNegativeLedgersQueryHandler
    : IRequestHandler<GetNegativeLedgersQuery, NegativeLedgersDto>
{
    private readonly IApplicationDbContext _db;
    public GetNegativeLedgersQueryHandler(IApplicationDbContext db) => _db = db;

    public async Task<NegativeLedgersDto> Handle(GetNegativeLedgersQuery request, CancellationToken cancellationToken)
    {
        // The existence check comes first, so an unknown company id raises NotFoundException
        // instead of returning an empty report.
        var companyExists = await _db.Companies.AsNoTracking()
            .AnyAsync(c => c.Id == request.CompanyId, cancellationToken);
        if (!companyExists) throw new NotFoundException("Company", request.CompanyId);

        // A null AsOfDate falls back to BusinessClock.Today, and the resolved date is returned in
        // the result.
        var asOfDate = request.AsOfDate ?? BusinessClock.Today;

        var bsBalances = await LedgerBalanceCalculator.GetClosingBalancesAsync(
            _db, request.CompanyId, asOfDate, cancellationToken);

        // Keep only ledgers whose closing is NOT the side their nature expects.
        // Asset/Expense     expect Debit  → flag Credit-balanced (overdrawn).
        // Liability/Income  expect Credit → flag Debit-balanced.
        var flagged = bsBalances
            .Where(b => b.Net != 0)
            .Where(b => ((b.Nature == GroupNature.Assets || b.Nature == GroupNature.Expenses) && b.ClosingBalanceType == BalanceType.Credit)
                     || ((b.Nature == GroupNature.Liabilities || b.Nature == GroupNature.Income) && b.ClosingBalanceType == BalanceType.Debit))
            .Select(b =>
            {
                // Any nature other than Assets or Expenses maps to Credit. After the filter above,
                // that can only be Liabilities or Income.
                var expectedSide = b.Nature == GroupNature.Assets || b.Nature == GroupNature.Expenses ? BalanceType.Debit : BalanceType.Credit;
                return new NegativeLedgerLineDto(
                    b.LedgerId, b.LedgerName, b.GroupName, b.Nature,
                    expectedSide, b.ClosingBalanceType, b.ClosingBalance);
            })
            .OrderByDescending(l => l.ClosingBalance)
            .ToList();

        return new NegativeLedgersDto(asOfDate, flagged);
    }
}
