using System.Collections.Generic;
using BranoRel.Application.Common.Interfaces;
using BranoRel.Application.Features.Reports.Common;
using BranoRel.Application.Features.Reports.Dtos;
using BranoRel.Domain.Entities.Accounting;
using BranoRel.Domain.Enums;
using MediatR;
using Microsoft.EntityFrameworkCore;

namespace BranoRel.Application.Features.Reports.Queries;

/// <summary>
/// One-row-per-group Opening + Movement + Closing analytical report for a
/// date range — the counterpart to Day Book for the period-summary view
/// the account-report tabs need ("Opening, Debit, Credit, Closing, plus
/// the ledger-level dump behind each group"). Auto-groups by
/// <see cref="AccountGroup"/> at the source so callers don't have to
/// fetch thousands of voucher lines just to roll them up.
/// </summary>
public record GetGroupMovementQuery(
    Guid CompanyId,
    DateOnly FromDate,
    DateOnly ToDate,
    Guid? AccountGroupId = null) : IRequest<GroupMovementDto>, ICompanyScopedRequest;

public class GetGroupMovementQueryHandler : IRequestHandler<GetGroupMovementQuery, GroupMovementDto>
{
    private readonly IApplicationDbContext _db;

    public GetGroupMovementQueryHandler(IApplicationDbContext db)
    {
        _db = db;
    }

    /// <summary>
    /// Opening is read as the ledger closing through the day before FromDate, so movement on
    /// FromDate counts in the period figures and not also in the opening.
    /// </summary>
    public async Task<GroupMovementDto> Handle(GetGroupMovementQuery request, CancellationToken cancellationToken)
    {
        // 1) Opening = group totals through the day before the period
        //    starts. The ledger-level "ClosingBalances" helper handles
        //    that — we re-shape ledger rows up to group rows below.
        var opening = await LedgerBalanceCalculator.GetClosingBalancesAsync(
            _db,
            request.CompanyId,
            request.FromDate.AddDays(-1),
            cancellationToken);

        // 2) Period movements (Debit + Credit per ledger) — already grouped,
        //    one round-trip.
        var period = await LedgerBalanceCalculator.GetPeriodMovementsAsync(
            _db,
            request.CompanyId,
            request.FromDate,
            request.ToDate,
            cancellationToken);

        // 3) Closing = group totals through the last day of the range.
        var closing = await LedgerBalanceCalculator.GetClosingBalancesAsync(
            _db,
            request.CompanyId,
            request.ToDate,
            cancellationToken);

        // 4) Re-aggregate the three ledger result sets up to group
        //    granularity. Debit/Credit semantics are taken from the
        //    period set since opening + closing don't carry them.
        var openingByLedger = opening.ToDictionary(o => o.LedgerId);
        // ToDictionary throws on a duplicate LedgerId, so each calculator result must hold at most
        // one row per ledger.
        var periodByLedger  = period .ToDictionary(p => p.LedgerId);
        var closingByLedger = closing.ToDictionary(c => c.LedgerId);

        var byGroup = new Dictionary<Guid, GroupTotals>();
        // Union removes duplicates, so a ledger that appears in any of the three sets is visited
        // exactly once.
        var allLedgerIds = opening.Select(o => o.LedgerId)
            .Union(period.Select(p => p.LedgerId))
            .Union(closing.Select(c => c.LedgerId));

        // Pull the account-group master once — needed both to resolve
        // parent→child hierarchy (for the optional requested-subtree
        // filter) and to label each row's parent for the UI's Group
        // column. Sub-tree expansion walks the full descendant chain.
        var groups = await _db.AccountGroups.AsNoTracking()
            .Where(g => g.CompanyId == request.CompanyId)
            .ToListAsync(cancellationToken);

        // Maps each group id to its parent's name. A root group, or one whose parent isn't in this
        // company's list, maps to null. The lookup scans the list once per group, so the cost
        // grows with the square of the group count.
        var parentOf = groups.ToDictionary(
            g => g.Id,
            g => groups.FirstOrDefault(p => p.Id == g.ParentGroupId)?.Name);

        // A null or Guid.Empty group filter means every group is reported.
        var subtree = request.AccountGroupId is { } reqGroupId && reqGroupId != Guid.Empty
            ? GroupHierarchyHelper.AccountGroupAndDescendants(groups, reqGroupId)
            : null;

        foreach (var lid in allLedgerIds)
        {
            var o = openingByLedger.GetValueOrDefault(lid);
            var p = periodByLedger .GetValueOrDefault(lid);
            var c = closingByLedger.GetValueOrDefault(lid);

            // Take group + nature from the opening set, else closing,
            // else period — they should all agree.
            var ref_ = o ?? c ?? p!;

            // The filter tests the ledger's own group, so a ledger in a descendant of the
            // requested group is still kept.
            if (subtree is not null && !subtree.Contains(ref_.AccountGroupId))
                continue;

            // The first ledger seen for a group supplies that group's name and nature.
            if (!byGroup.TryGetValue(ref_.AccountGroupId, out var totals))
            {
                totals = new GroupTotals
                {
                    GroupName = ref_.GroupName,
                    Nature    = ref_.Nature,
                };
            }

            totals.OpeningNet  += o?.Net   ?? 0m;
            totals.DebitMovement += p?.Debit  ?? 0m;
            totals.CreditMovement += p?.Credit ?? 0m;
            totals.ClosingNet  += c?.Net   ?? 0m;

            // LedgerCount counts only ledgers with at least one nonzero figure, not every ledger
            // in the group.
            if ((o?.Net ?? 0m) != 0 || (p?.Debit ?? 0m) != 0 || (p?.Credit ?? 0m) != 0 || (c?.Net ?? 0m) != 0)
                totals.LedgerCount++;

            // GroupTotals is a struct, so TryGetValue hands back a copy; without this write-back
            // the additions above would be lost.
            byGroup[ref_.AccountGroupId] = totals;
        }

        // Signed nets become a magnitude plus a side: an OpeningNet of -120 shows as 120 Credit,
        // and zero shows as Debit. Groups whose four figures are all zero are dropped, and the
        // rest are sorted by name.
        var lines = byGroup
            .Select(kv => new GroupMovementLineDto(
                kv.Key,
                kv.Value.GroupName,
                kv.Value.Nature,
                Math.Abs(kv.Value.OpeningNet),
                kv.Value.OpeningNet >= 0 ? BalanceType.Debit : BalanceType.Credit,
                kv.Value.DebitMovement,
                kv.Value.CreditMovement,
                Math.Abs(kv.Value.ClosingNet),
                kv.Value.ClosingNet >= 0 ? BalanceType.Debit : BalanceType.Credit,
                kv.Value.LedgerCount,
                parentOf.GetValueOrDefault(kv.Key)))
            .Where(l => l.OpeningBalance != 0 || l.DebitMovement != 0 || l.CreditMovement != 0 || l.ClosingBalance != 0)
            .OrderBy(l => l.GroupName)
            .ToList();

        return new GroupMovementDto(
            request.FromDate,
            request.ToDate,
            lines);
    }

    private struct GroupTotals
    {
        public string? GroupName;
        public GroupNature Nature;
        public decimal OpeningNet;
        public decimal DebitMovement;
        public decimal CreditMovement;
        public decimal ClosingNet;
        public int LedgerCount;
    }
}
