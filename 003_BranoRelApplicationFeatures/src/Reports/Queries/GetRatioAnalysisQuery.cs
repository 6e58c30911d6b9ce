using BranoRel.Application.Common.Interfaces;
using BranoRel.Application.Common.Models;
using BranoRel.Application.Features.Reports.Dtos;
using BranoRel.Domain.Entities.Accounting;
using BranoRel.Domain.Enums;
using MediatR;
using Microsoft.EntityFrameworkCore;

namespace BranoRel.Application.Features.Reports.Queries;

/// <summary>
/// Ratio Analysis report — Tally-style financial ratios computed from
/// existing reports. No new storage; all values derive live.
///
/// <para>Bundled into one query (instead of one-per-ratio) so the UI
/// gets a single response with all cards — fewer round trips and a
/// single loading state.</para>
///
/// <para>NOTE: Custom-Groups placement — users may place ledgers under
/// non-standard group names. The classifier walks the parent-group chain
/// looking for canonical type names ("Sales Accounts", "Bank Accounts",
/// "Sundry Creditors", etc.) at any depth.</para>
/// </summary>
public record GetRatioAnalysisQuery(
    Guid    CompanyId,
    DateOnly? FromDate,
    DateOnly? AsOfDate
) : IRequest<RatioAnalysisDto>, ICompanyScopedRequest;

/// <summary>
/// Handles GetRatioAnalysisQuery by reusing the balance sheet and profit-and-loss queries, then
/// classifying their lines by walking the company's account-group tree.
/// </summary>
public class GetRatioAnalysisQueryHandler : IRequestHandler<GetRatioAnalysisQuery, RatioAnalysisDto>
{
    private readonly IApplicationDbContext _db;
    private readonly IMediator             _mediator;

    public GetRatioAnalysisQueryHandler(IApplicationDbContext db, IMediator mediator)
    {
        _db       = db;
        _mediator = mediator;
    }

    public async Task<RatioAnalysisDto> Handle(GetRatioAnalysisQuery request, CancellationToken cancellationToken)
    {
        var company = await _db.Companies
            .FirstOrDefaultAsync(c => c.Id == request.CompanyId, cancellationToken);
        // With no AsOfDate, the date comes from GetCompanyDateFeaturesQuery and must be resolved
        // before either report is requested.
        var asOf = request.AsOfDate
                ?? await _mediator.Send(new GetCompanyDateFeaturesQuery(request.CompanyId), cancellationToken);

        // ── Pull existing reports once — the ratios are derived from these ────
        // Using MediatR re-uses all the balance logic that the underlying
        // reports already cover.
        var bs  = await _mediator.Send(new GetBalanceSheetQuery(request.CompanyId, asOf), cancellationToken);
        // With no FromDate, the period starts on 1 April of the financial year containing asOf. An
        // as-of month of February or March gives 1 April of the previous year; April to December
        // gives 1 April of the same year.
        var pnl = await _mediator.Send(new GetProfitAndLossQuery(
            request.CompanyId,
            request.FromDate ?? new DateOnly(asOf.Month >= 4 ? asOf.Year : asOf.Year - 1, 4, 1),
            asOf
        ), cancellationToken);

        // ── Group classification ──────────────────────────────────────────────
        var groups = await _db.AccountGroups.AsNoTracking()
            .Where(g => g.CompanyId == request.CompanyId && !g.IsDeleted)
            .ToListAsync(cancellationToken);
        // Index used by every parent-chain walk below. ToDictionary throws if two non-deleted
        // groups share an Id.
        var groupById = groups.ToDictionary(g => g.Id);

        // Walk parent chain looking for canonical group names.
        // Tally groups are usually named exactly ("Sundry Debtors",
        // "Bank Accounts"); custom ones are placed beneath them. The
        // classifier checks for canonical names anywhere in the chain.

        // Walk from each leaf group upward — until we hit root, find a
        // group whose name matches one of our canonical buckets.
        RatioGroupKind KindFor(Guid groupId)
        {
            var current = groupId;
            // The walk is capped at ten levels so a cyclic parent link cannot loop forever. A
            // bucket name sitting more than ten levels above the leaf yields Other.
            for (int depth = 0; depth < 10; depth++)
            {
                // A group id missing from the index (deleted or from another company) ends the
                // walk, and the line is classed as Other.
                if (!groupById.TryGetValue(current, out var grp)) break;

                // The check runs from the leaf upward, so the nearest matching ancestor decides
                // the bucket. Names are compared exactly, ignoring case only.
                if (grp.Name.Equals("Current Assets", StringComparison.OrdinalIgnoreCase))    return RatioGroupKind.CurrentAssets;
                if (grp.Name.Equals("Current Liabilities", StringComparison.OrdinalIgnoreCase))  return RatioGroupKind.CurrentLiabilities;
                if (grp.Name.Equals("Capital Account", StringComparison.OrdinalIgnoreCase))    return RatioGroupKind.CapitalAccount;
                if (grp.Name.Equals("Loans (Liability)", StringComparison.OrdinalIgnoreCase))  return RatioGroupKind.Loans;

                // Both a null and an empty Guid parent mark the root.
                if (grp.ParentGroupId is null || grp.ParentGroupId == Guid.Empty) break;
                current = grp.ParentGroupId.Value;
            }
            return RatioGroupKind.Other;
        }

        // Same bounded, case-insensitive walk as KindFor, but for a single named group anywhere in
        // the chain, including the starting group itself.
        bool IsUnderGroup(Guid groupId, string targetName)
        {
            var current = groupId;
            for (int depth = 0; depth < 10; depth++)
            {
                if (!groupById.TryGetValue(current, out var grp)) break;
                if (grp.Name.Equals(targetName, StringComparison.OrdinalIgnoreCase)) return true;
                if (grp.ParentGroupId is null || grp.ParentGroupId == Guid.Empty) break;
                current = grp.ParentGroupId.Value;
            }
            return false;
        }

        // ── Aggregate the Balance Sheet ──────────────────────────────────────
        var bsLeaves = bs.Assets.Select(l => (l.LedgerId, l.GroupId, l.Amount))
            .Concat(bs.Liabilities.Select(l => (l.LedgerId, l.GroupId, Amount: -l.Amount))) // keep signed for downstream math
            .ToList();
        // These sequences are lazy, so every enumeration below re-runs KindFor for each line.
        var assetLines     = bsLeaves.Where(l => KindFor(l.GroupId) == RatioGroupKind.CurrentAssets);
        var liabilityLines = bsLeaves.Where(l => KindFor(l.GroupId) == RatioGroupKind.CurrentLiabilities);
        var capitalLines   = bsLeaves.Where(l => KindFor(l.GroupId) == RatioGroupKind.CapitalAccount);
        var loanLines      = bsLeaves.Where(l => KindFor(l.GroupId) == RatioGroupKind.Loans);

        // Cash, bank and debtor lines are taken only from current-asset lines, so they must also
        // sit under "Current Assets" to count.
        var cashBankLines = assetLines.Where(l => IsUnderGroup(l.GroupId, "Cash-in-Hand") || IsUnderGroup(l.GroupId, "Bank Accounts")).ToList();
        var debtorLines   = assetLines.Where(l => IsUnderGroup(l.GroupId, "Sundry Debtors")).ToList();
        // Creditor lines come only from current-liability lines, and they carry the negated
        // liability amounts.
        var creditorLines = liabilityLines.Where(l => IsUnderGroup(l.GroupId, "Sundry Creditors")).ToList();

        // Formats with the en-IN culture and no decimals, so 1234567 is shown with Indian digit
        // grouping as ₹12,34,567.
        static string Rupee(decimal v) => v.ToString("C0", new System.Globalization.CultureInfo("en-IN"));
        // A zero denominator gives null instead of throwing DivideByZeroException. Each card then
        // shows 0 for that ratio.
        static decimal? SafeDivide(decimal numerator, decimal denominator)
            => denominator == 0m ? null : numerator / denominator;

        var cashBankBalance = cashBankLines.Sum(l => l.Amount);
        var outstandingDebt = debtorLines.Sum(l => l.Amount);
        var outstandingCred = creditorLines.Sum(l => l.Amount);
        var currentAssets   = assetLines.Sum(l => l.Amount);
        // Liability amounts were negated when the leaves were built, so a liability of 1,000
        // contributes −1,000 here. The same applies to capital, loans and creditors.
        var currentLiab     = liabilityLines.Sum(l => l.Amount);
        var capital         = capitalLines.Sum(l => l.Amount);
        var loans           = loanLines.Sum(l => l.Amount);
        // Capital minus loans, both taken from the signed balance-sheet leaves.
        var netInvestment   = capital - loans;

        // ── Aggregate the P&L ────────────────────────────────────────────────
        var plLeaves = pnl.DirectIncomes.Concat(pnl.IndirectIncomes)
            .Concat(pnl.DirectExpenses).Concat(pnl.IndirectExpenses).ToList();
        // Income and expense lines are pooled, so a ledger under "Sales Accounts" counts here
        // whichever side it appears on.
        var netSales = plLeaves.Where(l => IsUnderGroup(l.GroupId, "Sales Accounts")).Sum(l => l.Amount);
        var netPurch = plLeaves.Where(l => IsUnderGroup(l.GroupId, "Purchase Accounts")).Sum(l => l.Amount);
        var openStk  = pnl.OpeningStock;
        var closeStk = pnl.ClosingStock;

        // ── Derive the ratios ────────────────────────────────────────────────
        // Day-count ratios use the period flow (Sales, Purchases) against the
        // point-in-time balance (Debtors, Creditors).
        var avgInventory = (openStk + closeStk) / 2m;

        // Day multiplier for all day-count cards. When it is zero or negative, those cards report
        // 0 days.
        var daysInFormat = pnl.ToDate.DayNumber - pnl.FromDate.DayNumber + 1;

        var ratios = new List<RatioCardDto>();
        var advisoryNotes = new List<string>();

        // 1. Working Capital Gap — short-term vs long-term funding.
        {
            // Raw fraction. A null result from zero sales is shown as 0.
            var v = SafeDivide(loans, netSales);
            ratios.Add(new RatioCardDto(
                "wc_gap", "Working Capital Gap", v is null ? 0 : v.Value, "%",
                "Loans & non-current liabilities as a share of total sales — the share of top-line backed by long-term debt. High % = more working capital tied to non-current banking.",
                "Total Loans (Bank + Other)",
                Rupee(loans),
                "Net Sales",
                Rupee(netSales),
                "Loans (Liability)",
                "Loans ÷ Sales × 100"));
        }

        // 2. Inventory Turnover Ratio — how often stock turns over per period.
        {
            // Turnover against the average of opening and closing stock. For example, sales of
            // 1,000 and stock of 100 and 300 give an average of 200 and a turnover of 5.
            var v = SafeDivide(netSales, avgInventory);
            ratios.Add(new RatioCardDto("turnover", "Inventory Turnover (Ratio)", v is null ? 0 : v.Value, "x",
                "How many times average stock is consumed during the period. Higher = leaner inventory; lower = capital tied.",
                "Net Sales (for the period)",
                Rupee(netSales),
                "Avg Inventory Cost",
                Rupee(avgInventory),
                "Stock-in-Hand",
                "Sales ÷ Average Inventory"));
        }

        // 3. Cash-Bank to Debt Ratio — debt-service / coverage in days.
        {
            var v = SafeDivide(cashBankBalance, outstandingDebt);
            // A coverage of 0.5 over 365 days gives 182.5 days. If either the day count or the
            // division is missing, the card shows 0.
            var days = daysInFormat > 0 && v.HasValue ? v.Value * daysInFormat : 0m;
            ratios.Add(new RatioCardDto("cash_to_debt_days", "Cash-Bank to Debt Ratio", days, "days",
                $"{Math.Round(v is null ? 0m : v.Value, 2)} (closing balance) x {daysInFormat} (days) = {Math.Round(days, 2)} — liquid coverage for receivables exposure, expressed in days of sales.",
                $"Cash & Bank balance ({Rupee(cashBankBalance)}) x Days outstanding ({daysInFormat}) ÷ Debtors ({Rupee(outstandingDebt)})",
                Rupee(cashBankBalance),
                "Debtors outstanding",
                Rupee(outstandingDebt),
                "Cash-in-Hand / Bank Accounts / Debtors",
                "(Cash + Bank) ÷ Debtors × Days"));
        }

        // 4. Trade-Credit to Ratio — credit vs debit balance coverage.
        {
            // Creditors are signed negative here, so the ratio comes out negative whenever
            // payables exist.
            var v = SafeDivide(outstandingCred, netSales);
            ratios.Add(new RatioCardDto("creditor_ratio", "Trade-Credit to Ratio", v is null ? 0 : v.Value, "x",
                "Amount of working capital tied up in suppliers' receivables per unit of sales. Lower = tighter credit management.",
                "Outstanding Payables",
                Rupee(outstandingCred),
                "Net Sales",
                Rupee(netSales),
                "Sundry Creditors",
                "Payables ÷ Sales"));
        }

        // 5. Inventory Growth Rate — the period's stock change as a share of sales.
        {
            // Positive when stock grew over the period and negative when it fell.
            var metric = closeStk - openStk;
            var v = SafeDivide(metric, netSales);
            ratios.Add(new RatioCardDto("inventory_growth", "Inventory Growth Rate", v is null ? 0 : v.Value, "%",
                "Change in closing stock as a share of net sales. Positive = stock built relative to. Negative = stock drawn down.",
                "Closing Stock − Opening Stock",
                Rupee(metric),
                "Net Sales",
                Rupee(netSales),
                "Stock-in-Hand",
                "(Closing − Opening) ÷ Sales"));
        }

        // 6. Net Investment — equity vs borrowed funds (debt/equity).
        {
            // Divides by capital, not by loans. For example, capital 800 and loans 200 give (800 −
            // 200) ÷ 800 = 0.75.
            var v = SafeDivide(netInvestment, capital);
            ratios.Add(new RatioCardDto("net_investment", "Net Investment", v is null ? 0 : v.Value, "%",
                "Capital & Reserves as a share of all external borrowings (loans). 100% = fully owner-funded; below 100% = debt-leverage.",
                "Capital & Reserves",
                Rupee(capital),
                "Loans & Borrowings",
                Rupee(loans),
                "Capital Account",
                "(Capital & Reserves − Loans) ÷ Capital & Reserves × 100"));
        }

        // 7. COGS (Raw Material) Ratio — variance/shrinkage value as a lever.
        {
            // ProfitAndLossLineDto exposes only a single `Amount`, so the
            // stock variance is taken as the absolute amount.
            var varianceLines = plLeaves.Where(l =>
                groupById.TryGetValue(l.GroupId, out var lineGroup) && lineGroup.Name.Contains("Stock-in-Trade") &&
                !IsUnderGroup(l.GroupId, "Sales Accounts") &&
                !IsUnderGroup(l.GroupId, "Purchase Accounts"));
            // Each matching line's absolute value is summed, so debit and credit variance lines
            // add together instead of cancelling.
            var varianceT = varianceLines.Sum(l => Math.Abs(l.Amount));
            // A negative closing stock adds its magnitude (−200 adds 200). A zero or positive
            // closing stock adds nothing.
            var cogsRaw   = varianceT + openStk + (closeStk < 0 ? -closeStk : 0);
            // Zero purchases give null, and the card shows 0.
            var v = SafeDivide(cogsRaw, netPurch);
            ratios.Add(new RatioCardDto("cogs_rm_ratio", "COGS (Raw Material) Ratio", v is null ? 0 : v.Value, "x",
                "Inventory carrying cost as a share of raw material purchase spend. Lower = leaner production with manageable stock days.",
                "Stock-in-Trade Variance + Opening Stock + Shrinkage",
                Rupee(cogsRaw),
                "Raw Material Purchases",
                Rupee(netPurch),
                "Stock-in-Trade",
                "(STV + Opening + |Closing when negative|) ÷ Direct Purchases"));
        }

        // 8. DTF Work-In-Progress Ratio — WIP & finished-goods salience.
        {
            // Reads ClosingStock straight from the report, the same value as closeStk.
            var v = SafeDivide(pnl.ClosingStock, netPurch);
            ratios.Add(new RatioCardDto("dtf_wip", "DTF Work-In-Progress Ratio", v is null ? 0 : v.Value, "x",
                "On-hand stock at period close relative to raw material purchase spend. Higher = more capital tied in WIP / finished goods.",
                "Closing Stock (WIP + Store + FG)",
                Rupee(pnl.ClosingStock),
                "Raw Material Purchases",
                Rupee(netPurch),
                "Stock-in-Hand",
                "Closing Stock ÷ Raw Material Purchases"));
        }

        // 9. Average Debtors Period — DSO. Sales (period flow) ÷ debtors
        //     balance — the period flow drives the "days" denominator.
        {
            // Sales ÷ debtors × days. For example, 1,200 ÷ 400 × 365 = 1,095.
            var v = SafeDivide(netSales, outstandingDebt);
            // Days are 0 when debtors are zero or the day count is not positive.
            var days = daysInFormat > 0 && v.HasValue ? v.Value * daysInFormat : 0m;
            ratios.Add(new RatioCardDto("avg_debtors_period", "Avg. Debtors Period", days, "days",
                $"Sale on Credit ({Rupee(netSales)}) ÷ Avg Outstanding Balance ({Rupee(outstandingDebt)}) × {daysInFormat} = {Math.Round(days, 2)} — days to collect.",
                "Sale on Credit ÷ Avg Receivable Outstanding × Days in Year",
                Rupee(netSales),
                "Outstanding Sale",
                Rupee(outstandingDebt),
                "Sale on Credit",
                "(Sale on Credit ÷ Avg Receivable Outstanding) × Days in Year"));
        }

        // 10. Average Creditors Period — DPO. Purchases (period flow)
        //     ÷ creditors balance — same period-flow rationale as DSO.
        {
            // Purchases ÷ creditors × days. Creditors are signed negative, so a positive purchase
            // total gives negative days.
            var v = SafeDivide(netPurch, outstandingCred);
            var days = daysInFormat > 0 && v.HasValue ? v.Value * daysInFormat : 0m;
            ratios.Add(new RatioCardDto("avg_creditors_period", "Avg. Creditors Period", days, "days",
                $"Purchase on Credit ({Rupee(netPurch)}) ÷ Avg Outstanding Balance ({Rupee(outstandingCred)}) × {daysInFormat} = {Math.Round(days, 2)} — days to settle suppliers.",
                "Purchase on Credit ÷ Avg Creditor Outstanding × Days in Year",
                Rupee(netPurch),
                "Outstanding Purchases",
                Rupee(outstandingCred),
                "Purchase on Credit",
                "(Purchase on Credit ÷ Avg Creditor Outstanding) × Days in Year"));
        }

        // 11. Average Inventory Holding Period (DIO) — stock days.
        {
            // Average inventory ÷ purchases × days. For example, stock of 100 and 300 against
            // purchases of 730 over 365 days gives 200 ÷ 730 × 365 = 100 days.
            var v = SafeDivide(avgInventory, netPurch);
            var days = daysInFormat > 0 && v.HasValue ? v.Value * daysInFormat : 0m;
            ratios.Add(new RatioCardDto("avg_inventory_holding", "Avg. Inventory Holding Period", days, "days",
                $"Opening Stock ({Rupee(openStk)}) ÷ Closing Stock ({Rupee(closeStk)}) ÷ Avg Inventory ({Rupee(avgInventory)}) × Purchases ({Rupee(netPurch)}) × {daysInFormat} = {Math.Round(days, 2)}",
                "(Inventory ÷ Cost of Goods Sold) × Days in Year",
                Rupee(openStk),
                "Closing Stock",
                Rupee(closeStk),
                "Stock-in-Hand",
                "(Inventory ÷ Cost of Goods Sold) × Days in Year"));
        }

        // ── The principal groups and ratios the report shows ─────────────────
        // Liabilities, capital and loans were negated above; they are shown as positive balances.
        var bills = await _mediator.Send(new GetOutstandingBillsQuery(request.CompanyId, asOf), cancellationToken);
        var cashInHand  = assetLines.Where(l => IsUnderGroup(l.GroupId, "Cash-in-Hand")).Sum(l => l.Amount);
        var bankBalance = assetLines.Where(l => IsUnderGroup(l.GroupId, "Bank Accounts")).Sum(l => l.Amount);
        var bankOd      = -bsLeaves.Where(l => IsUnderGroup(l.GroupId, "Bank OD A/c")).Sum(l => l.Amount);
        var currentLiabilities = -currentLiab;
        var workingCapital = currentAssets - currentLiabilities;
        var capitalAccount = -capital;
        var loansBalance = -loans;
        var netProfit = pnl.NetProfit;
        static decimal? Pct(decimal? fraction) => fraction * 100m;

        return new RatioAnalysisDto(
            asOf, pnl.FromDate,
            currentAssets, currentLiabilities, workingCapital,
            SafeDivide(currentAssets, currentLiabilities),
            SafeDivide(currentAssets - closeStk, currentLiabilities),
            cashInHand, bankBalance, bankOd,
            outstandingDebt,
            bills.Receivables.Where(b => b.DueDate is null || b.DueDate <= asOf).Sum(b => b.PendingAmount),
            -outstandingCred,
            bills.Payables.Where(b => b.DueDate is null || b.DueDate <= asOf).Sum(b => b.PendingAmount),
            netSales, netPurch, closeStk,
            SafeDivide(netSales, workingCapital),
            SafeDivide(netSales, avgInventory),
            capitalAccount, loansBalance,
            SafeDivide(loansBalance, capitalAccount + netProfit),
            netSales, pnl.GrossProfit, netProfit,
            Pct(SafeDivide(pnl.GrossProfit, netSales)),
            Pct(SafeDivide(netProfit, netSales)),
            Pct(SafeDivide(netSales - netProfit, netSales)),
            SafeDivide(outstandingDebt, netSales) * daysInFormat,
            Pct(SafeDivide(netProfit, capitalAccount + netProfit)),
            Pct(SafeDivide(netProfit, workingCapital)),
            closeStk,
            SafeDivide(netSales - pnl.GrossProfit, avgInventory));
    }

    /// <summary>One ratio as a card: value and unit, with the figures and formula behind it.</summary>
    private sealed record RatioCardDto(
        string Key, string Title, decimal Value, string Unit, string Explanation,
        string NumeratorLabel, string NumeratorValue, string DenominatorLabel, string DenominatorValue,
        string SourceGroup, string Formula);

    /// <summary>
    /// Buckets recognised by KindFor. Other covers every group with no bucket name in its chain.
    /// </summary>
    private enum RatioGroupKind { Other, CurrentAssets, CurrentLiabilities, CapitalAccount, Loans }
}
