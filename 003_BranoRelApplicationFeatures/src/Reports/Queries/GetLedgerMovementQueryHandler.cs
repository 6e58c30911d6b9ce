/*
 * Builds a movement report for each ledger of a company over a date range. It takes opening
 * balances as of the day before FromDate, debit and credit totals within the range, and closing
 * balances at ToDate, all from LedgerBalanceCalculator. These are keyed by ledger id and their ids
 * are unioned. The set can then be narrowed to one ledger, or to an account group and its
 * descendant groups. The rest are merged into lines, all-zero lines are dropped, and lines are
 * sorted by group name, then ledger name.
 */
using BranoRel.Application.Common.Interfaces;
using BranoRel.Application.Features.Reports.Common;
using BranoRel.Application.Features.Reports.Dtos;
using MediatR;
using Microsoft.EntityFrameworkCore;

namespace BranoRel.Application.Features.Reports.Queries;

public class GetLedgerMovementQueryHandler : IRequestHandler<GetLedgerMovementQuery, LedgerMovementDto>
{
    private readonly IApplicationDbContext _db;

    public GetLedgerMovementQueryHandler(IApplicationDbContext db) => _db = db;

    public async Task<LedgerMovementDto> Handle(GetLedgerMovementQuery request, CancellationToken cancellationToken)
    {
        // The opening balance is the closing balance of the previous day, so a range starting on
        // the 10th opens with balances as of the 9th.
        var openingDate = request.FromDate.AddDays(-1);

        var opening = await LedgerBalanceCalculator
            .GetClosingBalancesAsync(_db, request.CompanyId, openingDate, cancellationToken);
        var period = await LedgerBalanceCalculator
            .GetPeriodMovementsAsync(_db, request.CompanyId, request.FromDate, request.ToDate, cancellationToken);
        var closing = await LedgerBalanceCalculator
            .GetClosingBalancesAsync(_db, request.CompanyId, request.ToDate, cancellationToken);

        // ToDictionary throws on a repeated key, so each calculator result must hold at most one
        // entry per ledger.
        var openingByLedger = opening.ToDictionary(o => o.LedgerId);
        var periodByLedger = period.ToDictionary(p => p.LedgerId);
        var closingByLedger = closing.ToDictionary(c => c.LedgerId);

        var allLedgerIds = opening.Select(o => o.LedgerId)
            .Union(period.Select(p => p.LedgerId))
            .Union(closing.Select(c => c.LedgerId));

        // A ledger filter wins over a group filter, and Guid.Empty counts as no filter for either.
        if (request.LedgerId is { } only && only != Guid.Empty)
        {
            allLedgerIds = allLedgerIds.Where(id => id == only);
        }
        else if (request.AccountGroupId is { } gid && gid != Guid.Empty)
        {
            // Hierarquia: inclui subgrupos descendentes.
            var groups = await _db.AccountGroups
                .AsNoTracking()
                .Where(g => g.CompanyId == request.CompanyId)
                .ToListAsync(cancellationToken);
            var inGroup = GroupHierarchyHelper.AccountGroupAndDescendants(groups, gid);
            // Each ledger's group is read from the first record found, looking in opening, then
            // period, then closing; ledgers outside inGroup are dropped.
            var groupOf = opening.Concat(period).Concat(closing)
                .GroupBy(x => x.LedgerId)
                .ToDictionary(x => x.Key, x => x.First().AccountGroupId);
            allLedgerIds = allLedgerIds.Where(id => groupOf.TryGetValue(id, out var gidOfLedger) && inGroup.Contains(gidOfLedger));
        }

        // Lines whose four amounts are all zero are removed, even when the ledger matched a
        // filter.
        var lines = allLedgerIds
            .Select(ledgerId =>
            {
                var o = openingByLedger.GetValueOrDefault(ledgerId);
                var p = periodByLedger.GetValueOrDefault(ledgerId);
                var c = closingByLedger.GetValueOrDefault(ledgerId);

                // Every id came from at least one of the three lists, so one of these is non-null;
                // names are read from opening first, then closing, then period.
                var any = o ?? c ?? p;

                // A side with no data shows a zero amount, and missing balances are typed Debit.
                return new LedgerMovementLineDto(
                    LedgerId: ledgerId,
                    LedgerName: any!.LedgerName,
                    GroupName: any.GroupName,
                    OpeningBalance: o?.ClosingBalance ?? 0m,
                    OpeningBalanceType: o?.ClosingBalanceType ?? Domain.Enums.BalanceType.Debit,
                    DebitMovement: p?.Debit ?? 0m,
                    CreditMovement: p?.Credit ?? 0m,
                    ClosingBalance: c?.ClosingBalance ?? 0m,
                    ClosingBalanceType: c?.ClosingBalanceType ?? Domain.Enums.BalanceType.Debit
                );
            })
            .Where(l => l.OpeningBalance != 0m
                     || l.DebitMovement != 0m
                     || l.CreditMovement != 0m
                     || l.ClosingBalance != 0m)
            .OrderBy(l => l.GroupName)
            .ThenBy(l => l.LedgerName)
            .ToList();

        return new LedgerMovementDto(request.FromDate, request.ToDate, lines);
    }
}
