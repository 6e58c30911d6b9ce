/*
 * Builds a profit-fund movement report for one company over a date range. Handle first checks that
 * the company exists and settles the period. It then gathers five inputs: the profit and loss
 * result through the mediator, ledger balances at the day before the start and at the end, the
 * company's account groups, add-back entries found among the P&L expense lines, and an opening
 * effect from income and expense ledgers. All of these go to ProfitFundMovementBuilder.Build,
 * which returns the DTO.
 */
using BranoRel.Application.Common;
using BranoRel.Application.Common.Interfaces;
using BranoRel.Application.Features.Reports.Common;
using BranoRel.Application.Features.Reports.Dtos;
using BranoRel.Domain.Entities.Accounting;
using BranoRel.Domain.Enums;
using BranoRel.Shared.Exceptions;
using MediatR;
using Microsoft.EntityFrameworkCore;

namespace BranoRel.Application.Features.Reports.Queries;

public class GetProfitFundMovementQueryHandler
    : IRequestHandler<GetProfitFundMovementQuery, ProfitFundMovementDto>
{
    private readonly IApplicationDbContext _db;
    private readonly IMediator _mediator;

    public GetProfitFundMovementQueryHandler(IApplicationDbContext db, IMediator mediator)
    {
        _db = db;
        _mediator = mediator;
    }

    public async Task<ProfitFundMovementDto> Handle(GetProfitFundMovementQuery request, CancellationToken cancellationToken)
    {
        // An unknown company stops the report with NotFoundException before any balances are read.
        if (await _db.Companies.AsNoTracking().FirstOrDefaultAsync(c => c.Id == request.CompanyId, cancellationToken) == null)
            throw new NotFoundException(nameof(Company), request.CompanyId);

        // A missing end date means today. A missing start date means the start of the financial
        // year that holds the reference date found for the end date.
        var toDate = request.ToDate ?? BusinessClock.Today;
        var fromDate = request.FromDate ?? FinancialYearHelper.GetCurrentFinancialYearStart(
            await LedgerBalanceCalculator.GetFinancialYearReferenceDateAsync(_db, request.CompanyId, toDate, cancellationToken));
        // A reversed range is swapped rather than rejected, so 31 Mar to 1 Jan runs as 1 Jan to 31
        // Mar.
        if (fromDate > toDate)
            (fromDate, toDate) = (toDate, fromDate);

        var pnl = await _mediator.Send(new GetProfitAndLossQuery(request.CompanyId, fromDate, toDate), cancellationToken);

        // Opening balances are the closing balances of the day before the start. The MinValue
        // guard keeps AddDays(-1) from going below the earliest date, and uses an empty set
        // instead.
        var openingBalances = fromDate > DateOnly.MinValue
            ? await LedgerBalanceCalculator.GetClosingBalancesAsync(_db, request.CompanyId, fromDate.AddDays(-1), cancellationToken)
            : [];
        var closingBalances = await LedgerBalanceCalculator.GetClosingBalancesAsync(_db, request.CompanyId, toDate, cancellationToken);

        var groups = await _db.AccountGroups.AsNoTracking()
            .Where(g => g.CompanyId == request.CompanyId)
            .Select(g => new ProfitFundGroupRef(g.Id, g.Name, g.ParentGroupId))
            .ToListAsync(cancellationToken);

        var addBackEntries = await ProfitFundAddBackFinder.FindAsync(
            _db, request.CompanyId, fromDate, toDate,
            pnl.DirectExpenses.Concat(pnl.IndirectExpenses),
            cancellationToken);

        var plOpeningEffect = await GetPlOpeningEffectAsync(request.CompanyId, fromDate, cancellationToken);

        return ProfitFundMovementBuilder.Build(
            fromDate, toDate,
            pnl.NetProfit,
            pnl.OpeningStock, pnl.ClosingStock, pnl.StockFromLedger, pnl.StockGroups,
            groups,
            openingBalances,
            closingBalances,
            addBackEntries,
            plOpeningEffect);
    }

    private async Task<decimal> GetPlOpeningEffectAsync(Guid companyId, DateOnly fromDate, CancellationToken cancellationToken)
    {
        // Only a start on or before its financial year start gets an opening effect; any later
        // start returns zero.
        if (fromDate > FinancialYearHelper.GetCurrentFinancialYearStart(fromDate))
            return 0m;

        var rows = await _db.Ledgers.AsNoTracking()
            .Where(l => l.CompanyId == companyId
                        && l.OpeningBalance != 0
                        && l.AccountGroup != null
                        && (l.AccountGroup.Nature == GroupNature.Income || l.AccountGroup.Nature == GroupNature.Expenses))
            .Select(l => new
            {
                l.OpeningBalance,
                l.OpeningBalanceType,
                Nature = l.AccountGroup!.Nature
            })
            .ToListAsync(cancellationToken);

        // Credit openings add and every other type subtracts, so an income credit of 500 and an
        // expense debit of 200 give 300.
        return rows.Sum(l => l.OpeningBalanceType == BalanceType.Credit ? l.OpeningBalance : -l.OpeningBalance);
    }
}
