/*
 * Flattened cost centre view that carries the category and parent names next to their ids. The
 * parent fields may be null.
 */
namespace BranoRel.Application.Features.CostCentres.Dtos;

public record CostCentreDto(
    Guid Id,
    string Name,
    Guid CostCategoryId,
    string CostCategoryName,
    Guid? ParentCostCentreId,
    string? ParentCostCentreName);
