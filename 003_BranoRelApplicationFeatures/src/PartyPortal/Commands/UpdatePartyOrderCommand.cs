/*
 * Describes a party's revision of an existing order: the voucher id, the replacement items and an
 * optional note, which the validator bounds before any handler runs. An order needs 1 to 300
 * items, each with a stock item id and a quantity above 0 and at most 1,000,000, and the note may
 * have at most 1000 characters.
 */
using BranoRel.Application.Common.Interfaces;
using BranoRel.Application.Features.PartyPortal.Dtos;
using FluentValidation;
using MediatR;

namespace BranoRel.Application.Features.PartyPortal.Commands;

/// <summary>
/// Lets the logged-in party revise one of their own orders: replaces its items
/// and note. <c>VoucherId</c> identifies the order being revised.
/// </summary>
public record UpdatePartyOrderCommand(
    Guid VoucherId,
    List<PartyOrderItemInput> Items,
    string? Narration = null) : IRequest<PartyOrderDetailDto>;

/// <summary>
/// Has the command's fields except VoucherId, so the order id has to come from elsewhere when the
/// command is built.
/// </summary>
public record UpdatePartyOrderRequest(
    List<PartyOrderItemInput> Items,
    string? Narration = null);

public class UpdatePartyOrderCommandValidator : AbstractValidator<UpdatePartyOrderCommand>
{
    public UpdatePartyOrderCommandValidator()
    {
        RuleFor(x => x.VoucherId).NotEmpty();
        RuleFor(x => x.Items).NotEmpty().WithMessage("An order needs at least one item. To drop the whole order, cancel it instead.");
        // The null check leaves a null list to the NotEmpty rule above instead of failing here as
        // well.
        RuleFor(x => x.Items).Must(i => i is null || i.Count <= 300)
            .WithMessage($"An order can have at most {300} items.");
        RuleForEach(x => x.Items).ChildRules(item =>
        {
            item.RuleFor(i => i.StockItemId).NotEmpty();
            item.RuleFor(i => i.Quantity).GreaterThan(0).WithMessage("Item quantity must be greater than zero.");
            item.RuleFor(i => i.Quantity).LessThanOrEqualTo(1000000m)
                .WithMessage($"Item quantity cannot be more than {1000000m:N0}.");
        });
        RuleFor(x => x.Narration).MaximumLength(1000)
            .WithMessage($"The note can be at most {1000} characters.");
    }
}
