/*
 * Immutable records that carry sales-route data: a request to save a route, a customer row showing
 * its current route, and a bulk customer-assignment request with its updated and skipped counts.
 */
namespace BranoRel.Application.Features.Routes;

/// <summary>
/// When a caller omits the trailing arguments, the route gets sort order 0, no remarks and is
/// active.
/// </summary>
public record SaveSalesRouteRequest(
    string Name,
    string Code,
    string Area,
    string VisitDays,
    Guid? SalesmanId,
    Guid? DefaultVehicleId,
    int SortOrder = 0,
    string? Remarks = null,
    bool IsActive = true);

public record RouteCustomerDto(
    Guid LedgerId,
    string Name,
    string? Address,
    string? PhoneNumber,
    string? GroupName,
    Guid? RouteId,
    string? RouteName,
    bool IsActive);

public record AssignRouteCustomersRequest(Guid? RouteId, List<Guid> LedgerIds);

public record AssignRouteCustomersResultDto(int Updated, int Skipped);
