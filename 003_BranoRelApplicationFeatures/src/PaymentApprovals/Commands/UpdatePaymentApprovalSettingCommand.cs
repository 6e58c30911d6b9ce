/*
 * Switches a company's payment-approval requirement on or off. The setting row is fetched or
 * created through a shared helper, updated through the entity's own method, and saved. The stored
 * values are then returned.
 */
using BranoRel.Application.Common.Interfaces;
using BranoRel.Application.Features.PaymentApprovals.Common;
using BranoRel.Application.Features.PaymentApprovals.Dtos;
using BranoRel.Domain.Entities.Payments;
using MediatR;

namespace BranoRel.Application.Features.PaymentApprovals.Commands;

public record UpdatePaymentApprovalSettingCommand(
    Guid CompanyId,
    bool IsEnabled
) : IRequest<PaymentApprovalSettingDto>, ICompanyScopedRequest;

public class UpdatePaymentApprovalSettingCommandHandler
    : IRequestHandler<UpdatePaymentApprovalSettingCommand, PaymentApprovalSettingDto>
{
    private readonly IApplicationDbContext _db;

    public UpdatePaymentApprovalSettingCommandHandler(IApplicationDbContext db)
    {
        _db = db;
    }

    public async Task<PaymentApprovalSettingDto> Handle(
        UpdatePaymentApprovalSettingCommand request,
        CancellationToken cancellationToken)
    {
        // The setting is fetched or created, so the first update for a company needs no prior
        // setup.
        var settings = await PaymentApprovalSettingHelper.GetOrCreateAsync(_db, request.CompanyId, cancellationToken);
        settings.Update(request.IsEnabled);
        // The entity change is written only here; without this call the returned DTO would reflect
        // an unsaved value.
        await _db.SaveChangesAsync(cancellationToken);

        // The response is read back from the entity rather than echoed from the request.
        return new PaymentApprovalSettingDto(settings.CompanyId, settings.IsEnabled);
    }
}
