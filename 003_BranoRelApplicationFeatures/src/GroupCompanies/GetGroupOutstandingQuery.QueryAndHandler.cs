using BranoRel.Application.Common;
using BranoRel.Application.Features.Reports.Common;
using BranoRel.Application.Features.Reports.Dtos;
using BranoRel.Application.Features.Reports.Queries;
using MediatR;

namespace BranoRel.Application.Features.GroupCompanies;

/// <summary>
/// Combined outstanding receivables and payables across the group
/// (R15). <see cref="AsOfDate"/> defaults to today.
/// </summary>
public record GetGroupOutstandingQuery(Guid GroupId, DateOnly? AsOfDate)
    : IRequest<GroupOutstandingDto>, IGroupReportRequest;

/// <summary>
/// Fan-out the existing per-company outstanding-bills query, then
/// cross-tab the bills by party and bucket and run each table through
/// its own column merger.
/// </summary>
public class GetGroupOutstandingQueryHandler
    : IRequestHandler<GetGroupOutstandingQuery, GroupOutstandingDto>
{
    /// <summary>
    /// Cap on the party rows listed per side.
    /// </summary>
    private const int MaxParties = 500;

    /// <summary>
    /// Order matters: BucketIndex returns a position in this array, so a label added or moved must
    /// keep step with the cut-points there.
    /// </summary>
    private static readonly string[] BucketLabels =
    [
        "Not yet due",
        "1-30 days",
        "31-60 days",
        "61-90 days",
        "Over 90 days",
    ];

    private readonly IGroupReportRunner _runner;
    private readonly IMediator _mediator;

    public GetGroupOutstandingQueryHandler(IGroupReportRunner runner, IMediator mediator)
    {
        _runner = runner;
        _mediator = mediator;
    }

    /// <summary>
    /// The aging cut-points, applied to the bill's
    /// <c>OverdueDays</c> (days since the due date, for every
    /// bill, whether overdue or not): unknown or ≤0 not-yet-due, ≤30, ≤60,
    /// ≤90, rest over-90.
    /// </summary>
    /// <remarks>Public + static so a test can walk every
    /// boundary directly (R15).</remarks>
    public static int BucketIndex(int? overdueDays)
    {
        // A missing OverdueDays counts as not yet due, so a bill with no due date is never aged.
        // Example: -5 and 0 go to bucket 0, 30 to bucket 1, 31 to bucket 2, 91 to bucket 4.
        if (overdueDays is null || overdueDays <= 0) return 0;
        else if (overdueDays <= 30) return 1;
        else if (overdueDays <= 60) return 2;
        else if (overdueDays <= 90) return 3;
        else return 4;
    }

    public async Task<GroupOutstandingDto> Handle(
        GetGroupOutstandingQuery request, CancellationToken ct)
    {
        var group = await _runner.LoadAsync(request.GroupId, ct);
        var asOf = request.AsOfDate ?? BusinessClock.Today;

        // Settlement is pinned to FIFO for every company, so the same bills age the same way in
        // every column.
        var results = await _runner.RunAsync(group, id =>
            _mediator.Send(
                new GetOutstandingBillsQuery(
                    id, asOf, UnreferencedSettlementMethod.Fifo),
                ct),
            ct);

        int count = results.Count;
        var totalReceivable = new decimal[count];
        var totalPayable = new decimal[count];

        var receivableMerger = new ColumnMerger(count);
        var payableMerger = new ColumnMerger(count);
        // One array per bucket label, each holding one column per company; an index is
        // [bucket][company].
        decimal[][] bucketReceivable =
            [.. BucketLabels.Select(_ => new decimal[count])];
        decimal[][] bucketPayable =
            [.. BucketLabels.Select(_ => new decimal[count])];

        for (int i = 0; i < count; i++)
        {
            // A company whose query failed keeps zeros in every column, so column positions still
            // line up with results.
            if (!results[i].Ok) continue;

            var data = results[i].Data!;
            totalReceivable[i] = data.TotalReceivable;
            totalPayable[i] = data.TotalPayable;

            foreach (var bill in data.Receivables)
            {
                // Each bill is added on its own; the merger totals several bills for the same
                // ledger name into one party line.
                receivableMerger.Add(i, bill.LedgerName, null,
                    bill.PendingAmount);
                bucketReceivable[BucketIndex(bill.OverdueDays)][i]
                    += bill.PendingAmount;
            }

            foreach (var bill in data.Payables)
            {
                payableMerger.Add(i, bill.LedgerName, null,
                    bill.PendingAmount);
                bucketPayable[BucketIndex(bill.OverdueDays)][i]
                    += bill.PendingAmount;
            }
        }

        var buckets = Enumerable.Range(0, BucketLabels.Length)
            .Select(b => new GroupOutstandingAgeBucketDto(
                BucketLabels[b],
                bucketReceivable[b],
                bucketPayable[b],
                bucketReceivable[b].Sum(),
                bucketPayable[b].Sum()))
            .ToList();

        // Grand totals are sums of the per-company totals from each result, not of the bucket
        // cells. They match only while the bills add up to those totals.
        return new GroupOutstandingDto(
            GroupReportMath.Header(group, results, null, asOf),
            totalReceivable,
            totalPayable,
            totalReceivable.Sum(),
            totalPayable.Sum(),
            buckets,
            ToParties(receivableMerger),
            ToParties(payableMerger));
    }

    /// <summary>
    /// Only the first MaxParties lines from ToLines(true) are kept. Parties past the cap drop out
    /// of the list but still count in the totals and buckets.
    /// </summary>
    internal static IReadOnlyList<GroupOutstandingPartyDto> ToParties(
        ColumnMerger merger) =>
        merger.ToLines(true)
            .Take(MaxParties)
            .Select(l => new GroupOutstandingPartyDto(l.Name, l.Amounts, l.Total))
            .ToList();
}
