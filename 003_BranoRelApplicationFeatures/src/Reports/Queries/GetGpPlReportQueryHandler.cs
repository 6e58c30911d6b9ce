/*
 * Splits a date range into monthly report columns and turns per-ledger, per-period net amounts
 * into ordered sub-rows for one report head. BuildPeriods yields the columns whose keys index
 * every amount dictionary here. BuildChildren walks each ledger's account-group ancestry to pick
 * its bucket group, builds ledger rows with BuildLedgerSubRow, and totals them into a group header
 * row via SumRowsWithPeriodKeys. Buckets and ungrouped ledgers are then merged in title order.
 */
using BranoRel.Application.Common.Interfaces;
using BranoRel.Application.Features.Reports.Common;
using BranoRel.Application.Features.Reports.Dtos;
using BranoRel.Domain.Entities.Accounting;
using MediatR;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;

namespace BranoRel.Application.Features.Reports.Queries;

public partial class GetGpPlReportQueryHandler : IRequestHandler<GetGpPlReportQuery, GpPlReportDto>
{
    private readonly IApplicationDbContext _db;
    private readonly IMediator _mediator;
    private readonly ILogger<GetGpPlReportQueryHandler> _logger;

    public GetGpPlReportQueryHandler(
        IApplicationDbContext db,
        IMediator mediator,
        ILogger<GetGpPlReportQueryHandler> logger)
    {
        _db = db;
        _mediator = mediator;
        _logger = logger;
    }

    /// <summary>
    /// Makes one column per calendar month the range touches, with the first and last months
    /// clipped to the range. For example, 2024-01-15 to 2024-03-10 gives Jan 15–31, Feb 1–29 and
    /// Mar 1–10, indexed 1 to 3. If toDate falls in an earlier month than fromDate, the list is
    /// empty.
    /// </summary>
    private static List<GpPlPeriodColumnDto> BuildPeriods(DateOnly fromDate, DateOnly toDate)
    {
        var list = new List<GpPlPeriodColumnDto>();
        // Starting on day 1 keeps AddMonths from clamping the day. From Jan 31, the cursor would
        // otherwise drift to Feb 29 and then Mar 29.
        var monthCursor = new DateOnly(fromDate.Year, fromDate.Month, 1);
        var lastMonth = new DateOnly(toDate.Year, toDate.Month, 1);
        var colIndex = 1;
        while (monthCursor <= lastMonth)
        {
            var periodStart = monthCursor < fromDate ? fromDate : monthCursor;
            var monthEnd = new DateOnly(
                monthCursor.Year,
                monthCursor.Month,
                DateTime.DaysInMonth(monthCursor.Year, monthCursor.Month));
            var periodEnd = monthEnd > toDate ? toDate : monthEnd;
            var header = monthCursor.ToString("MMM-yy");
            var title = monthCursor.ToString("MMM yyyy");
            list.Add(new GpPlPeriodColumnDto(colIndex++, header, title, periodStart, periodEnd));
            monthCursor = monthCursor.AddMonths(1);
        }

        return list;
    }

    /// <summary>
    /// Ledger children are bucketed by the closest ancestor under a ROOT group of this head.
    /// </summary>
    private static IReadOnlyList<GpPlSubRowDto> BuildChildren(
        string headKey,
        GpPlHeadMapping mapping,
        Dictionary<Guid, Dictionary<string, decimal>> netByLedger,
        List<AccountGroup> groups,
        List<Ledger> ledgers,
        List<GpPlPeriodColumnDto> periods)
    {
        var list = new List<GpPlSubRowDto>();
        // With no ledger amounts there is nothing to bucket, so no rows are returned.
        if (netByLedger.Count == 0) return list;
        var byId = groups.ToDictionary(g => g.Id);
        var ledgerById = ledgers.ToDictionary(l => l.Id);
        // If the head has no root groups, the set is empty. No walk can then match, and every
        // ledger becomes a direct row.
        var roots = mapping.RootGroups.TryGetValue(headKey, out var rl) ? rl.ToHashSet() : new HashSet<Guid>();

        var ledgerBucket = new List<(Guid LedgerId, Guid? BucketGroup)>();
        foreach (var ledgerId in netByLedger.Keys)
        {
            // Ledger ids that have amounts but no loaded Ledger are dropped from the output.
            if (!ledgerById.TryGetValue(ledgerId, out var led)) continue;
            Guid? bucket = null;
            Guid? prev = null;
            var curGroupId = (Guid?)led.AccountGroupId;
            // Climbs parent links for at most 64 steps. The walk stops at a null or empty id or at
            // a group that isn't loaded, and the bound keeps a cyclic parent chain from looping
            // forever.
            for (var i = 0; i < 64 && curGroupId.HasValue && curGroupId.Value != Guid.Empty; i++)
            {
                if (roots.Contains(curGroupId.Value))
                {
                    // The bucket is the group one step below the root on the path. If the ledger's
                    // own group is a root, prev is null, and the ledger is listed directly, as it
                    // is when no root is found.
                    bucket = prev;
                    break;
                }

                prev = curGroupId;
                curGroupId = byId.TryGetValue(curGroupId.Value, out var g) ? g.ParentGroupId : null;
            }

            ledgerBucket.Add((ledgerId, bucket));
        }

        var groupedBuckets = new List<(string Title, List<GpPlSubRowDto> All)>();
        foreach (var g in ledgerBucket.Where(p => p.BucketGroup.HasValue).GroupBy(p => p.BucketGroup!.Value))
        {
            var ledgerRows = g
                .Select(p => BuildLedgerSubRow(ledgerById[p.LedgerId], netByLedger[p.LedgerId], periods))
                .Where(x => x.MonthlyValues.Values.Any(v => v != 0m))
                .OrderByDescending(x => Math.Abs(x.TotalValue))
                .ThenBy(x => x.Name)
                .ToList();
            if (ledgerRows.Count == 0) continue;

            // Only non-zero rows are shown, but the header totals all rows of the group. Since
            // all-zero rows add nothing, the header equals the sum of the shown ledgers.
            var agg = SumRowsWithPeriodKeys(g.Select(p => BuildLedgerSubRow(ledgerById[p.LedgerId], netByLedger[p.LedgerId], periods)), periods);
            var gTitle = byId.TryGetValue(g.Key, out var gg) ? gg.Name : g.Key.ToString();
            var bucketRow = new GpPlSubRowDto(
                "g:" + g.Key.ToString(), gTitle, 1, "SubGroup", g.Key, agg, agg.Values.Sum());
            // The level-1 group header precedes its level-2 ledger rows.
            groupedBuckets.Add((gTitle, [bucketRow, ..ledgerRows]));
        }

        // Ungrouped ledgers each form a one-row bucket titled by the ledger name. These sort
        // case-insensitively among the group buckets.
        var directRows = ledgerBucket.Where(p => !p.BucketGroup.HasValue).Select(g => BuildLedgerSubRow(ledgerById[g.LedgerId], netByLedger[g.LedgerId], periods))
            .Where(x => x.MonthlyValues.Values.Any(v => v != 0m))
            .ToList();
        foreach (var d in directRows)
        {
            if (!d.MonthlyValues.Values.Any(v => v != 0m)) continue;
            groupedBuckets.Add((d.Name, [d]));
        }

        foreach (var b in groupedBuckets.OrderBy(e => e.Title, StringComparer.OrdinalIgnoreCase))
            list.AddRange(b.All);

        return list;
    }

    /// <summary>
    /// One ledger's sub-row over the report periods; a period without an amount shows 0, and
    /// values are rounded to 2 places with midpoints away from zero.
    /// </summary>
    private static GpPlSubRowDto BuildLedgerSubRow(
        Ledger ledger, Dictionary<string, decimal> netByPeriod, List<GpPlPeriodColumnDto> periods)
    {
        var values = periods.ToDictionary(p => p.Key,
            p => Math.Round(netByPeriod.TryGetValue(p.Key, out var v) ? v : 0m, 2, MidpointRounding.AwayFromZero));
        // The total sums the already rounded period values, so it matches the displayed cells.
        return new GpPlSubRowDto("l:" + ledger.Id, ledger.Name, 2, "Ledger", ledger.Id, values, values.Values.Sum());
    }

    /// <summary>Per-period sums of the given sub-rows, keyed by every report period.</summary>
    private static Dictionary<string, decimal> SumRowsWithPeriodKeys(
        IEnumerable<GpPlSubRowDto> rows, List<GpPlPeriodColumnDto> periods)
    {
        // Every period key is seeded with 0, so the result has all columns even when there are no
        // rows. A key missing from a row is skipped.
        var totals = periods.ToDictionary(p => p.Key, _ => 0m);
        foreach (var row in rows)
            foreach (var p in periods)
                if (row.MonthlyValues.TryGetValue(p.Key, out var v)) totals[p.Key] += v;
        return totals;
    }
}
