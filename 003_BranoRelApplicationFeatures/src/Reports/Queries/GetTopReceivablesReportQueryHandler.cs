/*
 * Builds a top-receivables report for one company. It first chooses debtor ledgers, either from a
 * configured account group and all its descendants, or by walking each ledger's group ancestry for
 * names that look like sundry debtors or customers. For each of those ledgers it adds the opening
 * balance to the posted voucher movements up to an as-of date. Only ledgers with a positive net
 * balance become rows, which are ranked by amount and cut to the requested limit. The grand total
 * still counts every chosen ledger, including those with credit balances.
 */
using System.Text.RegularExpressions;
using BranoRel.Application.Common;
using BranoRel.Application.Features.Reports.Common;
using BranoRel.Application.Features.Reports.Dtos;
using BranoRel.Application.Common.Interfaces;
using BranoRel.Domain.Entities.Accounting;
using BranoRel.Domain.Enums;
using MediatR;
using Microsoft.EntityFrameworkCore;

namespace BranoRel.Application.Features.Reports.Queries;

public class GetTopReceivablesReportQueryHandler
    : IRequestHandler<GetTopReceivablesReportQuery, TopReceivablesReportDto>
{
    private readonly IApplicationDbContext _db;

    public GetTopReceivablesReportQueryHandler(IApplicationDbContext db)
    {
        _db = db;
    }

    public async Task<TopReceivablesReportDto> Handle(
        GetTopReceivablesReportQuery request, CancellationToken cancellationToken)
    {
        var company = await _db.Companies.AsNoTracking()
            .FirstOrDefaultAsync(c => c.Id == request.CompanyId, cancellationToken);
        // When no company row matches the id, the report falls back to the literal name "Company".
        var companyName = company?.Name ?? "Company";

        var allGroups = await _db.AccountGroups.AsNoTracking()
            .Where(g => g.CompanyId == request.CompanyId)
            .ToListAsync(cancellationToken);
        // Lookup by id, which the name-matching walk uses to climb from a group to its parents.
        var groupMap = allGroups.ToDictionary(g => g.Id);

        // Only the fields needed for selection and balances are loaded; debtor filtering happens
        // in memory afterwards.
        var ledgerRows = await _db.Ledgers.AsNoTracking()
            .Where(l => l.CompanyId == request.CompanyId)
            .Select(l => new
            {
                l.Id, l.Name,
                l.AccountGroupId, l.OpeningBalance, l.OpeningBalanceType
            })
            .ToListAsync(cancellationToken);

        // When this resolves to a group, the name-pattern matching below is skipped entirely.
        var configuredGroupId = await ReportConfigurationResolver.ResolveAccountGroupIdAsync(
            _db, request.CompanyId, "TopReceivables", request.AccountGroupId, cancellationToken);

        List<(Guid Id, string Name, decimal OpeningBalance, BalanceType OpeningBalanceType)> debtorLedgers;
        if (configuredGroupId.HasValue)
        {
            var scopeIds = GroupHierarchyHelper.AccountGroupAndDescendants(allGroups, configuredGroupId.Value);
            debtorLedgers = ledgerRows
                .Where(l => scopeIds.Contains(l.AccountGroupId))
                .Select(l => (l.Id, l.Name, l.OpeningBalance, l.OpeningBalanceType))
                .ToList();
        }
        else
        {
            // Climbs from the ledger's group through its parents. The visited set stops the loop
            // on a cycle. A parent id missing from the map leaves group null, which ends the loop.
            // For example, a group named "Retail" under "Sundry Debtors" matches on the second
            // step.
            bool IsDebtorGroup(AccountGroup? group)
            {
                var visited = new HashSet<Guid>();
                while (group is not null && visited.Add(group.Id))
                {
                    var name = group.Name ?? "";
                    if (Regex.IsMatch(name, @"\bSundry\s+Debtors?\b", RegexOptions.IgnoreCase)
                        || Regex.IsMatch(name, @"\bCustomer\b", RegexOptions.IgnoreCase))
                        return true;
                    if (!group.ParentGroupId.HasValue) break;
                    groupMap.TryGetValue(group.ParentGroupId.Value, out group);
                }
                return false;
            }

            debtorLedgers = ledgerRows
                .Where(l => groupMap.TryGetValue(l.AccountGroupId, out var g) && IsDebtorGroup(g))
                .Select(l => (l.Id, l.Name, l.OpeningBalance, l.OpeningBalanceType))
                .ToList();
        }

        // This id set is used inside the voucher-line query, so the filter on ledger ids runs as
        // part of that query.
        var debtorLedgerIds = debtorLedgers.Select(l => l.Id).ToHashSet();

        // As-of date: use explicit param or derive from latest posted voucher.
        var maxDate = await _db.Vouchers.AsNoTracking()
            .Where(v => v.CompanyId == request.CompanyId
                        && v.Status == VoucherStatus.Posted)
            .MaxAsync(v => (DateOnly?)v.VoucherDate, cancellationToken);

        // Date precedence is the explicit request date, then the latest posted voucher date, then
        // BusinessClock.Today.
        var today = request.AsOfDate
            ?? maxDate
            ?? BusinessClock.Today;

        // (a) Opening debit minus opening credit, per debtor
        // (b) Plus posted-voucher debits up to asOfDate, minus posted-voucher credits up to asOfDate

        var voucherDebitCredit = await _db.VoucherLines.AsNoTracking()
            .Join(_db.Vouchers.AsNoTracking(),
                vl => vl.VoucherId, v => v.Id,
                (vl, v) => new { vl, v })
            .Where(x => x.v.CompanyId == request.CompanyId
                        && x.v.Status == VoucherStatus.Posted
                        && x.v.VoucherDate <= today
                        && x.v.VoucherType.Category != VoucherCategory.Purchase
                        && x.v.VoucherType.Category != VoucherCategory.DebitNote
                        && debtorLedgerIds.Contains(x.vl.LedgerId))
            .GroupBy(x => x.vl.LedgerId, x => x.vl)
            .Select(g => new
            {
                LedgerId = g.Key,
                TotalDebit = g.Sum(x => x.Side == BalanceType.Debit ? x.Amount : 0m),
                TotalCredit = g.Sum(x => x.Side == BalanceType.Credit ? x.Amount : 0m)
            })
            .ToListAsync(cancellationToken);

        // Ledgers with no qualifying lines, such as those touched only by purchase or debit-note
        // vouchers, get no entry here and are treated as having zero movement.
        var byLedger = voucherDebitCredit.ToDictionary(b => b.LedgerId);

        var rows = new List<TopCustomerDto>();
        decimal netTotal = 0m;
        foreach (var l in debtorLedgers)
        {
            // Credit openings are negated. For example, an opening of 500 Cr with 800 Dr and 100
            // Cr in vouchers gives -500 + 700 = 200.
            var balance = l.OpeningBalanceType == BalanceType.Debit
                ? l.OpeningBalance
                : -l.OpeningBalance;
            byLedger.TryGetValue(l.Id, out var movement);
            var totalDebit = movement?.TotalDebit ?? 0m;
            var totalCredit = movement?.TotalCredit ?? 0m;
            var contribution = balance + (totalDebit - totalCredit);
            // Negative contributions still reduce the net total, so it can be smaller than the sum
            // of the listed rows.
            netTotal += contribution;
            // Ledgers whose balance is zero or in credit are left out of the rows. Each amount is
            // rounded to two places, with midpoints rounded away from zero.
            if (contribution > 0m)
                rows.Add(new TopCustomerDto(l.Id, l.Name, Math.Round(contribution, 2, MidpointRounding.AwayFromZero), 1));
        }

        // Ranking uses the already-rounded amounts, and Take returns fewer rows when fewer ledgers
        // qualify.
        var top = rows
            .OrderByDescending(r => r.Amount)
            .Take(request.Limit)
            .ToList();

        // The net total is rounded separately from the individual row amounts.
        return new TopReceivablesReportDto(
            request.CompanyId, companyName, today, top, Math.Round(netTotal, 2, MidpointRounding.AwayFromZero));
    }
}
