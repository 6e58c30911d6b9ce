using BranoRel.Application.Common.Interfaces;
using BranoRel.Domain.Entities.Accounting;
using BranoRel.Domain.Enums;
using Microsoft.EntityFrameworkCore;

namespace BranoRel.Application.Features.Reports.Common;

/// <summary>
/// Shared ledger balance math for the financial reports.
///
/// A ledger's balance is reported as separate debit and credit totals:
///
///   Debit  = opening debit  + SUM(debit lines)    (posted vouchers within the date window)
///   Credit = opening credit + SUM(credit lines)   (opening is split by its balance type)
///
/// Opening-balance and memorandum vouchers never count as movements.
/// </summary>
public static class LedgerBalanceCalculator
{
    /// <summary>
    /// Returns the latest posted voucher date on or before <paramref name="asOf"/>, or
    /// <paramref name="asOf"/> itself when the company has no such voucher.
    /// </summary>
    public static async Task<DateOnly> GetFinancialYearReferenceDateAsync(
        IApplicationDbContext db,
        Guid companyId,
        DateOnly asOf,
        CancellationToken cancellationToken)
    {
        // The nullable cast makes Max return null on an empty set instead of throwing, which is
        // how "no posted voucher" is detected.
        var latest = await db.Vouchers
            .AsNoTracking()
            .Where(v =>
                v.CompanyId == companyId &&
                v.Status == VoucherStatus.Posted &&
                v.VoucherDate <= asOf)
            .MaxAsync(v => (DateOnly?)v.VoucherDate, cancellationToken);

        // The query only returns dates on or before asOf, so this yields the latest voucher date
        // when one exists and asOf only when there is none.
        return latest.HasValue && latest.Value < asOf ? latest.Value : asOf;
    }

    /// <summary>
    /// Computes a calculated closing balance for every ledger in the company as of
    /// <paramref name="asOfDate"/>: opening (split by balance type) + movement from all
    /// posted vouchers on/before that date. Active ledgers with no movement are
    /// still included (so they appear with a 0 closing balance rather than being silently dropped).
    /// </summary>
    public static async Task<List<LedgerBalanceResult>> GetClosingBalancesAsync(
        IApplicationDbContext db,
        Guid companyId,
        DateOnly asOfDate,
        CancellationToken cancellationToken)
    {
        var ledgers = await db.Ledgers
            .AsNoTracking()
            .Include(l => l.AccountGroup)
            .Where(l => l.CompanyId == companyId)
            .ToListAsync(cancellationToken);

        // All posted voucher movements up to and including as-of date
        var movements = await GetMovementTotalsAsync(db, companyId, fromDate: null, toDate: asOfDate, cancellationToken);

        // Inactive ledgers are kept only if they carry an opening balance or have movement, so
        // dormant empty ledgers drop out while active ones still show a zero row.
        return ledgers
            .Where(ledger => ledger.IsActive || ledger.OpeningBalance != 0m || movements.ContainsKey(ledger.Id))
            .Select(ledger =>
            {
                // A ledger missing from the movement map deconstructs to (0, 0).
                var (debit, credit) = movements.GetValueOrDefault(ledger.Id);
                // The opening amount goes to exactly one side by its balance type. For example, an
                // opening of 500 Debit with movements of 200 debit and 50 credit gives Debit 700
                // and Credit 50.
                var openingDebit  = ledger.OpeningBalanceType == BalanceType.Debit  ? ledger.OpeningBalance : 0m;
                var openingCredit = ledger.OpeningBalanceType == BalanceType.Credit ? ledger.OpeningBalance : 0m;

                // A ledger with no account group is reported under "(no group)" as an Asset that
                // does not affect gross profit.
                return new LedgerBalanceResult(
                    LedgerId: ledger.Id,
                    LedgerName: ledger.Name,
                    AccountGroupId: ledger.AccountGroupId,
                    GroupName: ledger.AccountGroup?.Name ?? "(no group)",
                    Nature: ledger.AccountGroup?.Nature ?? GroupNature.Assets,
                    AffectsGrossProfit: ledger.AccountGroup?.AffectsGrossProfit ?? false,
                    Debit: openingDebit + debit,
                    Credit: openingCredit + credit);
            })
            .Where(r => !ReservedLedgers.IsSettledClearingLedger(r.LedgerName, r.Debit, r.Credit))
            .ToList();
    }

    /// <summary>
    /// Computes debit and credit movements for every ledger with activity within a date window;
    /// opening balances are folded in only when <paramref name="includeOpeningBalance"/> is set.
    /// </summary>
    public static async Task<List<LedgerBalanceResult>> GetPeriodMovementsAsync(
        IApplicationDbContext db,
        Guid companyId,
        DateOnly fromDate,
        DateOnly toDate,
        CancellationToken cancellationToken,
        bool includeOpeningBalance = false)
    {
        var ledgers = await db.Ledgers
            .AsNoTracking()
            .Include(l => l.AccountGroup)
            .Where(l => l.CompanyId == companyId)
            .ToListAsync(cancellationToken);

        // Both ends of the window are inclusive.
        var movements = await GetMovementTotalsAsync(db, companyId, fromDate, toDate, cancellationToken);

        // Unlike closing balances, active ledgers with no activity in the window are excluded.
        // Opening balances only qualify a ledger when includeOpeningBalance is set.
        return ledgers
            .Where(l => (includeOpeningBalance && l.OpeningBalance != 0m) || movements.ContainsKey(l.Id))
            .Select(ledger =>
            {
                var (debit, credit) = movements.GetValueOrDefault(ledger.Id);
                // Opening amounts are added only on request, so by default the figures are pure
                // movement within the window.
                var openingDebit  = includeOpeningBalance && ledger.OpeningBalanceType == BalanceType.Debit  ? ledger.OpeningBalance : 0m;
                var openingCredit = includeOpeningBalance && ledger.OpeningBalanceType == BalanceType.Credit ? ledger.OpeningBalance : 0m;

                return new LedgerBalanceResult(
                    LedgerId: ledger.Id,
                    LedgerName: ledger.Name,
                    AccountGroupId: ledger.AccountGroupId,
                    GroupName: ledger.AccountGroup?.Name ?? "(no group)",
                    Nature: ledger.AccountGroup?.Nature ?? GroupNature.Assets,
                    AffectsGrossProfit: ledger.AccountGroup?.AffectsGrossProfit ?? false,
                    Debit: openingDebit + debit,
                    Credit: openingCredit + credit);
            })
            .Where(r => !ReservedLedgers.IsSettledClearingLedger(r.LedgerName, r.Debit, r.Credit))
            .ToList();
    }

    /// <summary>
    /// Closing balances for a specific subset of ledgers, so callers don't
    /// have to load and compute the whole ledger list.
    /// </summary>
    public static async Task<List<LedgerBalanceResult>> GetClosingBalancesForLedgersAsync(
        IApplicationDbContext db,
        Guid companyId,
        IReadOnlyCollection<Guid> ledgerIds,
        DateOnly asOfDate,
        CancellationToken cancellationToken)
    {
        // This early return is required: GetMovementTotalsAsync treats an empty ledgerIds as "no
        // filter", so without it an empty request would total movements for every ledger in the
        // company.
        if (ledgerIds.Count == 0)
        {
            return new List<LedgerBalanceResult>();
        }

        // Ids belonging to another company or not found are silently skipped, so the result may
        // hold fewer rows than requested.
        var ledgers = await db.Ledgers
            .AsNoTracking()
            .Include(l => l.AccountGroup)
            .Where(l => l.CompanyId == companyId && ledgerIds.Contains(l.Id))
            .ToListAsync(cancellationToken);

        // Passing ledgerIds restricts the totals to the requested ledgers. No lower date bound is
        // applied, so every movement up to asOfDate counts.
        var movements = await GetMovementTotalsAsync(db, companyId, fromDate: null, toDate: asOfDate, cancellationToken, ledgerIds);

        return ledgers
            .Where(ledger => ledger.IsActive || ledger.OpeningBalance != 0m || movements.ContainsKey(ledger.Id))
            .Select(ledger =>
            {
                var (debit, credit) = movements.GetValueOrDefault(ledger.Id);
                var openingDebit  = ledger.OpeningBalanceType == BalanceType.Debit  ? ledger.OpeningBalance : 0m;
                var openingCredit = ledger.OpeningBalanceType == BalanceType.Credit ? ledger.OpeningBalance : 0m;

                return new LedgerBalanceResult(
                    LedgerId: ledger.Id,
                    LedgerName: ledger.Name,
                    AccountGroupId: ledger.AccountGroupId,
                    GroupName: ledger.AccountGroup?.Name ?? "(no group)",
                    Nature: ledger.AccountGroup?.Nature ?? GroupNature.Assets,
                    AffectsGrossProfit: ledger.AccountGroup?.AffectsGrossProfit ?? false,
                    Debit: openingDebit + debit,
                    Credit: openingCredit + credit);
            })
            .ToList();
    }

    /// <summary>
    /// Returns debit and credit totals per ledger for posted vouchers, excluding opening-balance
    /// and memorandum categories. A null fromDate or toDate leaves that end of the window open.
    /// </summary>
    private static async Task<Dictionary<Guid, (decimal Debit, decimal Credit)>> GetMovementTotalsAsync(
        IApplicationDbContext db,
        Guid companyId,
        DateOnly? fromDate,
        DateOnly? toDate,
        CancellationToken cancellationToken,
        IReadOnlyCollection<Guid>? ledgerIds = null)
    {
        // Opening-balance and memorandum vouchers are not movements.
        var lines =
            from line in db.VoucherLines.AsNoTracking()
            join voucher in db.Vouchers on line.VoucherId equals voucher.Id
            where voucher.CompanyId == companyId && voucher.Status == VoucherStatus.Posted
                  && voucher.VoucherType.Category != VoucherCategory.Memorandum
            select new { line, voucher };

        if (fromDate.HasValue)
        {
            // The date is copied into a plain local so the query captures a non-nullable value.
            var from = fromDate.GetValueOrDefault();
            lines = lines.Where(x => x.voucher.VoucherDate >= from);
        }

        if (toDate.HasValue)
        {
            var to = toDate.GetValueOrDefault();
            lines = lines.Where(x => x.voucher.VoucherDate <= to);
        }

        // A null or empty ledgerIds leaves the query unfiltered and totals all ledgers of the
        // company.
        if (ledgerIds is not null && ledgerIds.Count > 0)
        {
            lines = lines.Where(x => ledgerIds.Contains(x.line.LedgerId));
        }

        // Debit and credit are summed separately per ledger rather than netted, matching the split
        // form of LedgerBalanceResult.
        var grouped = await lines
            .GroupBy(x => x.line.LedgerId)
            .Select(g => new
            {
                LedgerId = g.Key,
                Debit = g.Where(x => x.line.Side == BalanceType.Debit).Sum(x => x.line.Amount),
                Credit = g.Where(x => x.line.Side == BalanceType.Credit).Sum(x => x.line.Amount)
            })
            .ToListAsync(cancellationToken);

        // Keys are unique because the rows come from a GroupBy on LedgerId; ledgers with no
        // qualifying lines are absent rather than zero.
        return grouped.ToDictionary(
            g => g.LedgerId,
            g => (g.Debit, g.Credit));
    }
}
