using BranoRel.Domain.Enums;

namespace BranoRel.Application.Features.Reports.Queries;

/// <summary>One selectable costing option, with a readable name and a description.</summary>
public record MarginCostingOptionDto(string Value, string Name, string Description);

/// <summary>
/// Which costing rule the margin report is using: the sales-margin costing
/// method (<see cref="MarginCostingMethod"/>) and how manufactured items are costed
/// (<see cref="ProductionCostBasis"/>) - their values, plain names, descriptions and
/// a summary of the calculation. <see langword="null"/> = company default.
/// </summary>
public record MarginCostingDto(
    MarginCostingMethod? Method,
    MarginCostingMethod ActiveMethod,
    string ActiveMethodName,
    string ActiveMethodDescription,
    ProductionCostBasis? ProductionBasis,
    ProductionCostBasis ActiveProductionBasis,
    string ActiveProductionBasisName,
    string ActiveProductionBasisDescription,
    string Summary,
    IReadOnlyList<MarginCostingOptionDto> MethodOptions,
    IReadOnlyList<MarginCostingOptionDto> ProductionBasisOptions);
