/*
 * Defines the request to save a single month's target for a company, which returns the month's
 * setup DTO, along with a validator for its basic fields.
 */
using MediatR;
using FluentValidation;
using BranoRel.Domain.Entities.AddOns;
using BranoRel.Application.Common.Interfaces;
using BranoRel.Application.Features.AddOns.Targets.Dtos;

namespace BranoRel.Application.Features.AddOns.Targets.Commands;

/// <summary>
/// Custom overheads may arrive either as raw JSON or as a dictionary, and the electricity ledger is
/// optional.
/// </summary>
public record SaveMonthlyTargetCommand(
    Guid CompanyId,
    int Year,
    int Month,
    TargetGranularity Granularity,
    decimal ExpectedLabourCost,
    decimal ExpectedElectricityCost,
    decimal ExpectedOtherExpenses,
    decimal ExpectedGroupExpenses,
    List<MonthlyTargetItemInput> Items,
    string? CustomOverheadsJson = null,
    Dictionary<string, decimal>? CustomOverheads = null,
    Guid? ElectricityLedgerId = null
) : IRequest<MonthlyTargetSetupDto>, ICompanyScopedRequest;

public class SaveMonthlyTargetCommandValidator : AbstractValidator<SaveMonthlyTargetCommand>
{
    public SaveMonthlyTargetCommandValidator()
    {
        RuleFor(x => x.CompanyId).NotEmpty();
        // Year must fall in 2000–2100 and month in 1–12, both inclusive. Items must be non-null
        // but may be empty, and the costs and item values are not checked here.
        RuleFor(x => x.Year).GreaterThanOrEqualTo(2000).LessThanOrEqualTo(2100);
        RuleFor(x => x.Month).InclusiveBetween(1, 12);
        RuleFor(x => x.Items).NotNull();
    }
}
