/*
 * Builds a group-wide stock valuation. The validator requires a group id and checks the optional
 * period. The handler loads the group, runs the per-company stock-movement query for every member
 * through the runner, then adds up each successful company's lines in two ways: into per-company
 * period totals, and into one item row per normalised name and unit. Each row keeps closing
 * quantity and value per company, in arrays indexed like the results list, plus group-wide
 * opening, inward and outward figures. Items that are empty throughout are dropped, and the rest
 * are sorted by absolute combined closing value.
 */
using BranoRel.Application.Features.Reports.Dtos;
using BranoRel.Application.Features.Reports.Queries;
using FluentValidation;
using MediatR;

namespace BranoRel.Application.Features.GroupCompanies;

/// <summary>
/// Per-item stock valuation across the group over the chosen period
/// (R15). No matching is applied to stock: the combined per-item view
/// is the point.
/// </summary>
public record GetGroupStockSummaryQuery(
    Guid GroupId,
    DateOnly? FromDate,
    DateOnly? ToDate) : IRequest<GroupStockSummaryDto>, IGroupReportRequest;

public class GetGroupStockSummaryQueryValidator
    : AbstractValidator<GetGroupStockSummaryQuery>
{
    public GetGroupStockSummaryQueryValidator()
    {
        RuleFor(x => x.GroupId).NotEmpty();
        // Validates the whole query rather than a single property, so PeriodOk sees both optional
        // dates together.
        RuleFor(x => x)
            .Must(x => GroupReportValidation.PeriodOk(x.FromDate, x.ToDate))
            .WithMessage("Choose a period of at most 10 years.");
    }
}

/// <summary>
/// Fan-out the existing per-company stock-movement query, then merge its
/// item lines by (name, unit) across the successful results only: the
/// group counterpart of <see cref="GetStockMovementQueryHandler"/>.
/// </summary>
public class GetGroupStockSummaryQueryHandler
    : IRequestHandler<GetGroupStockSummaryQuery, GroupStockSummaryDto>
{
    private readonly IGroupReportRunner _runner;
    private readonly IMediator _mediator;

    public GetGroupStockSummaryQueryHandler(IGroupReportRunner runner, IMediator mediator)
    {
        _runner = runner;
        _mediator = mediator;
    }

    public async Task<GroupStockSummaryDto> Handle(
        GetGroupStockSummaryQuery request, CancellationToken ct)
    {
        var group = await _runner.LoadAsync(request.GroupId, ct);
        // The resolved range is used for every company's query and again in the header, so the
        // header describes exactly the period that was queried.
        var (fromDate, to) =
            GroupReportMath.Period(request.FromDate, request.ToDate);

        var results = await _runner.RunAsync(group, id =>
            _mediator.Send(
                new GetStockMovementQuery(id, fromDate, to, null, null),
                ct),
            ct);

        // Each array has one slot per result, so index i always refers to results[i]. A company
        // whose run failed keeps zeros in its slot.
        int count = results.Count;
        var opening = new decimal[count];
        var inward = new decimal[count];
        var outward = new decimal[count];
        var closing = new decimal[count];

        var rows = new Dictionary<string, ItemRow>();

        for (int i = 0; i < count; i++)
        {
            // A failed company adds nothing to the totals or to any item row.
            if (!results[i].Ok) continue;

            foreach (var line in results[i].Data!.Lines)
            {
                opening[i] += line.OpeningValue;
                inward[i] += line.InwardValue;
                outward[i] += line.OutwardValue;
                closing[i] += line.ClosingValue;

                // The unit-separator character keeps the name part and the unit part apart. The
                // same item stocked in two different units therefore produces two rows.
                string key = GroupReportMath.Key(line.ItemName) + "\u001F"
                    + GroupReportMath.Key(line.UnitSymbol);

                if (!rows.TryGetValue(key, out var row))
                {
                    // The first line seen supplies the trimmed display name and unit. The
                    // per-company arrays are sized to the full result count.
                    row = new ItemRow
                    {
                        Name = line.ItemName.Trim(),
                        Unit = line.UnitSymbol,
                        StockGroup = line.StockGroupName,
                        ClosingQty = new decimal[count],
                        ClosingValue = new decimal[count],
                    };
                    rows[key] = row;
                }

                // StockGroupName can be null on the first occurrence and
                // non-null later (or vice versa); keep whichever is known.
                row.StockGroup ??= line.StockGroupName;

                // Only closing figures are kept per company. Opening, inward and outward figures
                // are pooled across the whole group.
                row.ClosingQty[i] += line.ClosingQty;
                row.ClosingValue[i] += line.ClosingValue;
                row.OpeningQty += line.OpeningQty;
                row.OpeningValue += line.OpeningValue;
                row.InwardQty += line.InwardQty;
                row.InwardValue += line.InwardValue;
                row.OutwardQty += line.OutwardQty;
                row.OutwardValue += line.OutwardValue;
            }
        }

        // An item survives the filter if any quantity is non-zero or any closing value is
        // non-zero. Non-zero opening, inward or outward values on their own do not keep it.
        var items = rows.Values
            // Drop an item that ended the period completely empty.
            .Where(r => r.OpeningQty != 0
                || r.InwardQty != 0
                || r.OutwardQty != 0
                || r.ClosingQty.Any(q => q != 0)
                || r.ClosingValue.Any(v => v != 0))
            // Most value tied up first; name is the stable tie-break.
            .OrderByDescending(r => Math.Abs(r.ClosingValue.Sum()))
            .ThenBy(r => r.Name, StringComparer.OrdinalIgnoreCase)
            .Select(r => new GroupStockItemDto(
                r.Name,
                r.Unit,
                r.StockGroup,
                r.ClosingQty,
                r.ClosingValue,
                r.OpeningQty,
                r.OpeningValue,
                r.InwardQty,
                r.InwardValue,
                r.OutwardQty,
                r.OutwardValue,
                r.ClosingQty.Sum(),
                r.ClosingValue.Sum()))
            .ToList();

        return new GroupStockSummaryDto(
            GroupReportMath.Header(group, results, fromDate, to),
            items,
            opening,
            inward,
            outward,
            closing,
            opening.Sum(),
            inward.Sum(),
            outward.Sum(),
            closing.Sum());
    }

    /// <summary>
    /// A mutable accumulator with one instance per item key. Its fields are updated in place with
    /// +=. The empty closing arrays are always replaced when the row is created.
    /// </summary>
    private sealed class ItemRow
    {
        public string Name = string.Empty;
        public string? Unit;
        public string? StockGroup;
        public decimal OpeningQty;
        public decimal OpeningValue;
        public decimal InwardQty;
        public decimal InwardValue;
        public decimal OutwardQty;
        public decimal OutwardValue;
        public decimal[] ClosingQty = [];
        public decimal[] ClosingValue = [];
    }
}
