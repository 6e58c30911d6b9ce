/*
 * Checks a create-stock-item command with FluentValidation rules that the constructor registers.
 * Ids and name are required, prices are non-negative and text fields have length caps. Optional
 * numbers are checked only when they are present. Cross-field rules link the alternate unit to its
 * conversion factor, and StockCostingMethodInfo checks the costing method and the standard-cost
 * JSON.
 */
using FluentValidation;
using BranoRel.Application.Features.Reports.Common;

namespace BranoRel.Application.Features.Inventory.Commands;

public class CreateStockItemCommandValidator : AbstractValidator<CreateStockItemCommand>
{
    public CreateStockItemCommandValidator()
    {
        RuleFor(x => x.CompanyId).NotEmpty();
        RuleFor(x => x.Name).NotEmpty().MaximumLength(200);
        RuleFor(x => x.UnitId).NotEmpty();

        // Selling and purchase price cannot go negative.
        RuleFor(x => x.SalesRate).GreaterThanOrEqualTo(0);
        RuleFor(x => x.PurchaseRate).GreaterThanOrEqualTo(0);
        RuleFor(x => x.OpeningStockRate).GreaterThanOrEqualTo(0);

        // GST is a percentage, so it must sit between 0 and 100.
        RuleFor(x => x.GstRatePercent)
            .InclusiveBetween(0m, 100m)
            .When(x => x.GstRatePercent.HasValue);

        RuleFor(x => x.PartNumber).MaximumLength(50);
        RuleFor(x => x.Mrp)
            .GreaterThanOrEqualTo(0)
            .When(x => x.Mrp.HasValue)
            .WithMessage("MRP cannot be negative.");
        RuleFor(x => x.ReorderLevel)
            .GreaterThanOrEqualTo(0)
            .When(x => x.ReorderLevel.HasValue)
            .WithMessage("Reorder level cannot be negative.");
        RuleFor(x => x.Barcode).MaximumLength(50);

        // This runs only when an alternate unit is set, so a factor of 0 or below then fails.
        RuleFor(x => x.AlternateUnitConversionFactor)
            .GreaterThan(0)
            .When(x => x.AlternateUnitId.HasValue)
            .WithMessage("How many alternate units make 1 base unit must be greater than zero.");
        // A factor without an alternate unit fails here, for example a factor of 12 with
        // AlternateUnitId null.
        RuleFor(x => x.AlternateUnitId)
            .NotEmpty()
            .When(x => x.AlternateUnitConversionFactor.HasValue)
            .WithMessage("An alternate unit is required when the number of alternate units per base unit is given.");

        // TryParseApi's out values are thrown away, because only whether the string parses
        // matters.
        RuleFor(x => x.CostingMethod)
            .Must(m => StockCostingMethodInfo.TryParseApi(m, out _, out _))
            .WithMessage("Unknown stock costing method.");
        // Both the format check and the 4000-character cap apply to the same value.
        RuleFor(x => x.StandardCostsJson)
            .Must(StockCostingMethodInfo.IsValidStandardRatesJson)
            .WithMessage("The standard cost list must be a JSON list of {\"from\":\"yyyy-MM-dd\",\"rate\":number}.")
            .MaximumLength(4000);

        // The same unit cannot serve as both the base unit and the alternate unit.
        RuleFor(x => x.AlternateUnitId)
            .Must((cmd, altUnitId) => !altUnitId.HasValue || altUnitId.Value != cmd.UnitId)
            .WithMessage("The alternate unit must be different from the base unit.")
            .When(x => x.AlternateUnitId.HasValue);
    }
}
