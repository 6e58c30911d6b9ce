/*
 * Returns a company's payment approval setting, reduced to its company id and enabled flag. It
 * reads the setting through the same helper that the creditor group query uses.
 */
using BranoRel.Application.Common.Interfaces;
using BranoRel.Application.Features.PaymentApprovals.Common;
using BranoRel.Application.Features.PaymentApprovals.Dtos;
using MediatR;

namespace BranoRel.Application.Features.PaymentApprovals.Queries;

/// <summary>
/// Marked company-scoped through ICompanyScopedRequest; the handler itself uses only CompanyId.
/// </summary>
public record GetPaymentApprovalSettingQuery(Guid CompanyId) : IRequest<PaymentApprovalSettingDto>, ICompanyScopedRequest;

public class GetPaymentApprovalSettingQueryHandler : IRequestHandler<GetPaymentApprovalSettingQuery, PaymentApprovalSettingDto>
{
    private readonly IApplicationDbContext _db;

    public GetPaymentApprovalSettingQueryHandler(IApplicationDbContext db)
    {
        _db = db;
    }

    public async Task<PaymentApprovalSettingDto> Handle(
        GetPaymentApprovalSettingQuery request,
        CancellationToken cancellationToken)
    {
        var s = await PaymentApprovalSettingHelper.GetOrCreateAsync(
            _db,
            request.CompanyId,
            cancellationToken);

        // Only these two fields leave the handler; the rest of the setting entity is not exposed.
        return new PaymentApprovalSettingDto(s.CompanyId, s.IsEnabled);
    }
}
