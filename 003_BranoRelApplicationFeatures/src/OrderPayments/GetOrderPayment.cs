using BranoRel.Application.Common.Interfaces;
using MediatR;

namespace BranoRel.Application.Features.OrderPayments;

/// <summary>
/// The current payment state of a customer-app order — the "payment pending" view the customer sees before paying.
/// `CompanyId` comes from the route, not the caller.
/// </summary>
public record GetOrderPaymentQuery(Guid CompanyId, Guid VoucherId) : IRequest<OrderPaymentSummaryDto>, ICompanyScopedRequest;

/// <summary>
/// Read-only: loads the order's payment summary for the route's company and returns it unchanged,
/// with no amount check and no writes.
/// </summary>
public class GetOrderPaymentQueryHandler : IRequestHandler<GetOrderPaymentQuery, OrderPaymentSummaryDto>
{
    private readonly IApplicationDbContext _db;

    public GetOrderPaymentQueryHandler(IApplicationDbContext db) => _db = db;

    public async Task<OrderPaymentSummaryDto> Handle(GetOrderPaymentQuery request, CancellationToken ct)
    {
        var loaded = await OrderPaymentSummaryBuilder.LoadAsync(_db, request.CompanyId, request.VoucherId, ct);
        return loaded.Summary;
    }
}
