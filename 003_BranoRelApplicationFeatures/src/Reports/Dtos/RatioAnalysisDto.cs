namespace BranoRel.Application.Features.Reports.Dtos;

/// <summary>
/// Immutable result of one ratio run covering FromDate through AsOfDate; every derived member must
/// be computed from the raw totals in the same record, so changing one input means rebuilding the
/// whole record. Each nullable ratio is null only when its divisor is zero, never zero or infinity,
/// so consumers must treat null as "not computable" rather than as a value. Sales must always equal
/// SalesAccounts, and ClosingStock must always equal StockInHand; they are repeated for separate
/// ratio groups, and letting them diverge would make those groups disagree. OperatingCostPercent
/// inherits its null from NetProfitPercent. For example, with CurrentAssets 500, CurrentLiabilities
/// 200 and StockInHand 100, WorkingCapital is 300, CurrentRatio is 2.5 and QuickRatio is 2. With
/// Sales 1,000 and SundryDebtorsBalance 100, ReceivableTurnoverInDays is 36.5. Percent members are
/// already scaled by 100, while the turnover and plain ratios are not.
/// </summary>
public record RatioAnalysisDto(
    DateOnly AsOfDate,
    DateOnly FromDate,

    // ---------------- Liquidity group ------------------------------------------
    /// <summary>Sum of BalAmount for Asset primaries with positive TbalAmount.</summary>
    decimal CurrentAssets,
    /// <summary>Credits (i.e. negated positive TbalAmount) for Liability primaries with negative TbalAmount.</summary>
    decimal CurrentLiabilities,
    /// <summary>CurrentAssets − CurrentLiabilities.</summary>
    decimal WorkingCapital,
    /// <summary>CurrentAssets / CurrentLiabilities. Null when liabilities are zero.</summary>
    decimal? CurrentRatio,
    /// <summary>(CurrentAssets − StockInHand) / CurrentLiabilities. Null when liabilities are zero.</summary>
    decimal? QuickRatio,
    /// <summary>Sum of Asset debit-balance rows where the leaf account name contains "cash".</summary>
    decimal CashInHand,
    /// <summary>Sum of Asset debit-balance rows where the leaf account name does NOT contain "cash".</summary>
    decimal BankAccounts,
    /// <summary>Sum of Liability-primary negative balances where leaf name contains "bank" (i.e. overdraft conventionally labelled bank).</summary>
    decimal BankOdAc,
    /// <summary>Sundry debtor accounts under Asset, debit side.</summary>
    decimal SundryDebtorsBalance,
    /// <summary>Sundry debtors outstanding as at AsOfDate, aged BEYOND the company's SundryDebtorCreditDays window.</summary>
    decimal SundryDebtorsDueTillToday,
    /// <summary>Sundry creditor accounts under Liability, credit side (negated).</summary>
    decimal SundryCreditorsBalance,
    /// <summary>Sundry creditors outstanding as at AsOfDate, aged BEYOND SundryCreditorsCreditDays.</summary>
    decimal SundryCreditorsDueTillToday,
    /// <summary>Period sales from FromDate..AsOfDate (signs flipped so revenue is positive).</summary>
    decimal SalesAccounts,
    /// <summary>Period purchases from FromDate..AsOfDate (signs flipped so cost is positive).</summary>
    decimal PurchaseAccounts,
    /// <summary>Closing stock valuation as at AsOfDate.</summary>
    decimal StockInHand,

    // ---------------- Working-capital group ------------------------------------
    /// <summary>Sales / (CurrentAssets − CurrentLiabilities). Null when working capital is zero.</summary>
    decimal? WorkingCapitalTurnoverRatio,
    /// <summary>Sales / StockInHand. Null when stock is zero.</summary>
    decimal? InventoryTurnoverRatio,

    // ---------------- Leverage group -------------------------------------------
    /// <summary>Period credit movements against the "Capital Account" primary (signs flipped).</summary>
    decimal CapitalAccount,
    /// <summary>Sundry loan-account balances (account names containing "loan").</summary>
    decimal Loans,
    /// <summary>Loans / CapitalAccount. Null when CapitalAccount is zero.</summary>
    decimal? DebtEquityRatio,

    // ---------------- Profitability group --------------------------------------
    /// <summary>Same as SalesAccounts — exposed again under a clearer name for the P&amp;L-style ratios below.</summary>
    decimal Sales,
    /// <summary>Sales + StockInHand − PurchaseAccounts.</summary>
    decimal GrossProfit,
    /// <summary>GrossProfit + Indirect Income − Indirect Expenses.</summary>
    decimal NetProfit,
    /// <summary>GrossProfit / Sales × 100. Null when Sales is zero.</summary>
    decimal? GrossProfitPercent,
    /// <summary>NetProfit / Sales × 100. Null when Sales is zero.</summary>
    decimal? NetProfitPercent,
    /// <summary>100 − NetProfitPercent. Null when NetProfitPercent is null.</summary>
    decimal? OperatingCostPercent,
    /// <summary>(SundryDebtorsBalance / Sales) × 365. Null when Sales is zero.</summary>
    decimal? ReceivableTurnoverInDays,
    /// <summary>NetProfit / CapitalAccount × 100. Null when CapitalAccount is zero.</summary>
    decimal? ReturnOnInvestmentPercent,
    /// <summary>NetProfit / WorkingCapital × 100. Null when WorkingCapital is zero.</summary>
    decimal? ReturnOnWorkingCapitalPercent,

    // ---------------- Inventory group ------------------------------------------
    /// <summary>Same as StockInHand — exposed again for the stock-movement ratio set.</summary>
    decimal ClosingStock,
    /// <summary>Sales / StockInHand. Null when stock is zero.</summary>
    decimal? StockTurnoverRatio);
