using BranoRel.Application.Common;
using BranoRel.Application.Common.Interfaces;
using BranoRel.Application.Features.Reports.Common;
using BranoRel.Application.Features.Reports.Dtos;
using BranoRel.Domain.Entities.Accounting;
using BranoRel.Domain.Enums;
using MediatR;
using Microsoft.EntityFrameworkCore;
using BranoRel.Shared.Exceptions;

namespace BranoRel.Application.Features.Reports.Queries;

/// <summary>
/// When AsOfDate is null it falls back to today. When FromDate is null it falls back to the start
/// of the financial year that holds the reference date.
/// </summary>
public record GetTrialBalanceQuery(Guid CompanyId, DateOnly? AsOfDate, DateOnly? FromDate)
    : IRequest<TrialBalanceDto>, ICompanyScopedRequest;

public class GetTrialBalanceQueryHandler : IRequestHandler<GetTrialBalanceQuery, TrialBalanceDto>
{
    private readonly IApplicationDbContext _db;

    public GetTrialBalanceQueryHandler(IApplicationDbContext db) => _db = db;

    public async Task<TrialBalanceDto> Handle(GetTrialBalanceQuery request, CancellationToken cancellationToken)
    {
        // The report's end date, used as an inclusive cut-off for closing balances and period
        // movements.
        DateOnly asOf = request.AsOfDate ?? BusinessClock.Today;

        var companyExists = await _db.Companies.AsNoTracking()
            .AnyAsync(c => c.Id == request.CompanyId, cancellationToken);
        if (!companyExists)
            throw new NotFoundException(nameof(Company), request.CompanyId);

        // The financial-year start comes from the reference date the calculator derives, not from
        // asOf directly.
        var yearMaxDate = await LedgerBalanceCalculator.GetFinancialYearReferenceDateAsync(
            _db, request.CompanyId, asOf, cancellationToken);
        DateOnly fromDate = request.FromDate
                            ?? FinancialYearHelper.GetCurrentFinancialYearStart(yearMaxDate);

        var closingBalances = await LedgerBalanceCalculator.GetClosingBalancesAsync(
            _db, request.CompanyId, asOf, cancellationToken);

        // Opening balances are the closing balances of the day before fromDate. The guard avoids
        // AddDays(-1) on DateOnly.MinValue, which would be out of range. From MinValue, every
        // ledger opens at zero.
        var openingBalances = fromDate > DateOnly.MinValue
            ? await LedgerBalanceCalculator.GetClosingBalancesAsync(_db, request.CompanyId,
                fromDate.AddDays(-1), cancellationToken)
            : new List<LedgerBalanceResult>();

        var periodMovements = await LedgerBalanceCalculator.GetPeriodMovementsAsync(
            _db, request.CompanyId, fromDate, asOf, cancellationToken);

        // ToDictionary throws if the calculator ever returns the same LedgerId twice.
        var openingByLedger = openingBalances.ToDictionary(b => b.LedgerId);
        var txnByLedger = periodMovements.ToDictionary(b => b.LedgerId);

        // A ledger is listed only if it has a non-zero opening or closing balance, or any
        // movement in the period.
        var lines = closingBalances
            .Where(b => b.ClosingBalance != 0
                        || (openingByLedger.TryGetValue(b.LedgerId, out var opening) && opening.ClosingBalance != 0)
                        || (txnByLedger.TryGetValue(b.LedgerId, out var txn)
                            && (txn.Debit != 0 || txn.Credit != 0)))
            .OrderBy(b => b.GroupName).ThenBy(b => b.LedgerName)
            .Select(b =>
            {
                // Ledgers with no opening or movement entry get null here, and the
                // null-conditional reads below turn them into 0.
                openingByLedger.TryGetValue(b.LedgerId, out var ledgerOpening);
                txnByLedger.TryGetValue(b.LedgerId, out var ledgerMovements);
                return new TrialBalanceLineDto(
                    b.LedgerId, b.LedgerName, b.AccountGroupId, b.GroupName,
                    Debit: b.ClosingBalanceType == BalanceType.Debit ? b.ClosingBalance : 0m,
                    Credit: b.ClosingBalanceType == BalanceType.Credit ? b.ClosingBalance : 0m,
                    OpeningDebit: ledgerOpening?.ClosingBalanceType == BalanceType.Debit ? ledgerOpening.ClosingBalance : 0m,
                    OpeningCredit: ledgerOpening?.ClosingBalanceType == BalanceType.Credit ? ledgerOpening.ClosingBalance : 0m,
                    TransactionDebit: ledgerMovements?.Debit ?? 0m,
                    TransactionCredit: ledgerMovements?.Credit ?? 0m);
            })
            .ToList();

        // Reserved profit-and-loss ledgers are shown under the Profit & Loss A/c group.
        for (var i = 0; i < lines.Count; i++)
        {
            // Reserved ledgers are matched by name, so renaming one moves it back under its stored
            // group.
            if (ReservedLedgers.IsProfitAndLoss(lines[i].LedgerName))
            {
                lines[i] = lines[i] with
                {
                    GroupId = ReservedLedgers.ProfitAndLossGroupId,
                    GroupName = "Profit & Loss A/c"
                };
            }
        }

        // When stock is valued from inventory, the stock ledgers are replaced by a single
        // valued Stock in Hand line.
        var stockBasis = await StockBasisResolver.ResolveAsync(_db, request.CompanyId, cancellationToken);
        if (!stockBasis.UseLedger)
        {
            var (invOpeningStock, invClosingStock, _) = await StockValuationCalculator.GetPeriodStockValuationAsync(
                _db, request.CompanyId, fromDate, asOf, cancellationToken);

            // With no inventory value at either end, the ledger-based stock lines are kept as they
            // are.
            if (invOpeningStock > 0 || invClosingStock > 0)
            {
                lines.RemoveAll(l => stockBasis.StockLedgerIds.Contains(l.LedgerId));

                var stockGroup = await _db.AccountGroups.AsNoTracking()
                    .Where(g => g.CompanyId == request.CompanyId
                                && (g.Name == "Stock-in-Hand" || g.Name == "Current Assets"))
                    .OrderBy(g => g.Name == "Stock-in-Hand" ? 0 : 1)
                    .FirstOrDefaultAsync(cancellationToken);
                // If no group named Stock-in-Hand or Current Assets exists, the first
                // Assets-nature group is used. If that is also missing, the line gets an empty id
                // and the name "Current Assets".
                if (stockGroup == null)
                {
                    stockGroup = await _db.AccountGroups.AsNoTracking()
                        .FirstOrDefaultAsync(g => g.CompanyId == request.CompanyId
                                                  && g.Nature == GroupNature.Assets,
                            cancellationToken);
                }

                // Only the net stock change is shown as the period figure. For example, opening
                // 500 and closing 800 give PeriodDebit 300 and PeriodCredit 0.
                var stockIncrease = invClosingStock > invOpeningStock ? invClosingStock - invOpeningStock : 0m;
                var stockDecrease = invOpeningStock > invClosingStock ? invOpeningStock - invClosingStock : 0m;
                lines.Add(new TrialBalanceLineDto(
                    Guid.Empty, "Stock in Hand",
                    stockGroup?.Id ?? Guid.Empty, stockGroup?.Name ?? "Current Assets",
                    Debit: invClosingStock, Credit: 0m,
                    OpeningDebit: invOpeningStock, OpeningCredit: 0m,
                    TransactionDebit: stockIncrease, TransactionCredit: stockDecrease));
            }
        }

        // Any imbalance is surfaced as an explicit difference line so the TB always foots: the
        // opening one, and the stock change of an inventory-valued Stock in Hand line, whose
        // counterpart no ledger carries.
        var openingCreditSum = lines.Sum(l => l.OpeningCredit) - lines.Sum(l => l.OpeningDebit);
        // Each holds credits minus debits. The 0.001 tolerance ignores rounding residue.
        var closingCreditSum = lines.Sum(l => l.Credit) - lines.Sum(l => l.Debit);
        var periodCreditSum = lines.Sum(l => l.TransactionCredit) - lines.Sum(l => l.TransactionDebit);
        if (Math.Abs(openingCreditSum) > 0.001m || Math.Abs(closingCreditSum) > 0.001m)
        {
            // The difference goes to the side that brings the totals level. For example, opening
            // debits of 1,000 against credits of 1,200 give a 200 debit line. Though named
            // "Difference in opening balances", it holds the opening difference and, in its period
            // and closing figures, also the Stock in Hand change that no ledger carries.
            lines.Add(new TrialBalanceLineDto(
                Guid.Empty, "Difference in opening balances",
                Guid.Empty, "Difference in opening balances",
                Debit: Math.Max(closingCreditSum, 0m), Credit: Math.Max(-closingCreditSum, 0m),
                OpeningDebit: Math.Max(openingCreditSum, 0m), OpeningCredit: Math.Max(-openingCreditSum, 0m),
                TransactionDebit: Math.Max(periodCreditSum, 0m), TransactionCredit: Math.Max(-periodCreditSum, 0m)));
        }

        // Totals include the Stock in Hand and difference lines added above.
        var totalDebit = lines.Sum(l => l.Debit);
        var totalCredit = lines.Sum(l => l.Credit);

        return new TrialBalanceDto(fromDate, asOf, lines, totalDebit, totalCredit);
    }
}
