/*
 * Builds one company's cash-and-bank balance summary as of a date. Handle first confirms the
 * company exists. It then gets the cash and bank ledger ids from CashFlowHelper and the closing
 * balances from LedgerBalanceCalculator. It keeps the nonzero balances of those ledgers, puts each
 * in a debit or credit column, sorts them and totals both columns.
 */
using BranoRel.Application.Common;
using BranoRel.Application.Common.Interfaces;
using BranoRel.Application.Features.Reports.Common;
using BranoRel.Application.Features.Reports.Dtos;
using BranoRel.Domain.Entities.Accounting;
using BranoRel.Shared.Exceptions;
using MediatR;
using Microsoft.EntityFrameworkCore;

namespace BranoRel.Application.Features.Reports.Queries;

public class GetCashBankSummaryQueryHandler : IRequestHandler<GetCashBankSummaryQuery, CashBankSummaryDto>
{
    private readonly IApplicationDbContext _db;

    public GetCashBankSummaryQueryHandler(IApplicationDbContext db)
    {
        _db = db;
    }

    public async Task<CashBankSummaryDto> Handle(GetCashBankSummaryQuery request, CancellationToken cancellationToken)
    {
        // The lookup only proves the company exists and its result is discarded; a missing company
        // throws NotFoundException before any balance work.
        _ = await _db.Companies
            .AsNoTracking()
            .FirstOrDefaultAsync(c => c.Id == request.CompanyId, cancellationToken)
            ?? throw new NotFoundException(nameof(Company), request.CompanyId);

        // A null AsOfDate falls back to BusinessClock.Today, and the resolved date is returned in
        // both result paths.
        var asOfDate = request.AsOfDate ?? BusinessClock.Today;
        var cashBankLedgerIds = await CashFlowHelper.GetCashAndBankLedgerIdsAsync(_db, request.CompanyId, cancellationToken);

        // With no cash or bank ledgers the result is an empty summary with zero totals, and no
        // balances are computed.
        if (cashBankLedgerIds.Count == 0)
        {
            return new CashBankSummaryDto(asOfDate, new List<CashBankSummaryLineDto>(), 0, 0);
        }

        var balances = await LedgerBalanceCalculator.GetClosingBalancesAsync(
            _db, request.CompanyId, asOfDate, cancellationToken);

        // Zero balances are dropped; a Debit-type balance of 500 becomes Debit 500, Credit 0.
        var lines = balances
            .Where(b => cashBankLedgerIds.Contains(b.LedgerId) && b.ClosingBalance != 0)
            .Select(b => new CashBankSummaryLineDto(
                b.LedgerId,
                b.LedgerName,
                b.GroupName,
                b.ClosingBalanceType == Domain.Enums.BalanceType.Debit ? b.ClosingBalance : 0m,
                b.ClosingBalanceType == Domain.Enums.BalanceType.Credit ? b.ClosingBalance : 0m))
            .OrderBy(l => l.GroupName)
            .ThenBy(l => l.LedgerName)
            .ToList();

        // The two totals are summed separately, not netted.
        return new CashBankSummaryDto(
            asOfDate,
            lines,
            lines.Sum(l => l.Debit),
            lines.Sum(l => l.Credit));
    }
}
