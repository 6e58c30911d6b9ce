/*
 * Checks a create-voucher command with FluentValidation rules declared in the constructor. It
 * requires the identifiers and a non-default date, and a minimum number of ledger or item lines.
 * It checks each ledger line and its bill allocations, then checks that debits equal credits, then
 * checks each item line.
 */
using BranoRel.Domain.Enums;
using FluentValidation;

namespace BranoRel.Application.Features.Vouchers.Commands;

/// <summary>
/// Validates a create-voucher request — the voucher's date, the ledger lines, and (where the voucher
/// type keeps one) the stock-item lines.
/// </summary>
public class CreateVoucherCommandValidator : AbstractValidator<CreateVoucherCommand>
{
    public CreateVoucherCommandValidator()
    {
        RuleFor(x => x.CompanyId).NotEmpty();
        RuleFor(x => x.VoucherTypeId).NotEmpty();
        RuleFor(x => x.IdempotencyKey).NotEmpty();
        RuleFor(x => x.VoucherDate).NotEqual(default(DateOnly));

        // Two ledger lines pass on their own. With fewer, even zero, the command passes only if
        // ItemLines is non-null and non-empty, so one ledger line plus one item line is accepted.
        RuleFor(x => x.Lines)
            .Must((command, lines) => lines.Count >= 2 || command.ItemLines is { Count: > 0 })
            .WithMessage("A voucher needs at least two ledger lines, or at least one item line for an inventory-only voucher type (Stock Journal, Physical Stock, Material In, Material Out).");
        RuleForEach(x => x.Lines).ChildRules(line =>
        {
            line.RuleFor(l => l.LedgerId).NotEmpty();
            line.RuleFor(l => l.Amount).GreaterThan(0).WithMessage("Each line amount must be greater than zero.");
            line.RuleForEach(l => l.BillAllocations).ChildRules(alloc =>
            {
                alloc.RuleFor(a => a.BillReference).NotEmpty().WithMessage("A bill reference is required for each allocation.");
                alloc.RuleFor(a => a.Amount).GreaterThan(0).WithMessage("Each bill allocation amount must be greater than zero.");
            });
            // A line that declares bill allocations must have them add up to the line's amount.
            line.RuleFor(l => l)
                .Must(l => l.BillAllocations.Sum(a => a.Amount) == l.Amount)
                .WithMessage("Bill allocations on a line must add up to the line's amount.")
                .When(l => l.BillAllocations is { Count: > 0 });
        });
        // Skipped when there are no ledger lines, so an inventory-only voucher is not held to the
        // balance rule.
        RuleFor(x => x.Lines)
            .Must(BeBalanced).WithMessage("Total debit must equal total credit.")
            .When(x => x.Lines.Count > 0);

        RuleForEach(x => x.ItemLines).ChildRules(line =>
        {
            line.RuleFor(l => l.StockItemId).NotEmpty();
            line.RuleFor(l => l.Quantity).GreaterThan(0).WithMessage("Item quantity must be greater than zero.");
            // Quantity must be positive, but a zero rate or amount is allowed.
            line.RuleFor(l => l.Rate).GreaterThanOrEqualTo(0);
            line.RuleFor(l => l.Amount).GreaterThanOrEqualTo(0);
        });
    }

    /// <summary>
    /// Each amount is rounded to two places, midpoints away from zero, before summing, so a debit
    /// of 10.005 becomes 10.01 and balances a credit of 10.01. Lines whose Side is neither Debit
    /// nor Credit count toward neither total.
    /// </summary>
    private static bool BeBalanced(List<VoucherLineInput> lines)
    {
        var debit = lines.Where(l => l.Side == BalanceType.Debit).Sum(l => Math.Round(l.Amount, 2, MidpointRounding.AwayFromZero));
        var credit = lines.Where(l => l.Side == BalanceType.Credit).Sum(l => Math.Round(l.Amount, 2, MidpointRounding.AwayFromZero));
        return debit == credit;
    }
}
