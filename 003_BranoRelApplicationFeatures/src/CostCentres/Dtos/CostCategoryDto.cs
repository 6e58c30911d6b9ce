/*
 * Read-only result shape for a cost category, including its two allocation flags.
 */
namespace BranoRel.Application.Features.CostCentres.Dtos;

public record CostCategoryDto(Guid Id, string Name, bool AllocateRevenueItems, bool AllocateNonRevenueItems);
