/*
 * Cross-checks the finished GP PL rows against a standard Profit and Loss result fetched through
 * the mediator. It builds one verification item per compared head, with a status and an
 * explanation text, and asks GpPlVarianceAnalyzer for ledger-level detail wherever the figures
 * differ. It then lists Income and Expense ledgers with a positive closing balance that no GP PL
 * head claims. A failed or null standard query is replaced by an all-zero result, so verification
 * still completes. It also parses JSON arrays of Guids, falling back to an empty list.
 */
using BranoRel.Application.Common.Interfaces;
using BranoRel.Application.Features.Reports.Common;
using BranoRel.Application.Features.Reports.Dtos;
using BranoRel.Domain.Entities.Accounting;
using BranoRel.Domain.Enums;
using MediatR;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using System.Text.Json;

namespace BranoRel.Application.Features.Reports.Queries;

public partial class GetGpPlReportQueryHandler : IRequestHandler<GetGpPlReportQuery, GpPlReportDto>
{
    private static readonly string[] BreakdownHeads =
    {
        "DirectExpenses", "OtherIncome", "AllOtherExpense", "GroupCost"
    };

    /// <summary>
    /// Verifies GP PL against the standard Profit &amp; Loss report computed independently.
    /// Headline totals (Gross Profit, Net Profit) must match exactly. Other rows are compared
    /// with the closest standard-P&L equivalent and may differ when ledgers are classified differently.
    /// </summary>
    private async Task<GpPlCrossVerificationDto> BuildCrossVerificationAsync(
        Guid companyId, DateOnly fromDate, DateOnly toDate,
        List<GpPlRowDto> finalRows,
        List<AccountGroup> groups, List<Ledger> ledgers,
        Dictionary<string, HashSet<Guid>> headLedgerMap,
        IReadOnlyDictionary<Guid, decimal> salesByLedger, decimal salesWithoutLedger,
        CancellationToken cancellationToken)
    {
        // Standard P&L computed independently.
        ProfitAndLossDto? standardPl;
        // A failing standard query is only logged and treated as missing, so the GP PL report
        // itself is not lost.
        try
        {
            standardPl = await _mediator.Send(new GetProfitAndLossQuery(companyId, fromDate, toDate), cancellationToken);
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Could not fetch standard P&L for cross verification");
            standardPl = null;
        }

        if (standardPl == null)
        {
            // With every standard figure at zero, each variance below simply equals the GP PL
            // value, so non-zero heads show as Variance.
            standardPl = new ProfitAndLossDto(fromDate, toDate, 0,
                new List<ProfitAndLossLineDto>(), 0, new List<ProfitAndLossLineDto>(), 0,
                0, 0, new List<ProfitAndLossLineDto>(), 0, new List<ProfitAndLossLineDto>(), 0, 0, new List<StockGroupValuationDto>(), false);
        }

        // RowKey values must be unique, because ToDictionary throws on a duplicate key.
        var byKey = finalRows.ToDictionary(r => r.RowKey);
        // A missing GrossProfit or NetProfit row counts as 0 rather than failing.
        var gpPlGrossProfit = byKey.TryGetValue("GrossProfit", out var gpGross) ? gpGross.TotalValue : 0m;
        var gpPlNetProfit = byKey.TryGetValue("NetProfit", out var gpNet) ? gpNet.TotalValue : 0m;

        var stdGrossProfit = standardPl.GrossProfit;
        var stdNetProfit = standardPl.NetProfit;

        // Variance is GP PL minus standard, so a positive value means GP PL is higher; for example
        // 10,500.40 against 10,500 gives 0.40, which is under the tolerance of 1 and is labelled
        // Matched.
        var gpVariance = gpPlGrossProfit - stdGrossProfit;
        var npVariance = gpPlNetProfit - stdNetProfit;

        var items = new List<GpPlVerificationItemDto>
        {
            new("GrossProfit", "Gross Profit", "GrossProfit",
                gpPlGrossProfit, stdGrossProfit, gpVariance,
                Math.Abs(gpVariance) < 1m ? "Matched" : "Variance",
                Math.Abs(gpVariance) < 1m
                    ? "Exact match with standard Trading account"
                    : $"Variance of ₹{Math.Abs(gpVariance):N2} - expand to see the sales, cost and ledger differences behind it"),
            new("NetProfit", "Net Profit", "NetProfit",
                gpPlNetProfit, stdNetProfit, npVariance,
                Math.Abs(npVariance) < 1m ? "Matched" : "Variance",
                Math.Abs(npVariance) < 1m
                    ? "Exact match with standard Profit & Loss statement"
                    : $"Variance of ₹{Math.Abs(npVariance):N2} - expand to see the gross profit, income and expense ledgers behind it"),
        };

        // GetValueOrDefault yields null for an absent row, which the null-coalescing operators
        // turn into 0.
        var totalSalesRow = byKey.GetValueOrDefault("TotalSales");
        items.Add(new GpPlVerificationItemDto("SalesRevenue", "Total Revenue / Direct Incomes", "Revenue",
            totalSalesRow?.TotalValue ?? 0m, standardPl.DirectIncomeTotal,
            (totalSalesRow?.TotalValue ?? 0m) - standardPl.DirectIncomeTotal,
            Math.Abs((totalSalesRow?.TotalValue ?? 0m) - standardPl.DirectIncomeTotal) < 1m ? "Matched" : "Variance",
            "Compares GP PL Total Sales with Standard Direct Income total"));

        var otherIncomeRow = byKey.GetValueOrDefault("OtherIncome");
        items.Add(new GpPlVerificationItemDto("OtherIncome", "Other / Indirect Income", "OtherIncome",
            otherIncomeRow?.TotalValue ?? 0m, standardPl.IndirectIncomeTotal,
            (otherIncomeRow?.TotalValue ?? 0m) - standardPl.IndirectIncomeTotal,
            Math.Abs((otherIncomeRow?.TotalValue ?? 0m) - standardPl.IndirectIncomeTotal) < 1m ? "Matched" : "Variance",
            "Compares Other Income (Direct + Indirect Income groups) with Standard Indirect Incomes - Direct Incomes sit in the Standard trading account"));

        // Both rows are summed because the standard Indirect Expenses include Group Cost ledgers;
        // for example 8,000 plus 2,000 against Indirect Expenses of 10,000 matches.
        var otherExpenseAll = (byKey.GetValueOrDefault("AllOtherExpense")?.TotalValue ?? 0m) + (byKey.GetValueOrDefault("GroupCost")?.TotalValue ?? 0m);
        items.Add(new GpPlVerificationItemDto("AllOtherExpense", "Operating Overheads / All Other Expense + Group Cost", "OperatingExpense",
            otherExpenseAll, standardPl.IndirectExpenseTotal, otherExpenseAll - standardPl.IndirectExpenseTotal,
            Math.Abs(otherExpenseAll - standardPl.IndirectExpenseTotal) < 1m ? "Matched" : "Variance",
            "Compares 10 All Other Expenses + 12 Group Cost with the Standard P&L's Indirect Expenses (Group Cost ledgers are inside it)"));

        // Exclusive Cost and Group Cost have no single equivalent line in the standard P&L,
        // they are slices of Indirect Expenses - shown as calculated, not compared
        var exclusive = byKey.GetValueOrDefault("ExclusiveCost")?.TotalValue ?? 0m;
        var groupCost = byKey.GetValueOrDefault("GroupCost")?.TotalValue ?? 0m;
        // The standard side is Indirect Expenses less Group Cost, for example 10,000 less 2,000
        // gives 8,000. The status is always Calculated, whatever the variance.
        items.Add(new GpPlVerificationItemDto("ExclusiveCost", "Exclusive Cost (11 = total of 10)", "SecondPart",
            exclusive, standardPl.IndirectExpenseTotal - groupCost, exclusive - (standardPl.IndirectExpenseTotal - groupCost), "Calculated",
            "Total of All Other Expenses; the Standard P&L figure is its Indirect Expenses less Group Cost"));
        // The standard value is 0, so the variance equals the Group Cost itself and any non-zero
        // Group Cost reaches the analyzer below.
        items.Add(new GpPlVerificationItemDto("GroupCost", "Group Cost (12)", "ThirdPart", groupCost, 0m, groupCost, "Calculated",
            "Account groups / ledgers chosen for Group Cost"));

        // ----- Detailed variance explanation: why GP PL and Standard P&L differ -----
        // Reconstruct the per-ledger movements once and let GpPlVarianceAnalyzer
        // attribute every non-zero variance to its ledgers.
        var movements = await LedgerBalanceCalculator.GetPeriodMovementsAsync(
            _db, companyId, fromDate, toDate, cancellationToken,
            includeOpeningBalance: fromDate <= FinancialYearHelper.GetCurrentFinancialYearStart(fromDate));
        var finalRowAmounts = finalRows.ToDictionary(r => r.RowKey, r => r.TotalValue);

        var analyzerInputs = new GpPlVarianceInputs(
            movements,
            standardPl,
            headLedgerMap.ToDictionary(kv => kv.Key, kv => kv.Value),
            finalRowAmounts,
            salesByLedger,
            salesWithoutLedger);

        for (int i = 0; i < items.Count; i++)
        {
            var item = items[i];
            // The cut-off here is 0.01, not 1, so items labelled Matched with a variance between
            // 0.01 and 1 still get explained.
            if (Math.Abs(item.Variance) < 0.01m) continue;

            try
            {
                var details = GpPlVarianceAnalyzer.Explain(item.HeadKey, analyzerInputs, item.Variance);
                if (details.Count > 0)
                {
                    // Items are records, so a with-expression replaces the list entry. Details are
                    // attached only when the analyzer returns at least one line.
                    items[i] = item with { Details = details };
                }
            }
            catch (Exception ex)
            {
                // A failure affects only this head, which keeps its figures without Details, while
                // the remaining items continue.
                _logger.LogWarning(ex, "Could not build GP PL variance detail for {HeadKey}", item.HeadKey);
            }
        }

        // This is the union of ledger ids claimed by any head, used to find ledgers outside every
        // head.
        var mappedLedgerIds = headLedgerMap.Values.SelectMany(s => s).ToHashSet();
        var unmapped = new List<GpPlUnmappedLedgerDto>();
        foreach (var mov in movements)
        {
            if (mov.Nature != GroupNature.Income && mov.Nature != GroupNature.Expenses) continue;
            // Ledgers with a zero or negative closing balance are never reported as unmapped.
            if (mov.ClosingBalance <= 0) continue;
            if (mappedLedgerIds.Contains(mov.LedgerId)) continue;
            // Income ledgers in groups flagged AffectsGrossProfit and Sales/Purchase ledgers
            // are covered by their dedicated PL heads
            if (mov.Nature == GroupNature.Income && mov.AffectsGrossProfit) continue;
            // This is a case-insensitive substring test on the ledger name, so any name containing
            // sales or purchase is skipped.
            if (mov.LedgerName.Contains("sales", StringComparison.OrdinalIgnoreCase) ||
                mov.LedgerName.Contains("purchase", StringComparison.OrdinalIgnoreCase)) continue;

            unmapped.Add(new GpPlUnmappedLedgerDto(mov.LedgerId, mov.LedgerName, mov.GroupName, mov.Nature.ToString(), mov.ClosingBalance));
        }

        // Only the 20 largest unmapped amounts are returned.
        return new GpPlCrossVerificationDto(
            gpPlGrossProfit, stdGrossProfit, gpVariance,
            gpPlNetProfit, stdNetProfit, npVariance,
            items,
            unmapped.OrderByDescending(u => u.Amount).Take(20).ToList());
    }

    private static List<Guid> DeserializeGuids(string json)
    {
        // Blank input returns an empty list. Malformed JSON is caught, and a JSON null yields an
        // empty list through the fallback.
        if (string.IsNullOrWhiteSpace(json)) return new List<Guid>();
        try { return JsonSerializer.Deserialize<List<Guid>>(json) ?? new List<Guid>(); }
        catch { return new List<Guid>(); }
    }
}
