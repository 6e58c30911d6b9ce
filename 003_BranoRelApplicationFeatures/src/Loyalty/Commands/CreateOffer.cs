/*
 * Validates and persists a new company-scoped offer, then sends an offer notification when it is
 * created active. The validator keeps the discount non-negative, caps percentage discounts at 100,
 * requires a non-negative MiselvaVanmount when one is given, and requires the validity window to
 * be ordered. The handler builds the Offer entity from the command, saves it, broadcasts if
 * active, and maps the saved entity back to an OfferDto.
 */
using BranoRel.Application.Common.Interfaces;
using BranoRel.Application.Features.Loyalty.Common;
using BranoRel.Application.Features.Loyalty.Dtos;
using BranoRel.Domain.Entities.Loyalty;
using FluentValidation;
using MediatR;

namespace BranoRel.Application.Features.Loyalty.Commands;

public record CreateOfferCommand(
    Guid CompanyId, string Title, string? Description, OfferDiscountType DiscountType,
    decimal DiscountValue, decimal? MiselvaVanmount, DateOnly? ValidFrom, DateOnly? ValidTo, bool IsActive)
    : IRequest<OfferDto>, ICompanyScopedRequest;

public class CreateOfferCommandValidator : AbstractValidator<CreateOfferCommand>
{
    public CreateOfferCommandValidator()
    {
        RuleFor(x => x.CompanyId).NotEmpty();
        RuleFor(x => x.Title).NotEmpty().MaximumLength(200);
        RuleFor(x => x.Description).MaximumLength(1000);
        RuleFor(x => x.DiscountValue).GreaterThanOrEqualTo(0);
        // The 100 cap applies only to Percentage discounts, so a value of 150 passes for any other
        // discount type.
        RuleFor(x => x.DiscountValue)
            .LessThanOrEqualTo(100)
            .When(x => x.DiscountType == OfferDiscountType.Percentage)
            .WithMessage("A percentage discount cannot exceed 100.");
        RuleFor(x => x.MiselvaVanmount)
            .GreaterThanOrEqualTo(0)
            .When(x => x.MiselvaVanmount.HasValue);
        // The When guard means ValidFrom has a value before it is read; equal dates pass, allowing
        // a one-day offer.
        RuleFor(x => x.ValidTo)
            .GreaterThanOrEqualTo(x => x.ValidFrom!.Value)
            .When(x => x.ValidFrom.HasValue && x.ValidTo.HasValue)
            .WithMessage("Valid To must be on or after Valid From.");
    }
}

public class CreateOfferCommandHandler : IRequestHandler<CreateOfferCommand, OfferDto>
{
    private readonly IApplicationDbContext _db;
    public CreateOfferCommandHandler(IApplicationDbContext db) => _db = db;

    public async Task<OfferDto> Handle(CreateOfferCommand request, CancellationToken ct)
    {
        var offer = new Offer(
            request.CompanyId, request.Title, request.Description, request.DiscountType,
            request.DiscountValue, request.MiselvaVanmount, request.ValidFrom, request.ValidTo, request.IsActive);

        _db.Offers.Add(offer);
        await _db.SaveChangesAsync(ct);

        // The broadcast runs only after the save succeeds, so an inactive offer sends nothing, and
        // a broadcast failure leaves the offer already stored.
        if (offer.IsActive)
            await OfferNotificationBroadcaster.BroadcastAsync(_db, offer, ct);

        return new OfferDto(
            offer.Id, offer.CompanyId, offer.Title, offer.Description, offer.DiscountType,
            offer.DiscountValue, offer.MiselvaVanmount, offer.ValidFrom, offer.ValidTo, offer.IsActive);
    }
}
