/*
 * Checks the job form fields with FluentValidation. The create and update commands both attach the
 * same input validator to their Input property, so the two share one set of field rules.
 */
using FluentValidation;

namespace BranoRel.Application.Features.ServiceDesk;

public sealed class SaveServiceJobInputValidator : AbstractValidator<SaveServiceJobInput>
{
    public SaveServiceJobInputValidator()
    {
        // WithMessage applies to NotEmpty only, so the length limits report the library's default
        // message.
        RuleFor(x => x.CustomerName).NotEmpty().WithMessage("Enter the customer's name.").MaximumLength(120);
        RuleFor(x => x.CustomerPhone).NotEmpty().WithMessage("Enter the customer's phone number.").MaximumLength(20);
        RuleFor(x => x.ItemName).NotEmpty().WithMessage("Enter the item.").MaximumLength(120);
        RuleFor(x => x.Problem).NotEmpty().WithMessage("Describe the problem.").MaximumLength(1000);
        // Both ends count as valid, so 0 and 240 pass.
        RuleFor(x => x.WarrantyMonths).InclusiveBetween(0, 240).WithMessage("Warranty must be 0 to 240 months.");
        RuleFor(x => x.EstimateAmount).GreaterThanOrEqualTo(0).WithMessage("The estimate cannot be negative.");
        RuleFor(x => x.AdvanceAmount).GreaterThanOrEqualTo(0).WithMessage("The advance cannot be negative.");
    }
}

public sealed class CreateServiceJobCommandValidator : AbstractValidator<CreateServiceJobCommand>
{
    /// <summary>
    /// NotNull rejects a missing Input, and the child validator runs only when Input is present.
    /// </summary>
    public CreateServiceJobCommandValidator() => RuleFor(x => x.Input).NotNull().SetValidator(new SaveServiceJobInputValidator());
}

public sealed class UpdateServiceJobCommandValidator : AbstractValidator<UpdateServiceJobCommand>
{
    public UpdateServiceJobCommandValidator() => RuleFor(x => x.Input).NotNull().SetValidator(new SaveServiceJobInputValidator());
}
