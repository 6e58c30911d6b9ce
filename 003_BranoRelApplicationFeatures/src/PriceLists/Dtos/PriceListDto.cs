/*
 * Summary of one price list, with its slabs and distinct item count.
 */
namespace BranoRel.Application.Features.PriceLists.Dtos;

public record PriceListDto(
    Guid Id,
    Guid CompanyId,
    string Name,
    DateTime? StartDate,
    DateTime? EndDate,
    bool IsActive,
    List<string> Slabs,
    int ItemCount);
