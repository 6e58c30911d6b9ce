/*
 * Builds a month-by-month sales and purchase report for a group of companies. It validates the
 * group id and the period, resolves the period to concrete dates, and sends the single-company
 * monthly trend query for each member. It then merges the returned points by calendar month into
 * per-company columns. Months come out in date order, and a month that a member did not report
 * stays zero in that member's column.
 */
using BranoRel.Application.Common.Interfaces;
using BranoRel.Application.Features.Reports.Dtos;
using BranoRel.Application.Features.Reports.Queries;
using FluentValidation;
using MediatR;

namespace BranoRel.Application.Features.GroupCompanies;

public record GetGroupSalesPurchaseQuery(Guid GroupId, DateOnly? FromDate, DateOnly? ToDate)
    : IRequest<GroupSalesPurchaseDto>, IGroupReportRequest;

public class GetGroupSalesPurchaseQueryValidator : AbstractValidator<GetGroupSalesPurchaseQuery>
{
    public GetGroupSalesPurchaseQueryValidator()
    {
        RuleFor(x => x.GroupId).NotEmpty();
        // The rule applies to the whole record so that both nullable dates can be checked
        // together.
        RuleFor(x => x)
            .Must(x => GroupReportValidation.PeriodOk(x.FromDate, x.ToDate))
            .WithMessage("Choose a period of at most 10 years.");
    }
}

public class GetGroupSalesPurchaseQueryHandler : IRequestHandler<GetGroupSalesPurchaseQuery, GroupSalesPurchaseDto>
{
    private readonly IGroupReportRunner _runner;
    private readonly IMediator _mediator;

    public GetGroupSalesPurchaseQueryHandler(IGroupReportRunner runner, IMediator mediator)
    {
        _runner = runner;
        _mediator = mediator;
    }

    public async Task<GroupSalesPurchaseDto> Handle(GetGroupSalesPurchaseQuery request, CancellationToken ct)
    {
        var group = await _runner.LoadAsync(request.GroupId, ct);
        // The resolved bounds are shared by every member query and by the report header.
        var (fromDate, to) = GroupReportMath.Period(request.FromDate, request.ToDate);

        var per = await _runner.RunAsync(group,
            id => _mediator.Send(new GetMonthwiseBusinessTrendQuery(id, 12, fromDate, to), ct), ct);

        var n = per.Count;
        var totSales = new decimal[n];
        var totPurch = new decimal[n];

        var months = new SortedDictionary<int, (string label, int year, int month, decimal[] sales, decimal[] purchases)>();
        for (var i = 0; i < n; i++)
        {
            // A failed member keeps zero totals and contributes nothing to any month.
            if (!per[i].Ok) continue;
            var b = per[i].Data!;
            // Company totals come from each member's own result, not from summing its points.
            totSales[i] = b.TotalSales;
            totPurch[i] = b.TotalPurchases;
            foreach (var p in b.Points)
            {
                // For example, March 2024 gives 202403, so the sorted keys put 202312 before
                // 202401.
                var key = p.Year * 100 + p.Month;
                if (!months.TryGetValue(key, out var acc))
                {
                    // The first member that reports a month supplies its label, and the new arrays
                    // hold one slot per company.
                    acc = (p.MonthLabel, p.Year, p.Month, new decimal[n], new decimal[n]);
                    months[key] = acc;
                }
                // acc is a tuple copy, but its arrays are shared references, so these additions
                // update the stored entry; += also sums repeated points for the same month.
                acc.sales[i] += p.SalesAmount;
                acc.purchases[i] += p.PurchaseAmount;
            }
        }

        var monthly = months.Values.Select(m => new GroupSalesPurchaseMonthDto(
                m.label, m.year, m.month, m.sales, m.purchases, m.sales.Sum(), m.purchases.Sum()))
            .ToList();

        return new GroupSalesPurchaseDto(
            GroupReportMath.Header(group, per, fromDate, to),
            monthly, totSales, totPurch, totSales.Sum(), totPurch.Sum());
    }
}
