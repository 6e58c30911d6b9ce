/*
 * Builds a consolidated balance sheet for a group of companies. It loads the group, sends the
 * single-company balance sheet query for each member as of one date, and merges each member's
 * liability and asset lines into per-company columns indexed by position in the results. A member
 * whose result is not Ok is skipped, so its column stays at zero. Profit and loss is netted into a
 * single line placed on whichever side its sign dictates. Each section carries per-company totals
 * and their sum.
 */
using BranoRel.Application.Common;
using BranoRel.Application.Common.Interfaces;
using BranoRel.Application.Features.Reports.Dtos;
using BranoRel.Application.Features.Reports.Queries;
using MediatR;

namespace BranoRel.Application.Features.GroupCompanies;

public class GetGroupBalanceSheetQueryHandler : IRequestHandler<GetGroupBalanceSheetQuery, GroupStatementDto>
{
    private const string ProfitLossName = "Profit & Loss A/c";

    private readonly IGroupReportRunner _runner;
    private readonly IMediator _mediator;

    public GetGroupBalanceSheetQueryHandler(IGroupReportRunner runner, IMediator mediator)
    {
        _runner = runner;
        _mediator = mediator;
    }

    public async Task<GroupStatementDto> Handle(GetGroupBalanceSheetQuery request, CancellationToken ct)
    {
        var group = await _runner.LoadAsync(request.GroupId, ct);
        // A null AsOfDate falls back to BusinessClock.Today, and that same date goes to every
        // member query and to the header.
        var asOf = request.AsOfDate ?? BusinessClock.Today;

        var per = await _runner.RunAsync(group,
            id => _mediator.Send(new GetBalanceSheetQuery(id, asOf), ct), ct);

        var n = per.Count;
        var liab = new ColumnMerger(n);
        var asset = new ColumnMerger(n);
        var totLiab = new decimal[n];
        var totAsset = new decimal[n];

        for (var i = 0; i < n; i++)
        {
            // Skipping leaves this column's totals at the array default of zero, and no lines are
            // added for it.
            if (!per[i].Ok) continue;
            var b = per[i].Data!;

            foreach (var ln in b.Liabilities) liab.Add(i, ln.LedgerName, ln.GroupName, ln.Amount);
            foreach (var ln in b.Assets) asset.Add(i, ln.LedgerName, ln.GroupName, ln.Amount);

            // the Profit & Loss A/c line is NetProfitForPeriod plus any opening P&L balance brought forward
            // by the opening entry — net it, and a net loss lands on the Assets side (the balancing figure)
            var profitLoss = b.OpeningProfitLoss + b.NetProfitForPeriod;
            if (profitLoss >= 0m) liab.Add(i, ProfitLossName, ProfitLossName, profitLoss);
            else asset.Add(i, ProfitLossName, ProfitLossName, -profitLoss);

            // Totals are taken from the member's own balance sheet, not recomputed from the merged
            // lines.
            totLiab[i] = b.TotalLiabilities;
            totAsset[i] = b.TotalAssets;
        }

        // Each section's grand total is the sum of the per-company totals.
        var sections = new List<GroupStatementSectionDto>
        {
            new("liabilities", "Liabilities", liab.ToLines(false), totLiab, totLiab.Sum()),
            new("assets", "Assets", asset.ToLines(false), totAsset, totAsset.Sum()),
        };

        return new GroupStatementDto(
            GroupReportMath.Header(group, per, null, asOf), sections);
    }
}
