/*
 * Builds a report of receivable ledgers that still carry a debit balance at or above a floor but
 * had no movement in a trailing window ending on the report date. The handler first resolves the
 * day threshold, balance floor and group scope, then picks the report date. It then narrows the
 * company's ledgers in stages: receivable scope, qualifying debit closing balance, and no movement
 * in the window. Each stage returns an empty report as soon as nothing is left. The remaining
 * ledgers get their last posted voucher date, excluding credit and debit notes, and are sorted by
 * balance, largest first.
 */
using BranoRel.Application.Common;
using BranoRel.Application.Common.Interfaces;
using BranoRel.Application.Features.Reports.Common;
using BranoRel.Application.Features.Reports.Dtos;
using BranoRel.Domain.Entities.Accounting;
using BranoRel.Domain.Enums;
using MediatR;
using Microsoft.EntityFrameworkCore;
using System.Text.RegularExpressions;

namespace BranoRel.Application.Features.Reports.Queries;

// ── Query ──────────────────────────────────────────────────────────────────────

/// <summary>
/// Bad Debtors List report. Lists receivable parties that still carry a debit
/// balance but have had no movement in the trailing <c>DaysThreshold</c> days
/// (default 90, overridable via report configuration or per run);
/// <paramref name="MinAmount"/> is an optional balance floor (default 100).
/// AccountGroupId optionally narrows to a root group + descendants.
/// </summary>
// The query record stands in GetBadDebtorReportQuery.cs.

// ── Handler ────────────────────────────────────────────────────────────────────

public class GetBadDebtorReportQueryHandler
    : IRequestHandler<GetBadDebtorReportQuery, BadDebtorReportDto>
{
    private const int     DefaultDaysThreshold = 90;
    /// <summary>
    /// Fallback floor given to the resolver. The floor is compared with the closing balance rounded
    /// to two places away from zero, so under this default a balance of 99.995 rounds to 100.00 and
    /// qualifies.
    /// </summary>
    private static readonly decimal DefaultMinAmount     = 100m;

    private readonly IApplicationDbContext _db;

    public GetBadDebtorReportQueryHandler(IApplicationDbContext db)
    {
        _db = db;
    }

    public async Task<BadDebtorReportDto> Handle(
        GetBadDebtorReportQuery request,
        CancellationToken       cancellationToken)
    {
        // ── 0. Resolve config-driven defaults (query value > ReportConfiguration > built-in default) ──
        var daysThreshold = await ReportConfigurationResolver.ResolveDaysAsync(
            _db, request.CompanyId, "BadDebtor", request.DaysThreshold, DefaultDaysThreshold, cancellationToken);
        var minAmount = await ReportConfigurationResolver.ResolveMinAmountAsync(
            _db, request.CompanyId, "BadDebtor", request.MinAmount, DefaultMinAmount, cancellationToken);

        // ── 1. Determine report date ──────────────────────────────────────────
        var latestPostedDate = await _db.Vouchers
            .AsNoTracking()
            .Where(v => v.CompanyId == request.CompanyId && v.Status == VoucherStatus.Posted)
            .MaxAsync(v => (DateOnly?)v.VoucherDate, cancellationToken);

        // MaxAsync over a nullable date yields null when the company has no posted vouchers, and
        // only then does the clock apply. Without an AsOfDate the window therefore ends at the
        // last posting. With a threshold of 90, fromDate is the report date minus 89 days, so the
        // window covers 90 days inclusive.
        var today = request.AsOfDate ?? latestPostedDate ?? BusinessClock.Today;

        // ── 2. Window start = the first day of the trailing window ───────────
        var fromDate = today.AddDays(-daysThreshold + 1);

        // ── 3. Load all account groups (needed for hierarchy checks) ─────────
        var groups = await _db.AccountGroups
            .AsNoTracking()
            .Where(g => g.CompanyId == request.CompanyId)
            .ToListAsync(cancellationToken);

        // Keyed by group Id for the parent walk below and for the scope-label lookup.
        var groupMap = groups.ToDictionary(g => g.Id);

        // Walks from a group up through its parents and returns true at the first group whose name
        // matches either pattern.
        bool IsSundryDebtorChain(AccountGroup? group)
        {
            var current = group;
            var visited = new HashSet<Guid>();
            // visited.Add returns false when an Id repeats, so a cycle in the parent links ends
            // the walk instead of looping.
            while (current != null && visited.Add(current.Id))
            {
                var name = current.Name ?? "";
                // Word boundaries decide matches: "Sundry Debtor" and "sundry  debtors" match, but
                // "Customers" does not, because the trailing "s" leaves no boundary after
                // "Customer".
                if (Regex.IsMatch(name, @"\bSundry\s+Debtors?\b", RegexOptions.IgnoreCase)
                    || Regex.IsMatch(name, @"\bCustomer\b", RegexOptions.IgnoreCase))
                    return true;

                if (!current.ParentGroupId.HasValue)
                    break;

                // When the parent Id is not among this company's groups, TryGetValue sets current
                // to null and the loop ends with false.
                groupMap.TryGetValue(current.ParentGroupId.Value, out current);
            }
            return false;
        }

        // ── 4. Load all ledgers for the company ───────────────────────────────
        var allLedgers = await _db.Ledgers
            .AsNoTracking()
            .Where(l => l.CompanyId == request.CompanyId)
            .Select(l => new { l.Id, l.AccountGroupId })
            .ToListAsync(cancellationToken);

        // ── 4b. Determine receivable ledger IDs ───────────────────────────────
        string scopeLabel;

        // An explicit or configured group takes precedence over name matching. The two branches
        // never combine.
        HashSet<Guid> receivableLedgerIds;
        {
            // Pinned card / report: root group + all its descendants.
            // AccountGroupId resolves request value > ReportConfiguration > none (run all receivables).
            var resolvedAccountGroupId = await ReportConfigurationResolver.ResolveAccountGroupIdAsync(
                _db, request.CompanyId, "BadDebtor", request.AccountGroupId, cancellationToken);

            if (resolvedAccountGroupId.HasValue)
            {
                var scopeIds = GroupHierarchyHelper.AccountGroupAndDescendants(groups, resolvedAccountGroupId.Value);
                receivableLedgerIds = allLedgers
                    .Where(l => scopeIds.Contains(l.AccountGroupId))
                    .Select(l => l.Id)
                    .ToHashSet();
                // If the resolved group Id is not among the loaded groups, the report is still
                // produced, labelled "(unnamed group)".
                scopeLabel = groupMap.TryGetValue(resolvedAccountGroupId.Value, out var rootGroup)
                    ? rootGroup.Name
                    : "(unnamed group)";
            }
            else
            {
                // Groups named Sundry Debtors / Customer, or under one (case-insensitive)
                receivableLedgerIds = allLedgers
                    .Where(l => groupMap.TryGetValue(l.AccountGroupId, out var group) && IsSundryDebtorChain(group))
                    .Select(l => l.Id)
                    .ToHashSet();
                scopeLabel = "Sundry Debtors";
            }
        }

        // Early returns keep the same report shape, carrying the resolved threshold, floor and
        // dates with no lines and a zero total.
        if (receivableLedgerIds.Count == 0)
            return new BadDebtorReportDto(today, daysThreshold, fromDate, scopeLabel,
                Array.Empty<BadDebtorLineDto>(), 0m, minAmount);

        // ── 5. Current closing balances + movement in the window ──────────────
        var closingBalances = await LedgerBalanceCalculator.GetClosingBalancesForLedgersAsync(
            _db, request.CompanyId, receivableLedgerIds, today, cancellationToken);

        // Only debit-balance (Dr) ledgers are actual receivables
        var drLedgers = closingBalances
            .Where(r => r.ClosingBalanceType == BalanceType.Debit
                        && r.ClosingBalance > 0
                        && Math.Round(r.ClosingBalance, 2, MidpointRounding.AwayFromZero) >= minAmount)
            .ToList();

        // Reached when no scoped ledger has a debit closing balance above zero whose rounded value
        // meets the floor. A credit balance, or a debit of 99.99 against a floor of 100, drops
        // out.
        if (drLedgers.Count == 0)
            return new BadDebtorReportDto(today, daysThreshold, fromDate, scopeLabel,
                Array.Empty<BadDebtorLineDto>(), 0m, minAmount);

        // Movements are fetched for the whole company over the window and are not limited to the
        // debit ledgers. Any ledger listed in the result counts as active, whatever the amount.
        var periodMovements = await LedgerBalanceCalculator.GetPeriodMovementsAsync(
            _db, request.CompanyId, fromDate, today, cancellationToken);

        // The membership test below ignores amounts: one movement anywhere in the window removes a
        // ledger from the report.
        var activeInPeriod = periodMovements.Select(m => m.LedgerId).ToHashSet();

        // Bad debtor = no movement inside the window but still outstanding
        var badDebtorIds = drLedgers
            .Select(r => r.LedgerId)
            .Where(id => !activeInPeriod.Contains(id))
            .ToHashSet();

        if (badDebtorIds.Count == 0)
            return new BadDebtorReportDto(today, daysThreshold, fromDate, scopeLabel,
                Array.Empty<BadDebtorLineDto>(), 0m, minAmount);

        // ── 6. Last transaction date per bad debtor (up to the report date) ───
        var lastTransactionMap = await _db.VoucherLines
            .AsNoTracking()
            .Join(_db.Vouchers.AsNoTracking(), l => l.VoucherId, v => v.Id,
                (l, v) => new { l.LedgerId, v.CompanyId, v.Status, v.VoucherDate, v.VoucherType })
            .Where(x => x.CompanyId   == request.CompanyId
                     && x.Status      == VoucherStatus.Posted
                     && x.VoucherType.Category != VoucherCategory.CreditNote
                     && x.VoucherType.Category != VoucherCategory.DebitNote
                     && x.VoucherDate <= today
                     && badDebtorIds.Contains(x.LedgerId))
            .GroupBy(x => x.LedgerId)
            .Select(g => new { LedgerId = g.Key, LastDate = g.Max(x => x.VoucherDate) })
            .ToListAsync(cancellationToken);

        var balanceByLedger      = drLedgers.ToDictionary(r => r.LedgerId);
        // Credit and debit notes are excluded from the last-date query, so a ledger whose postings
        // up to the report date are all notes has no entry here.
        var lastTransactionDate  = lastTransactionMap.ToDictionary(x => x.LedgerId, x => (DateOnly?)x.LastDate);

        var lines = badDebtorIds
            .Select(id =>
            {
                // This lookup always finds an entry, because every bad-debtor Id was taken from
                // drLedgers.
                var bal      = balanceByLedger[id];
                // A missing entry gives null here, which leaves DaysSinceLastTransaction null as
                // well.
                var lastDate = lastTransactionDate.GetValueOrDefault(id);

                // Days are counted as the difference in DayNumber. For example, a last voucher 120
                // days before the report date gives 120. Because such a ledger had no movement in
                // a 90-day window, the value is normally above 89.
                return new BadDebtorLineDto(
                    LedgerId:                id,
                    LedgerName:              bal.LedgerName,
                    GroupName:               bal.GroupName,
                    OutstandingBalance:      Math.Round(bal.ClosingBalance, 2, MidpointRounding.AwayFromZero),
                    LastTransactionDate:     lastDate,
                    DaysSinceLastTransaction: lastDate.HasValue
                        ? today.DayNumber - lastDate.Value.DayNumber
                        : null);
            })
            .OrderByDescending(l => l.OutstandingBalance)
            .ToList();

        // The total adds the line balances after each was rounded, then rounds once more, so it
        // matches the sum of the displayed lines.
        return new BadDebtorReportDto(
            AsOfDate:            today,
            DaysThreshold:       daysThreshold,
            FromDate:            fromDate,
            AccountGroupScopeName: scopeLabel,
            Lines:               lines,
            TotalOutstanding:    Math.Round(lines.Sum(l => l.OutstandingBalance), 2, MidpointRounding.AwayFromZero),
            MinAmount:           minAmount);
    }
}
