using BranoRel.Application.Features.PaymentApprovals.Dtos;
using BranoRel.Application.Features.Reports.Dtos;

namespace BranoRel.Application.Features.PaymentApprovals.Common;

/// <summary>
/// Derives fund-provision (cash/bank available) rows from the same per-ledger balance snapshot
/// used on the Cash &amp; Bank Summary — without re-running balance or credit-limit queries.
/// </summary>
public static class PaymentFundAvailabilityHelper
{
    /// <summary>
    /// One row per account line in <paramref name="lines"/>, preserving source order.
    /// </summary>
    public static List<FundProvisionDto> BuildFundProvisions(
        IReadOnlyList<CashBankSummaryLineDto> lines,
        IReadOnlyDictionary<Guid, decimal?> creditLimitByLedgerId,
        IReadOnlySet<Guid> overdraftLedgerIds)
    {
        var rows = new List<FundProvisionDto>(lines.Count);

        foreach (var line in lines)
        {
            // A debit balance counts as positive funds. Example: debit 500 and credit 800 give
            // -300.
            var currentBalance = line.Debit - line.Credit;
            var isOverdraft = overdraftLedgerIds.Contains(line.LedgerId);
            // A ledger with no entry leaves the limit null, which gets the same treatment as a
            // limit of zero or less.
            creditLimitByLedgerId.TryGetValue(line.LedgerId, out var limit);

            // A positive limit extends availability. Example: a limit of 1000 with a balance of
            // -300 gives 700 available, and neither result ever drops below zero.
            decimal available = limit.HasValue && limit.Value > 0
                ? Math.Max(0, limit.Value + currentBalance)
                : Math.Max(0, currentBalance);

            rows.Add(new FundProvisionDto(
                line.LedgerId,
                line.LedgerName,
                line.GroupName,
                currentBalance,
                isOverdraft,
                limit,
                available));
        }

        return rows;
    }
}
