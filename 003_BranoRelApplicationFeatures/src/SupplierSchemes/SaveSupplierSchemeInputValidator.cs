/*
 * Checks a scheme's entered values before saving: a name of up to 100 characters, a chosen
 * supplier, an end date no earlier than the start, and slabs.
 */
using FluentValidation;

namespace BranoRel.Application.Features.SupplierSchemes;

public sealed class SaveSupplierSchemeInputValidator : AbstractValidator<SaveSupplierSchemeInput>
{
    public SaveSupplierSchemeInputValidator()
    {
        RuleFor(x => x.Name).NotEmpty().WithMessage("Give the tie-up a name.").MaximumLength(100);
        RuleFor(x => x.SupplierLedgerId).NotEmpty().WithMessage("Choose the supplier.");
        RuleFor(x => x.ValidTo).GreaterThanOrEqualTo(x => x.ValidFrom).WithMessage("The scheme ends before it starts.");
        // A null list fails, and one slab with a positive target is enough, even if other slabs
        // have zero targets.
        RuleFor(x => x.Slabs).Must(s => s is not null && s.Any(x => x.Target > 0)).WithMessage("Add at least one slab with a target.");
    }
}
