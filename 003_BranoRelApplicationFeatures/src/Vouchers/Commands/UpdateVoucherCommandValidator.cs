using BranoRel.Domain.Enums;
using FluentValidation;

namespace BranoRel.Application.Features.Vouchers.Commands;

public class UpdateVoucherCommandValidator : AbstractValidator<UpdateVoucherCommand>
{
    public UpdateVoucherCommandValidator()
    {
        RuleFor(x => x.CompanyId).NotEmpty();
        RuleFor(x => x.VoucherId).NotEmpty();
        // DateOnly cannot be null, so an unset date shows up as its default value.
        RuleFor(x => x.VoucherDate).NotEqual(default(DateOnly));

        RuleFor(x => x.Lines).Must((command, lines) =>
        {
            // Two or more ledger lines pass here whether or not item lines exist; fewer than two
            // passes only with at least one item line.
            if (lines.Count >= 2) return true;
            // An inventory-only voucher may have no ledger lines but it
            // does need at least one item line to count as a voucher.
            return command.ItemLines is { Count: > 0 };
        }).WithMessage("A voucher needs at least two ledger lines, or at least one item line for an inventory-only voucher type (Stock Journal, Physical Stock, Material In, Material Out).");
        RuleForEach(x => x.Lines).ChildRules(line =>
        {
            line.RuleFor(l => l.LedgerId).NotEmpty();
            line.RuleFor(l => l.Amount).GreaterThan(0).WithMessage("Each line amount must be greater than zero.");
            line.RuleForEach(l => l.BillAllocations).ChildRules(alloc =>
            {
                alloc.RuleFor(a => a.BillReference).NotEmpty().WithMessage("A bill reference is required for each allocation.");
                alloc.RuleFor(a => a.Amount).GreaterThan(0).WithMessage("Each bill allocation amount must be greater than zero.");
            });
            // The sum is compared exactly, with no rounding, so allocations of 33.33 + 33.33 +
            // 33.33 fail against a line of 100.00.
            line.RuleFor(l => l).Must(l => l.BillAllocations.Sum(a => a.Amount) == l.Amount)
                .WithMessage("Bill allocations on a line must add up to the line's amount.")
                .When(l => l.BillAllocations is { Count: > 0 });
        });

        // With no ledger lines the balance check is skipped, since both totals would be zero.
        RuleFor(x => x.Lines).Must(BeBalanced).WithMessage("Total debit must equal total credit.")
            .When(x => x.Lines.Count > 0);

        // An inventory-only voucher (Stock Journal, Physical Stock,
        // Material In, Material Out) carries no ledger lines. Validate
        // each item line's shape whenever one is submitted.
        RuleForEach(x => x.ItemLines).ChildRules(line =>
        {
            line.RuleFor(l => l.StockItemId).NotEmpty();
            line.RuleFor(l => l.Quantity).GreaterThan(0).WithMessage("Item quantity must be greater than zero.");
            // A zero rate and zero amount are allowed on item lines, but quantity must be
            // positive.
            line.RuleFor(l => l.Rate).GreaterThanOrEqualTo(0);
            line.RuleFor(l => l.Amount).GreaterThanOrEqualTo(0);
        });
    }

    // Amounts are rounded to two decimals before summing, so a shared
    // sub-cent residue can't leave the books out of balance.
    private static bool BeBalanced(List<VoucherLineInput> lines)
    {
        var dr = lines.Where(l => l.Side == BalanceType.Debit).Sum(l => Math.Round(l.Amount, 2, MidpointRounding.AwayFromZero));
        // Debits and credits are summed separately, each line rounded to cents first, so 10.004 +
        // 10.004 debit (20.00) balances one 20.00 credit, though the raw sum would be 20.008.
        var cr = lines.Where(l => l.Side == BalanceType.Credit).Sum(l => Math.Round(l.Amount, 2, MidpointRounding.AwayFromZero));
        return dr == cr;
    }
}
