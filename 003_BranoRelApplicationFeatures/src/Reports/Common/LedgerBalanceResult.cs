using BranoRel.Domain.Enums;

namespace BranoRel.Application.Features.Reports.Common;

/// <summary>Single ledger's aggregated debit/credit/running balance over a date range.</summary>
public record LedgerBalanceResult(
    Guid   LedgerId,
    string LedgerName,
    Guid   AccountGroupId,
    string GroupName,
    GroupNature Nature,
    bool   AffectsGrossProfit,
    decimal Debit,
    decimal Credit)
{
    /// <summary>Net = Debit − Credit. Positive = DR-heavy (asset-side).</summary>
    public decimal Net => Debit - Credit;

    /// <summary>Closing balance amount (always positive).</summary>
    public decimal ClosingBalance => Math.Abs(Net);

    /// <summary>DR if Net ≥ 0, CR if Net &lt; 0.</summary>
    public BalanceType ClosingBalanceType => Net >= 0 ? BalanceType.Debit : BalanceType.Credit;
}
