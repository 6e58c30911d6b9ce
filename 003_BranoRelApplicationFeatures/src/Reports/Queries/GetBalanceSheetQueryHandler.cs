using BranoRel.Application.Common;
using BranoRel.Application.Common.Interfaces;
using BranoRel.Application.Features.Reports.Common;
using BranoRel.Application.Features.Reports.Dtos;
using BranoRel.Domain.Entities.Accounting;
using BranoRel.Domain.Enums;
using BranoRel.Shared.Exceptions;
using MediatR;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;

namespace BranoRel.Application.Features.Reports.Queries;

/// <summary>
/// Builds the balance sheet, keeping the two sides equal by adding the year's profit or loss and a
/// difference-in-opening-balances line.
/// </summary>
public class GetBalanceSheetQueryHandler : IRequestHandler<GetBalanceSheetQuery, BalanceSheetDto>
{
    private readonly IApplicationDbContext _db;
    private readonly IMediator _mediator;
    private readonly ILogger<GetBalanceSheetQueryHandler> _logger;

    public GetBalanceSheetQueryHandler(IApplicationDbContext db, IMediator mediator, ILogger<GetBalanceSheetQueryHandler> logger)
    {
        _db = db;
        _mediator = mediator;
        _logger = logger;
    }

    // Income / expense ledgers are recognised by their reserved P&L ledger names.
    private static bool IsProfitAndLossLedger(LedgerBalanceResult b)
        => ReservedLedgers.IsProfitAndLoss(b.LedgerName);

    public async Task<BalanceSheetDto> Handle(GetBalanceSheetQuery request, CancellationToken cancellationToken)
    {
        var company = await _db.Companies.FirstOrDefaultAsync(c => c.Id == request.CompanyId, cancellationToken);
        if (company == null) throw new NotFoundException(nameof(Company), request.CompanyId);

        // With no date given, the report runs as of the business clock's today.
        var asOf = request.AsOfDate ?? BusinessClock.Today;

        // The financial year containing the as-of date sets the start of the P&L window.
        var refDate = await LedgerBalanceCalculator.GetFinancialYearReferenceDateAsync(_db, request.CompanyId, asOf, cancellationToken);
        var currFyStart = FinancialYearHelper.GetCurrentFinancialYearStart(refDate);

        var groups = await _db.AccountGroups.AsNoTracking()
            .Where(g => g.CompanyId == request.CompanyId)
            .ToListAsync(cancellationToken);

        var groupById = groups.ToDictionary(g => g.Id);

        // Walks up the parent chain to the top-level group.
        Guid GetTopGroupId(Guid groupId)
        {
            var ancestorId = groupId;
            // Stops at a group with no parent, an empty parent, or an id missing from the
            // company's groups. In the last case that id is returned as the key.
            while (groupById.TryGetValue(ancestorId, out var ag) && ag.ParentGroupId.HasValue && ag.ParentGroupId.Value != Guid.Empty)
            {
                ancestorId = ag.ParentGroupId.Value;
            }
            return ancestorId;
        }

        var balances = await LedgerBalanceCalculator.GetClosingBalancesAsync(_db, request.CompanyId, asOf, cancellationToken);

        // The P&L report for the current financial year supplies net profit and closing stock.
        var yearProfitLoss = await _mediator.Send(
            new GetProfitAndLossQuery(request.CompanyId, currFyStart, asOf),
            cancellationToken);
        _logger.LogInformation("Balance Sheet P&L period for company {CompanyId}: AsOf={AsOf}, ComputedFyStart={FyStart}, NetProfit={NetProfit}",
            request.CompanyId, asOf, currFyStart, yearProfitLoss.NetProfit);

        // Stock in Hand — use the fallback closingStock from P&L if selection returned 0
        if (!yearProfitLoss.StockFromLedger && yearProfitLoss.ClosingStock > 0)
        {
            // Find existing Stock ledger balance to update, or inject a synthetic one
            var stockIdx = balances.FindIndex(b => b.GroupName == "Stock-in-Hand" || b.LedgerName == "Stock in Hand" || b.LedgerName == "Stock in Trade");
            // Only the first matching stock ledger is overwritten with closing stock. Any other
            // matches keep their own balances.
            if (stockIdx >= 0)
            {
                var b = balances[stockIdx];
                balances[stockIdx] = new LedgerBalanceResult(b.LedgerId, b.LedgerName, b.AccountGroupId, b.GroupName, b.Nature, b.AffectsGrossProfit, yearProfitLoss.ClosingStock, 0);
            }
            else
            {
                // Find Stock-in-Hand group by name
                var stockGroup = groups.FirstOrDefault(g => g.Name == "Stock-in-Hand") ?? groups.FirstOrDefault(g => g.Name == "Current Assets");
                // If neither named group exists, the first asset-nature group takes the stock.
                // With no asset group at all, the closing stock is not shown.
                if (stockGroup == null) stockGroup = groups.FirstOrDefault(g => g.Nature == GroupNature.Assets);
                if (stockGroup != null)
                {
                    // Guid.Empty marks this as a synthetic ledger with no stored row.
                    balances.Add(new LedgerBalanceResult(
                        Guid.Empty, "Stock in Hand", stockGroup.Id, stockGroup.Name, GroupNature.Assets, false,
                        yearProfitLoss.ClosingStock, 0));
                }
            }
        }

        // Income / expense ledgers (P&L scope) — excluded from the sections below,
        // but their net is carried into the profit/loss figure.
        var plBalances = balances.Where(IsProfitAndLossLedger);

        // plBalances is a deferred query over balances, so this sum must run before RemoveAll
        // below empties the P&L ledgers out of it. Net is debit-positive, so negating gives profit
        // as positive: income Net -500 and expenses Net 300 sum to -200, giving 200.
        decimal cyProfitLoss = -plBalances.Sum(b => b.Net);

        // Income less expenses of all periods before the current financial year.
        decimal priorCarveAmount = 0m;
        // Skipped when the year starts at DateOnly.MinValue, because AddDays(-1) on that date
        // would throw.
        if (currFyStart > DateOnly.MinValue)
        {
            var priorTotals = await LedgerBalanceCalculator.GetPeriodMovementsAsync(
                _db, request.CompanyId, DateOnly.MinValue, currFyStart.AddDays(-1), cancellationToken, false);
            priorCarveAmount = priorTotals.Where(m => m.Nature == GroupNature.Income).Sum(m => m.Credit - m.Debit)
                             - priorTotals.Where(m => m.Nature == GroupNature.Expenses).Sum(m => m.Debit - m.Credit);
        }

        // Adds the profit or loss of earlier years, which no capital or reserve ledger holds here,
        // so it is carried with this year's figure.
        cyProfitLoss += priorCarveAmount;

        // Remove P&L-scope ledgers from the balance set before the standard sectioning.
        balances.RemoveAll(IsProfitAndLossLedger);

        // Non-zero asset and liability ledgers are grouped by their top-level group.
        // A group's side follows the sign of its summed net (Net >= 0 → Assets,
        // Net < 0 → Liabilities), unless the top-level group's Nature fixes it
        // (Suspense groups excepted).
        var lines = new List<BalanceSheetLineDto>();   // Assets / Stock
        var liabLines = new List<BalanceSheetLineDto>(); // Liabilities / Capital (as negative side)
        // Ledgers with a zero closing balance are left out of the sections.
        var byGroup = balances
            .Where(b => (b.Nature == GroupNature.Assets || b.Nature == GroupNature.Liabilities) && b.ClosingBalance != 0)
            .GroupBy(b => GetTopGroupId(b.AccountGroupId))
            .ToList();
        foreach (var grp in byGroup)
        {
            // A group netting to exactly zero lands on the assets side.
            bool isDebit = grp.Sum(b => b.Net) >= 0;
            // Suspense top-level groups keep the sign-based side whatever their Nature.
            if (groupById.TryGetValue(grp.Key, out var topGroup) && !topGroup.Name.Trim().StartsWith("Suspense", StringComparison.OrdinalIgnoreCase))
            {
                if (topGroup.Nature == GroupNature.Assets) isDebit = true;
                else if (topGroup.Nature == GroupNature.Liabilities) isDebit = false;
            }

            if (isDebit)
            {
                foreach (var l in grp)
                    lines.Add(new BalanceSheetLineDto(l.LedgerId, l.LedgerName, l.AccountGroupId, l.GroupName, l.Net));
            }
            else
            {
                foreach (var l in grp)
                    liabLines.Add(new BalanceSheetLineDto(l.LedgerId, l.LedgerName, l.AccountGroupId, l.GroupName, -l.Net));
            }
        }

        // 'Difference in opening balances': credit minus debit closings on the day before
        // the current financial year, added as a synthetic line to balance the sheet.
        var tbClosings = currFyStart > DateOnly.MinValue
            ? await LedgerBalanceCalculator.GetClosingBalancesAsync(_db, request.CompanyId, currFyStart.AddDays(-1), cancellationToken)
            : new List<LedgerBalanceResult>();
        decimal totalDrPre = tbClosings.Where(b => b.ClosingBalanceType == BalanceType.Debit).Sum(b => b.ClosingBalance);
        decimal totalCrPre = tbClosings.Where(b => b.ClosingBalanceType == BalanceType.Credit).Sum(b => b.ClosingBalance);
        decimal stockTbFy = tbClosings
            .Where(b => b.GroupName.Equals("Stock-in-Hand", StringComparison.OrdinalIgnoreCase)
                        || b.LedgerName.Equals("Stock in Hand", StringComparison.OrdinalIgnoreCase)
                        || b.LedgerName.Equals("Stock in Trade", StringComparison.OrdinalIgnoreCase))
            .Sum(b => b.ClosingBalance);
        // If P&L fallback fed stock, add it explicitly to the debit side before comparing.
        if (!yearProfitLoss.StockFromLedger && yearProfitLoss.OpeningStock > 0)
        {
            // Swaps the ledger stock figure for the P&L opening stock without counting it twice.
            // With opening stock 800 and ledger stock 500, the debit total rises by 300.
            totalDrPre += yearProfitLoss.OpeningStock - stockTbFy;
        }
        // A positive difference means credits exceeded debits before the year began, so it is
        // shown on the assets side. With Cr 10,000 and Dr 9,400, 600 goes to assets.
        decimal diffOpening = totalCrPre - totalDrPre;
        _logger.LogInformation("Balance Sheet Diff-in-opening for company {CompanyId}: AsOf={AsOf}, DiffOpening={DiffOpening}", request.CompanyId, asOf, diffOpening);
        // Differences at or below 0.001 are treated as rounding and produce no line.
        if (Math.Abs(diffOpening) > 0.001m)
        {
            if (diffOpening > 0)
                lines.Add(new BalanceSheetLineDto(Guid.Empty, "Difference in opening balances", Guid.Empty, "Difference in opening balances", diffOpening));
            else
                liabLines.Add(new BalanceSheetLineDto(Guid.Empty, "Difference in opening balances", Guid.Empty, "Difference in opening balances", -diffOpening));
        }

        // A positive carry goes to the liabilities side and a negative one to the assets side.
        // With carry -150, totalAssets gains 150 and totalLiab gains nothing.
        decimal netProfitCarry = cyProfitLoss + yearProfitLoss.NetProfit;
        decimal totalAssets = lines.Sum(a => a.Amount) + (netProfitCarry < 0 ? -netProfitCarry : 0m);
        decimal totalLiab = liabLines.Sum(l => l.Amount) + (netProfitCarry >= 0 ? netProfitCarry : 0m);

        return new BalanceSheetDto(
            asOf,
            lines,
            totalAssets,
            liabLines,
            yearProfitLoss.NetProfit,
            totalLiab,
            cyProfitLoss,
            yearProfitLoss.StockFromLedger);
    }
}
