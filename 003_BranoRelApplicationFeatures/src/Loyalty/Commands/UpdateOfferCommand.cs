/*
 * Edits an existing offer of one company and returns its new state. FluentValidation rules check
 * the request fields first. The handler then loads the offer by both offer id and company id,
 * applies every field through Update and saves. Only after saving does it send a notification, and
 * only when the edit switched the offer from inactive to active.
 */
using BranoRel.Application.Common.Interfaces;
using BranoRel.Application.Features.Loyalty.Common;
using BranoRel.Application.Features.Loyalty.Dtos;
using BranoRel.Domain.Entities.Loyalty;
using BranoRel.Shared.Exceptions;
using FluentValidation;
using MediatR;
using Microsoft.EntityFrameworkCore;

namespace BranoRel.Application.Features.Loyalty.Commands;

public record UpdateOfferCommand(
    Guid CompanyId,
    Guid OfferId,
    string Title,
    string? Description,
    OfferDiscountType DiscountType,
    decimal DiscountValue,
    decimal? MiselvaVanmount,
    DateOnly? ValidFrom,
    DateOnly? ValidTo,
    bool IsActive) : IRequest<OfferDto>, ICompanyScopedRequest;

public class UpdateOfferCommandValidator : AbstractValidator<UpdateOfferCommand>
{
    public UpdateOfferCommandValidator()
    {
        RuleFor(x => x.CompanyId).NotEmpty();
        RuleFor(x => x.OfferId).NotEmpty();
        RuleFor(x => x.Title).NotEmpty().MaximumLength(200);
        RuleFor(x => x.Description).MaximumLength(1000);
        RuleFor(x => x.DiscountValue).GreaterThanOrEqualTo(0m);
        // The 100 cap applies only to percentage discounts. A Percentage offer with 150 fails
        // here, while any other discount type with 150 passes, checked only by the non-negative
        // rule above.
        RuleFor(x => x.DiscountValue).LessThanOrEqualTo(100m)
            .When(x => x.DiscountType == OfferDiscountType.Percentage)
            .WithMessage("A percentage discount cannot exceed 100.");
        RuleFor(x => x.MiselvaVanmount).GreaterThanOrEqualTo(0m)
            .When(x => x.MiselvaVanmount.HasValue);
        // Skipped unless both dates are set, so the null-forgiving ValidFrom access never runs on
        // null and either end of the range may stay open; equal dates pass.
        RuleFor(x => x.ValidTo).GreaterThanOrEqualTo(x => x.ValidFrom!.Value)
            .When(x => x.ValidFrom.HasValue && x.ValidTo.HasValue)
            .WithMessage("Valid To must be on or after Valid From.");
    }
}

public class UpdateOfferCommandHandler : IRequestHandler<UpdateOfferCommand, OfferDto>
{
    private readonly IApplicationDbContext _db;

    public UpdateOfferCommandHandler(IApplicationDbContext db) => _db = db;

    public async Task<OfferDto> Handle(UpdateOfferCommand request, CancellationToken ct)
    {
        // Matching on company id as well means an offer id from another company throws
        // NotFoundException, the same as a missing one.
        var offer = await _db.Offers
            .FirstOrDefaultAsync(o => o.Id == request.OfferId && o.CompanyId == request.CompanyId, ct)
            ?? throw new NotFoundException(nameof(Offer), request.OfferId);

        // Read before Update, because Update receives the new IsActive and the check below needs
        // the old value.
        var wasInactive = !offer.IsActive;

        offer.Update(request.Title, request.Description, request.DiscountType,
            request.DiscountValue, request.MiselvaVanmount, request.ValidFrom,
            request.ValidTo, request.IsActive);

        await _db.SaveChangesAsync(ct);

        // Broadcast only on the inactive → active transition.
        if (wasInactive && offer.IsActive)
        {
            await OfferNotificationBroadcaster.BroadcastAsync(_db, offer, ct);
        }

        return new OfferDto(
            offer.Id,
            offer.CompanyId,
            offer.Title,
            offer.Description,
            offer.DiscountType,
            offer.DiscountValue,
            offer.MiselvaVanmount,
            offer.ValidFrom,
            offer.ValidTo,
            offer.IsActive);
    }
}
