/*
 * Checks a trade-in exchange request before it is handled: it needs a retry key, a real date, at
 * least one item with positive quantity and rate, and some way to name the customer.
 */
using FluentValidation;

namespace BranoRel.Application.Features.Vouchers.Returns
{
    /// <summary>Validation for a trade-in exchange.</summary>
    public sealed class CreateExchangeCommandValidator : AbstractValidator<CreateExchangeCommand>
    {
        public CreateExchangeCommandValidator()
        {
            RuleFor(x => x.IdempotencyKey).NotEmpty();
            RuleFor(x => x.VoucherDate).NotEqual(default(DateOnly));
            RuleFor(x => x.Items).NotEmpty().WithMessage("Add what was taken in exchange.");
            RuleForEach(x => x.Items).ChildRules(i =>
            {
                i.RuleFor(x => x.Quantity).GreaterThan(0m).WithMessage("The quantity must be more than zero.");
                i.RuleFor(x => x.Rate).GreaterThan(0m).WithMessage("Give the value of each thing taken in exchange.");
                // Each item must name a stock item or carry a description, because an item with
                // neither would have nothing to show in the voucher.
                i.RuleFor(x => x).Must(x => x.StockItemId.HasValue
                        || !string.IsNullOrWhiteSpace(x.Description))
                    .WithMessage("Pick the item or describe what was taken in exchange.");
            });
            // A ledger alone is enough, because the handler takes the customer's name from that
            // ledger when no name is given.
            RuleFor(x => x).Must(x => x.PartyLedgerId.HasValue
                    || !string.IsNullOrWhiteSpace(x.CustomerName))
                .WithMessage("Give the customer's name (or pick the customer's ledger).");
            RuleFor(x => x.CustomerName).MaximumLength(150);
            RuleFor(x => x.CustomerPhone).MaximumLength(20);
        }
    }
}
