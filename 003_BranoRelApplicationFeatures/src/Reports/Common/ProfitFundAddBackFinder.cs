using BranoRel.Application.Common.Interfaces;
using BranoRel.Application.Features.Reports.Dtos;
using BranoRel.Domain.Enums;
using Microsoft.EntityFrameworkCore;

namespace BranoRel.Application.Features.Reports.Common;

/// <summary>
/// Identifies non-cash expense provisions in the P&amp;L that were posted against other ledgers
/// (e.g. Provision for Doubtful Debt against debtors), so that the released amount can be added
/// back and attributed to the ledgers that carried the counter entry.
/// </summary>
public static class ProfitFundAddBackFinder
{
    /// <summary>
    /// Takes the non-cash-expense ledgers that appear in <paramref name="expenseLines"/>, loads the
    /// lines of the company's posted vouchers in the period that contain one of them, and matches
    /// each provision against the credit lines of the same voucher.
    /// </summary>
    public static async Task<List<ProfitFundAddBackEntry>> FindAsync(
        IApplicationDbContext db,
        Guid companyId,
        DateOnly fromDate,
        DateOnly toDate,
        IEnumerable<ProfitAndLossLineDto> expenseLines,
        CancellationToken cancellationToken)
    {
        var candidates = expenseLines
            .Where(l => ProfitFundMovementBuilder.IsNonCashExpenseName(l.LedgerName))
            .GroupBy(l => l.LedgerId)
            .ToDictionary(g => g.Key, g => g.First().LedgerName);
        // With no candidate ledgers, no voucher can qualify, so the database query is skipped.
        if (candidates.Count == 0) return [];

        var candidateIds = candidates.Keys.ToList();
        var lines = await (
            from line in db.VoucherLines.AsNoTracking()
            join voucher in db.Vouchers.AsNoTracking() on line.VoucherId equals voucher.Id
            where voucher.CompanyId == companyId
                  && voucher.Status == VoucherStatus.Posted
                  && voucher.VoucherDate >= fromDate
                  && voucher.VoucherDate <= toDate
                  && (candidateIds.Contains(line.LedgerId) || line.Side == BalanceType.Credit)
                  && db.VoucherLines.Any(x => x.VoucherId == line.VoucherId && candidateIds.Contains(x.LedgerId))
            select new { VoucherId = line.VoucherId, LedgerId = line.LedgerId, line.Side, line.Amount }
        ).ToListAsync(cancellationToken);

        if (lines.Count == 0) return [];
        return Match(lines.Select(l => (l.VoucherId, l.LedgerId, l.Side, l.Amount)).ToList(), candidates);
    }

    /// <summary>
    /// Pure decision, exposed for tests: for every voucher, each provision with a positive net
    /// debit carry is capped at the voucher's total of credits to other ledgers and split across
    /// those credit lines in proportion to their amounts.
    /// </summary>
    public static List<ProfitFundAddBackEntry> Match(
        IReadOnlyList<(Guid VoucherId, Guid LedgerId, Domain.Enums.BalanceType Side, decimal Amount)> lines,
        IReadOnlyDictionary<Guid, string> expenseLedgers)
    {
        var entries = new List<ProfitFundAddBackEntry>();

        foreach (var voucherGroup in lines.GroupBy(l => l.VoucherId))
        {
            // Net debit carry per provision ledger in this voucher.
            var provisions = voucherGroup
                .Where(l => expenseLedgers.ContainsKey(l.LedgerId))
                .GroupBy(l => l.LedgerId)
                .Select(g => new { LedgerId = g.Key, Carry = g.Sum(l => l.Side == BalanceType.Debit ? l.Amount : -l.Amount) })
                .Where(x => x.Carry > 0m)
                .ToList();
            // Provisions that net to zero or to a credit are not add-backs.
            if (provisions.Count == 0) continue;

            // Credits to ledgers other than the provisions are the counter lines.
            var fundCredits = voucherGroup
                .Where(l => !expenseLedgers.ContainsKey(l.LedgerId) && l.Side == BalanceType.Credit && l.Amount > 0m)
                .ToList();

            var fundCreditTotal = fundCredits.Sum(c => c.Amount);

            // A voucher without positive credits to other ledgers has nothing to attribute the
            // provision to, and this check also keeps the division safe from a zero total.
            if (fundCreditTotal <= 0m) continue;

            foreach (var provision in provisions)
            {
                // A provision is capped at the counter credits. With a carry of 100 and credits of
                // 60 and 30, the amount is 90, released as 60 and 30.
                var amount = Math.Min(provision.Carry, fundCreditTotal);
                var allocated = 0m;
                // With a carry of 50 and credits of 60 and 30, the first release is 50 × 60 / 90 =
                // 33.33 and the last is 50 − 33.33 = 16.67.
                for (var i = 0; i < fundCredits.Count; i++)
                {
                    // The last counter line absorbs rounding so the releases always sum to the amount exactly.
                    var release = i == fundCredits.Count - 1
                        ? Math.Round(amount - allocated, 2, MidpointRounding.AwayFromZero)
                        : Math.Round(amount * fundCredits[i].Amount / fundCreditTotal, 2, MidpointRounding.AwayFromZero);
                    allocated += release;
                    // A zero release still counts toward the allocated total but produces no
                    // entry.
                    if (release > 0m)
                        entries.Add(new ProfitFundAddBackEntry(provision.LedgerId, expenseLedgers[provision.LedgerId], fundCredits[i].LedgerId, release));
                }
            }
        }

        return entries;
    }
}
