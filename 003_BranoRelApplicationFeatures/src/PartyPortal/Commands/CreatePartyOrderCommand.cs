/*
 * Describes a party order request made of stock item lines, an optional note, points to redeem and
 * an optional client request id, answered with a PartyOrderDto, and checks it with
 * FluentValidation rules that bound item count, quantities, note length and points.
 */
using BranoRel.Application.Features.PartyPortal.Dtos;
using FluentValidation;
using MediatR;

namespace BranoRel.Application.Features.PartyPortal.Commands;

public record PartyOrderItemInput(Guid StockItemId, decimal Quantity);

public record CreatePartyOrderCommand(
    List<PartyOrderItemInput> Items,
    string? Narration = null,
    int RedeemPoints = 0,
    Guid? ClientRequestId = null
) : IRequest<PartyOrderDto>;

public class CreatePartyOrderCommandValidator : AbstractValidator<CreatePartyOrderCommand>
{
    public CreatePartyOrderCommandValidator()
    {
        RuleFor(x => x.Items)
            .NotEmpty().WithMessage("At least one item is required to place an order.");

        // A null list passes this rule, so only the NotEmpty rule above reports it; 300 items pass
        // and 301 fail.
        RuleFor(x => x.Items)
            .Must(i => i == null || i.Count <= 300)
            .WithMessage($"An order can have at most {300} items. Please split it into two orders.");

        RuleForEach(x => x.Items).ChildRules(item =>
        {
            item.RuleFor(i => i.StockItemId).NotEmpty();
            // Together with the next rule, quantity must lie in (0, 1,000,000]: 0.5 passes, while
            // 0 and 1000000.01 fail.
            item.RuleFor(i => i.Quantity)
                .GreaterThan(0).WithMessage("Item quantity must be greater than zero.");
            item.RuleFor(i => i.Quantity)
                .LessThanOrEqualTo(1000000m)
                .WithMessage($"Item quantity cannot be more than {1000000m:N0}.");
        });

        RuleFor(x => x.Narration)
            .MaximumLength(1000)
            .WithMessage($"The note can be at most {1000} characters.");

        // Negative values fail; zero, the default, passes.
        RuleFor(x => x.RedeemPoints).GreaterThanOrEqualTo(0);
    }
}
