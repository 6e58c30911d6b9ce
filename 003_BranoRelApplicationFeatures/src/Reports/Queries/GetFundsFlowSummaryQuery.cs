/*
 * Builds a funds flow summary for a date range by comparing balances on the day before the start
 * date with balances on the end date. Working capital is the summed net balance of groups under
 * "Current Assets" or "Current Liabilities". Every other balance-sheet group contributes its net
 * change, split into sources and applications. Net profit or loss comes from a profit and loss
 * query sent through the mediator. Each group is classified by walking up its parent chain to the
 * first ancestor with one of those two names.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using BranoRel.Application.Common.Interfaces;
using BranoRel.Application.Features.Reports.Common;
using BranoRel.Application.Features.Reports.Dtos;
using BranoRel.Domain.Entities.Accounting;
using BranoRel.Domain.Enums;
using MediatR;
using Microsoft.EntityFrameworkCore;

namespace BranoRel.Application.Features.Reports.Queries;

public record GetFundsFlowSummaryQuery(
    Guid CompanyId,
    DateOnly FromDate,
    DateOnly ToDate) : IRequest<FundsFlowSummaryDto>, ICompanyScopedRequest;

public class GetFundsFlowSummaryQueryHandler : IRequestHandler<GetFundsFlowSummaryQuery, FundsFlowSummaryDto>
{
    private readonly IApplicationDbContext _db;
    private readonly IMediator _mediator;

    public GetFundsFlowSummaryQueryHandler(IApplicationDbContext db, IMediator mediator)
    {
        _db = db;
        _mediator = mediator;
    }

    public async Task<FundsFlowSummaryDto> Handle(GetFundsFlowSummaryQuery request, CancellationToken cancellationToken)
    {
        // Opening working capital and non-current component balances as of the day before the period.
        var openingDate = request.FromDate.AddDays(-1);
        // The opening figures use the day before FromDate, so movements posted on FromDate itself
        // fall inside the period.
        var openingWc = await FundsFlowHelper.GetWorkingCapitalAsync(_db, request.CompanyId, openingDate, cancellationToken);
        var closingWc = await FundsFlowHelper.GetWorkingCapitalAsync(_db, request.CompanyId, request.ToDate, cancellationToken);

        var openingBalances = await FundsFlowHelper.GetNonCurrentGroupBalancesAsync(_db, request.CompanyId, openingDate, cancellationToken);
        var closingBalances = await FundsFlowHelper.GetNonCurrentGroupBalancesAsync(_db, request.CompanyId, request.ToDate, cancellationToken);

        var sources = new List<FundsFlowSummaryLineDto>();
        var applications = new List<FundsFlowSummaryLineDto>();

        // The union keeps groups that have a balance on only one of the two dates; a missing side
        // reads as 0 through GetValueOrDefault.
        var allGroups = openingBalances.Keys.Union(closingBalances.Keys);
        foreach (var name in allGroups)
        {
            var open = openingBalances.GetValueOrDefault(name);
            var close = closingBalances.GetValueOrDefault(name);
            var change = close - open;
            if (change == 0) continue;

            // Balances are debit-positive, so a falling balance is a source: an opening of 500 and
            // a closing of 300 give a change of -200, which is added as a source of 200.
            if (change < 0)
                sources.Add(new FundsFlowSummaryLineDto(name, -change));
            else
                applications.Add(new FundsFlowSummaryLineDto(name, change));
        }

        // Net profit/(loss) enters the flow statement.
        var profit = await _mediator.Send(new GetProfitAndLossQuery(request.CompanyId, request.FromDate, request.ToDate), cancellationToken);
        // A net profit of exactly zero adds neither line.
        if (profit.NetProfit > 0)
            sources.Add(new FundsFlowSummaryLineDto("Net Profit", profit.NetProfit));
        else if (profit.NetProfit < 0)
            applications.Add(new FundsFlowSummaryLineDto("Net Loss", -profit.NetProfit));

        sources = sources.OrderByDescending(s => s.Amount).ToList();
        applications = applications.OrderByDescending(a => a.Amount).ToList();

        // The totals are summed from the sorted lists, and the last argument is the net change in
        // working capital over the period.
        return new FundsFlowSummaryDto(
            request.FromDate,
            request.ToDate,
            sources,
            sources.Sum(s => s.Amount),
            applications,
            applications.Sum(a => a.Amount),
            openingWc,
            closingWc,
            closingWc - openingWc);
    }
}

/// <summary>
/// Shared logic for the funds flow statement and summary handlers.
/// </summary>
internal static class FundsFlowHelper
{
    /// <summary>
    /// Working capital (Current Assets − Current Liabilities) from singular ledger balances.
    /// </summary>
    public static async Task<decimal> GetWorkingCapitalAsync(
        IApplicationDbContext db, Guid companyId, DateOnly asOfDate, CancellationToken cancellationToken)
    {
        // For DateOnly.MinValue the result is 0 and no query is run.
        if (asOfDate < DateOnly.MinValue.AddDays(1)) return 0;

        var groups = await db.AccountGroups.AsNoTracking()
            .Where(g => g.CompanyId == companyId)
            .ToListAsync(cancellationToken);
        // Indexing groups by Id lets ClassifyCurrentGroup walk parent links in memory;
        // ToDictionary throws if an Id repeats.
        var groupById = groups.ToDictionary(g => g.Id);

        var balances = await LedgerBalanceCalculator.GetClosingBalancesAsync(db, companyId, asOfDate, cancellationToken);

        decimal wc = 0;
        foreach (var b in balances)
        {
            // Balances whose group has no current ancestor are ignored here.
            var kind = ClassifyCurrentGroup(groupById, b.AccountGroupId);
            if (kind == CurrentGroupKind.CurrentAssets || kind == CurrentGroupKind.CurrentLiabilities)
                wc += b.Net; // debit-positive: assets add, liabilities subtract
        }
        return wc;
    }

    /// <summary>
    /// Net debit balance per non-current balance sheet group (fixed assets, investments, loans, capital...).
    /// </summary>
    public static async Task<Dictionary<string, decimal>> GetNonCurrentGroupBalancesAsync(
        IApplicationDbContext db, Guid companyId, DateOnly asOfDate, CancellationToken cancellationToken)
    {
        var result = new Dictionary<string, decimal>();
        // For DateOnly.MinValue the dictionary comes back empty, so the handler treats every group
        // as 0 on that date.
        if (asOfDate < DateOnly.MinValue.AddDays(1)) return result;

        var groups = await db.AccountGroups.AsNoTracking()
            .Where(g => g.CompanyId == companyId)
            .ToListAsync(cancellationToken);
        var groupById = groups.ToDictionary(g => g.Id);

        var balances = await LedgerBalanceCalculator.GetClosingBalancesAsync(db, companyId, asOfDate, cancellationToken);
        foreach (var b in balances)
        {
            // Zero balances are skipped, and the handler then reads an absent group as 0.
            if (b.Net == 0) continue;
            // Income and expense groups reach the statement through the net profit line instead.
            if (b.Nature is GroupNature.Income or GroupNature.Expenses) continue;
            // Current groups are left out because they are already counted in working capital.
            if (ClassifyCurrentGroup(groupById, b.AccountGroupId) != CurrentGroupKind.NotCurrent) continue;

            // Amounts are keyed by group name, so balances from distinct groups that share a name
            // merge into one entry.
            result[b.GroupName] = result.GetValueOrDefault(b.GroupName) + b.Net;
        }
        return result;
    }

    private enum CurrentGroupKind { NotCurrent, CurrentAssets, CurrentLiabilities }

    private static CurrentGroupKind ClassifyCurrentGroup(
        Dictionary<Guid, AccountGroup> groupById, Guid groupId)
    {
        var currentId = groupId;
        // The walk stops after 10 levels, at an Id missing from the dictionary, or at a group with
        // no parent or an empty parent Id. Any of these yields NotCurrent.
        for (var depth = 0; depth < 10 && groupById.TryGetValue(currentId, out var g); depth++)
        {
            // Names are compared ignoring case, and the nearest matching ancestor, starting with
            // the group itself, decides the result.
            if (g.Name.Equals("Current Assets", StringComparison.OrdinalIgnoreCase)) return CurrentGroupKind.CurrentAssets;
            if (g.Name.Equals("Current Liabilities", StringComparison.OrdinalIgnoreCase)) return CurrentGroupKind.CurrentLiabilities;
            if (!g.ParentGroupId.HasValue || g.ParentGroupId == Guid.Empty) break;
            currentId = g.ParentGroupId.Value;
        }
        return CurrentGroupKind.NotCurrent;
    }
}
