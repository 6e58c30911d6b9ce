/*
 * Immutable records for customer price list assignments: a read shape, a single assignment
 * request, a bulk wrapper holding a list of those requests, and an active slab result with rate
 * maps.
 */
namespace BranoRel.Application.Features.PriceLists.Dtos;

public record CustomerPriceListAssignmentDto(
    Guid Id,
    Guid CompanyId,
    Guid LedgerId,
    string CustomerName,
    string? CustomerGstin,
    string? CustomerPhone,
    Guid? PriceListId,
    string? PriceListName,
    string? SlabName,
    DateTime? StartDate,
    DateTime? EndDate,
    bool IsActive
);

/// <summary>
/// PriceListId and IsActive have defaults, so a caller who omits them sends a null price list and
/// an active assignment.
/// </summary>
public record AssignCustomerPriceListRequest(
    Guid LedgerId,
    string? SlabName,
    DateTime? StartDate,
    DateTime? EndDate,
    Guid? PriceListId = null,
    bool IsActive = true
);

public record BulkAssignCustomerPriceListRequest(
    List<AssignCustomerPriceListRequest> Assignments
);

/// <summary>
/// LastBilledRates defaults to null and may be absent, while ItemRates must always be passed.
/// </summary>
public record CustomerActivePricingSlabDto(
    bool HasActiveSlab,
    string? SlabName,
    Guid? PriceListId,
    string? PriceListName,
    DateTime? StartDate,
    DateTime? EndDate,
    Dictionary<Guid, decimal> ItemRates,
    Dictionary<Guid, decimal>? LastBilledRates = null
);
