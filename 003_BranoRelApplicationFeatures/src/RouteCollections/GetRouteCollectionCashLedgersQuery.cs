using BranoRel.Application.Common.Interfaces;
using MediatR;

namespace BranoRel.Application.Features.RouteCollections;

/// <summary>
/// The cash/bank ledgers a collection can be posted into - the same list every "receive money" screen offers (cash-in-hand / bank).
/// </summary>
public record GetRouteCollectionCashLedgersQuery(Guid CompanyId) : IRequest<IReadOnlyList<CashLedgerOptionDto>>, ICompanyScopedRequest;

/// <summary>
/// Returns the list as RouteCollectionData.CashLedgersAsync builds it for the company in the
/// request, so this picker offers the same ledgers as any place that shares that helper.
/// </summary>
public class GetRouteCollectionCashLedgersQueryHandler : IRequestHandler<GetRouteCollectionCashLedgersQuery, IReadOnlyList<CashLedgerOptionDto>>
{
    private readonly IApplicationDbContext _db;

    public GetRouteCollectionCashLedgersQueryHandler(IApplicationDbContext db) => _db = db;

    public async Task<IReadOnlyList<CashLedgerOptionDto>> Handle(GetRouteCollectionCashLedgersQuery request, CancellationToken ct)
        => await RouteCollectionData.CashLedgersAsync(_db, request.CompanyId, ct);
}
