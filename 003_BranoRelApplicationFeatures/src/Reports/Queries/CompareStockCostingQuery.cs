namespace BranoRel.Application.Features.Reports.Queries;

using BranoRel.Application.Common.Interfaces;
using BranoRel.Application.Features.Reports.Common;
using BranoRel.Application.Features.Reports.Dtos;
using MediatR;

/// <summary>
/// "→ Compare Valuation Methods" — returns the company-wide Closing Value at the supplied
/// as-of date under each of the supported stock-valuation methods, so a frontend modal
/// can show what switching methods would do to the number. Every method is always shown
/// alongside its delta vs. the company's currently-saved default.
/// </summary>
public record CompareStockCostingQuery
(
    Guid CompanyId,
    DateOnly? AsOfDate
) : IRequest<StockCostingComparisonDto>, ICompanyScopedRequest;

public class CompareStockCostingQueryHandler : IRequestHandler<CompareStockCostingQuery, StockCostingComparisonDto>
{
    private readonly IApplicationDbContext _db;
    public CompareStockCostingQueryHandler(IApplicationDbContext db) => _db = db;

    public async Task<StockCostingComparisonDto> Handle(CompareStockCostingQuery request, CancellationToken cancellationToken)
    {
        // A null AsOfDate becomes DateOnly.MaxValue so every stock movement is counted, but the
        // DTO still receives the original null.
        var asOf = request.AsOfDate ?? DateOnly.MaxValue;
        var (current, byMethod) = await StockValuationCalculator
            .CompareMethodsAsync(_db, request.CompanyId, asOf, cancellationToken);
        // byMethod is indexed for every entry in StockCostingMethodInfo.All, so a missing method
        // there throws KeyNotFoundException.
        var rows = StockCostingMethodInfo.All
            .Select(m => new StockCostingComparisonRowDto(
                m,
                StockCostingMethodInfo.DisplayName(m),
                byMethod[m],
                Math.Round(byMethod[m] - current, 2, MidpointRounding.AwayFromZero)))
            .ToList();
        return new StockCostingComparisonDto(request.AsOfDate, current, rows);
    }
}
