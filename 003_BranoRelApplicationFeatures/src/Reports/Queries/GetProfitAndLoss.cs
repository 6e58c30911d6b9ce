using System.Text.Json.Serialization;
using BranoRel.Application.Common.Interfaces;
using BranoRel.Application.Features.Reports.Dtos;
using BranoRel.Application.Features.Reports.Common;
using BranoRel.Domain.Entities.Accounting;
using MediatR;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;

namespace BranoRel.Application.Features.Reports.Queries;

// ── GetProfitAndLossQuery ──────────────────────────────────────────────────────

/// <summary>
/// Computes the Trading and Profit &amp; Loss Account for a given company and period.
/// Period totals reflect transactions between FromDate and ToDate.
/// </summary>
public record GetProfitAndLossQuery(Guid CompanyId, DateOnly FromDate, DateOnly ToDate)
    : IRequest<ProfitAndLossDto>, ICompanyScopedRequest;

// ── GetProfitAndLossQueryHandler ───────────────────────────────────────────────

public class GetProfitAndLossQueryHandler
    : IRequestHandler<GetProfitAndLossQuery, ProfitAndLossDto>
{
    private readonly IApplicationDbContext _db;
    private readonly ILogger<GetProfitAndLossQueryHandler> _logger;

    public GetProfitAndLossQueryHandler(
        IApplicationDbContext db,
        ILogger<GetProfitAndLossQueryHandler> logger)
    {
        _db = db;
        _logger = logger;
    }

    public async Task<ProfitAndLossDto> Handle(
        GetProfitAndLossQuery request,
        CancellationToken cancellationToken)
    {
        _logger.LogInformation(
            "GetProfitAndLossQuery for company {CompanyId}: FromDate={FromDate}, ToDate={ToDate}",
            request.CompanyId, request.FromDate, request.ToDate);

        // Include opening balances only when the period starts at the
        // beginning of its financial year.
        var firstFyStart = BranoRel.Application.Features.Reports.Common.FinancialYearHelper
            .GetCurrentFinancialYearStart(request.FromDate);
        // The period counts as the first of its year when FromDate is on or before the financial
        // year start; opening ledger balances are then folded into the movements, otherwise they
        // would be missing from the first period.
        var isFirstPeriod = request.FromDate <= firstFyStart;

        // Period movements per ledger
        var movements = await LedgerBalanceCalculator.GetPeriodMovementsAsync(
            _db, request.CompanyId, request.FromDate, request.ToDate, cancellationToken,
            includeOpeningBalance: isFirstPeriod);

        // Stock valuation: Stock-in-Hand ledger when the resolved basis uses it,
        // item stock valuation otherwise.
        var stockBasis = await StockBasisResolver.ResolveAsync(_db, request.CompanyId, cancellationToken);
        decimal openingStock;
        decimal closingStock;
        List<StockGroupValuationDto> invStockGroups;

        if (stockBasis.UseLedger)
        {
            // Headline totals come directly from the Stock-in-Hand balances.
            (openingStock, closingStock, invStockGroups) = await StockBasisResolver.GetLedgerStockAsync(
                _db, request.CompanyId, stockBasis, request.FromDate, request.ToDate, cancellationToken);
        }
        else
        {
            (openingStock, closingStock, invStockGroups) = await StockValuationCalculator.GetPeriodStockValuationAsync(
                _db, request.CompanyId, request.FromDate, request.ToDate, cancellationToken);

            // If no inventory items with cost — fall back to the 'Stock-in-Hand' ledger opening balance
            if (invStockGroups.Count == 0 && openingStock == 0 && closingStock == 0)
            {
                // Only the first active ledger under the "Stock-in-Hand" group is read; with none,
                // both stock values stay zero.
                var stockLedger = await _db.Ledgers
                    .AsNoTracking()
                    .Where(l => l.CompanyId == request.CompanyId
                             && l.IsActive
                             && l.AccountGroup != null
                             && l.AccountGroup.Name == "Stock-in-Hand")
                    .FirstOrDefaultAsync(cancellationToken);

                openingStock = stockLedger?.OpeningBalance ?? 0m;
                // With no item valuation the ledger opening balance is all we have, so closing is
                // taken equal to opening and stock adds nothing to gross profit.
                closingStock = openingStock;
            }
        }

        // ── Trading account items ─────────────────────────────────────────

        List<StockGroupValuationDto> stockGroups;
        if (stockBasis.UseLedger)
        {
            // Ledger-based groups are used as returned, with no reconciliation row added.
            stockGroups = invStockGroups;
        }
        else
        {
            // Item valuations can disagree with the fallback or headline totals, so the breakdown
            // is tied to them here.
            stockGroups = ReconcileStockGroupsWithHeadlineTotals(invStockGroups, openingStock, closingStock);
        }

        // These lists cover every income or expense ledger with a nonzero movement, direct and
        // indirect alike; the indirect split is derived from them below.
        var incomeLedgers = movements
            .Where(m => m.Nature == BranoRel.Domain.Enums.GroupNature.Income && m.Net != 0)
            .Select(m => new ProfitAndLossLineDto(m.LedgerId, m.LedgerName, m.AccountGroupId, m.Credit - m.Debit))
            .Where(l => l.Amount != 0)
            .ToList();

        var expenseLedgers = movements
            .Where(m => m.Nature == BranoRel.Domain.Enums.GroupNature.Expenses && m.Net != 0)
            .Select(m => new ProfitAndLossLineDto(m.LedgerId, m.LedgerName, m.AccountGroupId, m.Debit - m.Credit))
            .Where(l => l.Amount != 0)
            .ToList();

        // Income is shown as credit minus debit and expense as debit minus credit, so a normal
        // balance is positive and a reversal shows up negative.
        var directIncomes = movements
            .Where(m => m.Nature == BranoRel.Domain.Enums.GroupNature.Income && m.AffectsGrossProfit)
            .Select(m => new ProfitAndLossLineDto(m.LedgerId, m.LedgerName, m.AccountGroupId, m.Credit - m.Debit))
            .Where(l => l.Amount != 0)
            .ToList();

        var directExpenses = movements
            .Where(m => m.Nature == BranoRel.Domain.Enums.GroupNature.Expenses && m.AffectsGrossProfit)
            .Select(m => new ProfitAndLossLineDto(m.LedgerId, m.LedgerName, m.AccountGroupId, m.Debit - m.Credit))
            .Where(l => l.Amount != 0)
            .ToList();

        // Except relies on record value equality, so a line drops out only when ledger, name,
        // group and amount all match the direct line.
        var indirectIncomes = incomeLedgers.Except(directIncomes).ToList();
        var indirectExpenses = expenseLedgers.Except(directExpenses).ToList();

        // GrossProfit = (DirectIncomes + ClosingStock)
        //             - (DirectExpenses + OpeningStock)
        var totalDirectIncome = directIncomes.Sum(l => l.Amount);
        var totalDirectExpense = directExpenses.Sum(l => l.Amount);
        // Example: direct income 1000, closing stock 300, direct expense 700, opening stock 200
        // gives a gross profit of 400.
        var grossProfit = totalDirectIncome + closingStock - (totalDirectExpense + openingStock);
        // NetProfit = GrossProfit + IndirectIncomes - IndirectExpenses
        var totalIndirectIncome = indirectIncomes.Sum(l => l.Amount);
        var totalIndirectExpense = indirectExpenses.Sum(l => l.Amount);
        var netProfit = grossProfit + totalIndirectIncome - totalIndirectExpense;

        _logger.LogInformation(
            "GetProfitAndLossQuery result for company {CompanyId} [{FromDate}..{ToDate}]: GrossProfit={GrossProfit}, IndirectIncome={IndirectIncome}, IndirectExpense={IndirectExpense}, NetProfit={NetProfit}",
            request.CompanyId, request.FromDate, request.ToDate,
            grossProfit, totalIndirectIncome, totalIndirectExpense, netProfit);

        return new ProfitAndLossDto(
            request.FromDate,
            request.ToDate,
            openingStock,
            directIncomes,
            totalDirectIncome,
            directExpenses,
            totalDirectExpense,
            closingStock,
            grossProfit,
            indirectIncomes,
            totalIndirectIncome,
            indirectExpenses,
            totalIndirectExpense,
            netProfit,
            stockGroups,
            stockBasis.UseLedger
        );
    }

    /// <summary>
    /// Ties the per-stock-group decomposition to the headline opening and
    /// closing stock values. Any difference between the per-group totals and
    /// the targets is appended as an "Other / Unreconciled" group, so the
    /// breakdown always sums to the totals shown above it.
    /// </summary>
    private static List<StockGroupValuationDto> ReconcileStockGroupsWithHeadlineTotals(
        List<StockGroupValuationDto> groups,
        decimal targetOpening,
        decimal targetClosing)
    {
        // Per-group totals must match the actual stock totals exactly; any
        // unmatched remainder is folded into a synthetic "Other/unrecorded"
        // group so the trading-account walk always ties.
        decimal remOpen = Math.Round(targetOpening - groups.Sum(g => g.OpeningValue), 2, MidpointRounding.AwayFromZero);
        // Both remainders are rounded to two places, so sub-cent drift from summing groups does
        // not create a spurious row.
        decimal remClose = Math.Round(targetClosing - groups.Sum(g => g.ClosingValue), 2, MidpointRounding.AwayFromZero);

        // When both remainders are zero the input list itself is returned, not a copy.
        if (remOpen == 0 && remClose == 0)
            return groups;

        // The balancing row uses Guid.Empty as its id, so callers can tell it apart from real
        // stock groups; its amounts may be negative when groups exceed the totals.
        return
        [
            .. groups,
            new StockGroupValuationDto(
                Guid.Empty,
                "Other / Unreconciled (Stock-in-Hand ledger vs. item records)",
                remOpen,
                remClose),
        ];
    }


}
