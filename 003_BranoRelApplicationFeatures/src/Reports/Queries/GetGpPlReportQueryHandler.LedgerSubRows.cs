/*
 * Groups ledgers by their parent group id and, for each group, builds one sub-row per ledger plus
 * per-period group totals keyed by the period column keys. A local helper sums and rounds the
 * period values, and both ledger rows and group totals use it.
 */
using BranoRel.Application.Features.Reports.Common;
using BranoRel.Application.Features.Reports.Dtos;
using BranoRel.Domain.Entities.Accounting;
using BranoRel.Domain.Entities.Inventory;
using BranoRel.Domain.Enums;
using MediatR;

namespace BranoRel.Application.Features.Reports.Queries;

/// <summary>
/// Gross Profit / Profit &amp; Loss (GST) — Revenue + Cost of Goods Sold sections.
/// Per-period columns. Sales and purchase ledgers are found by walking the account-group ancestry;
/// opening stock prefers LedgerStockValueEntry before the report period.
/// </summary>
public partial class GetGpPlReportQueryHandler : IRequestHandler<GetGpPlReportQuery, GpPlReportDto>
{
    private static List<(Guid? GroupId, List<GpPlSubRowDto> Rows, Dictionary<string, decimal> Totals)> BuildLedgerSubRows(
        List<GpPlPeriodColumnDto> periods,
        Dictionary<Guid, Dictionary<string, decimal>> netByLedger,
        Dictionary<Guid, Ledger> ledgerById,
        List<(Guid, Guid?)> ledgers)
    {
        Dictionary<string, decimal> SumPeriodValues(IEnumerable<Dictionary<string, decimal>> sources)
        {
            // Every period key starts at zero, so a source missing a period contributes nothing
            // and keys outside the period columns are ignored.
            var totals = periods.ToDictionary(p => p.Key, _ => 0m);
            foreach (var source in sources)
            {
                foreach (var p in periods)
                {
                    if (source.TryGetValue(p.Key, out var value))
                        totals[p.Key] += value;
                }
            }
            // Rounding comes after summing, so 0.004 + 0.004 gives a group total of 0.01, while
            // each ledger row shows 0.00.
            return totals.ToDictionary(kv => kv.Key, kv => Math.Round(kv.Value, 2, MidpointRounding.AwayFromZero));
        }

        GpPlSubRowDto LedgerRow(Guid ledgerId, int level)
        {
            // Every ledger id in ledgers must exist in netByLedger and ledgerById, or the indexer
            // throws KeyNotFoundException.
            var values = SumPeriodValues(new[] { netByLedger[ledgerId] });
            return new GpPlSubRowDto("l:" + ledgerId, ledgerById[ledgerId].Name, level, "Ledger", ledgerId, values, values.Values.Sum());
        }

        var result = new List<(Guid? GroupId, List<GpPlSubRowDto> Rows, Dictionary<string, decimal> Totals)>();
        // Groups keep first-appearance order, and a null group id forms its own group.
        foreach (var group in ledgers.GroupBy(p => p.Item2))
        {
            var groupRows = group.Select(p => LedgerRow(p.Item1, 2)).ToList();
            var groupTotals = SumPeriodValues(group.Select(p => netByLedger[p.Item1]));
            result.Add((group.Key, groupRows, groupTotals));
        }
        return result;
    }
}
